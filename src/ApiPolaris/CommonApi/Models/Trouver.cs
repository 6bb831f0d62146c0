/*
 * Models for a search result grouped by category. Trouver holds column descriptors and matching
 * elements, and each TrouverElement carries a barcode, an identifier and an array of cell strings.
 */
namespace ApiPolaris.CommonApi.Models
{
    public class Trouver
    {
        public TrouverColonne[] Colonnes { get; set; }
        public string Categorie { get; set; }
        public TrouverElement[] TrouverElements { get; set; }
        
        public Trouver(){ }
        public Trouver(string categorie)
        {
            this.Categorie = categorie;
        }
    }

    public class TrouverElement
    {
        public string CodeBarre { get; set; }
        public string No { get; set; }
        public string[] Datas { get; set; }
        
        public TrouverElement() { }  
        public TrouverElement(string codeBarre, string no, string[] datas)
        {
            this.CodeBarre = codeBarre;
            this.No = no;
            this.Datas = datas;
        }

        /// <summary>
        /// Copies the list with ToArray, so later list changes do not affect Datas. A null list
        /// throws NullReferenceException.
        /// </summary>
        public TrouverElement(string codeBarre, string no, System.Collections.Generic.List<string> datas)
            : this(codeBarre, no, datas.ToArray())
        {
        }
    }

    public class TrouverColonne
    {
        public string ClassEx { get; set; }

        public TrouverColonne() { }
        /// <summary>
        /// new TrouverColonne() binds to the parameterless constructor, not this one, so ClassEx
        /// stays null there and is only an empty string when this overload is called explicitly.
        /// </summary>
        public TrouverColonne(string ClassEx = "")
        {
            this.ClassEx = ClassEx;
        }
    }
}
