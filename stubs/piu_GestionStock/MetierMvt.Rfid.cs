// Stand-in for the missing piu_GestionStock library (stock movements): only the members this back end calls.
namespace piu_GestionStock.Metier.Mouvement
{
    public partial class MetierMvt
    {
        /// <summary>Movement kinds (mvtmagasin.typeent); 16 is a purchase order (entcde).</summary>
        public enum TypeRealMvt
        {
            INVENTAIRE = 1,
            ENTREE_DE_MARCHANDISE = 2,
            SORTIE = 4,
            COMMANDE = 16,
            TRANSFERT = 32,
            CONTROLE = 64,
            RECEPTION_TRANSFERT = 128,
        }

        /// <summary>Movement sub-kinds (mvtmagasin.soustypemvt).</summary>
        public enum TypeUniversalMvt
        {
            Normal = 0,
            AchatCI = 1,
            VenteCI = 2,
            ChangementPrix = 3,
            Renouvellement = 4,
        }
    }
}
