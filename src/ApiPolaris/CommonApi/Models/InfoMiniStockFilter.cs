/*
 * Data models for a stock view of one model. InfoMiniFStock is the root: it holds a
 * size-availability number, an array of IMFSLine label/data/format rows, and lists of available
 * sizes (tailleDispo) and criteria (infocritere). Each IMFSLine may carry one IMFSGroups block,
 * which nests its own IMFSGroup rows and an array of document strings. MagasinStock and InfoTaille
 * are separate row types for per-store stock quantities and for sizes with an active flag. None of
 * these types has logic beyond constructors that copy their arguments.
 */
using System.Collections.Generic;

namespace ApiPolaris.CommonApi.Models
{
    public class InfoMiniFStock
    {
        public long noDispoTaille { get; set; }

        /// <summary>
        /// An array property with no initialiser, so it stays null until a caller assigns it.
        /// </summary>
        public IMFSLine[] infoLines { get; set; }

        /// <summary>
        /// TailleDispo and InfoCriteres are public fields initialised to empty lists, so a new
        /// instance can be appended to at once, unlike infoLines.
        /// </summary>
        public List<tailleDispo> TailleDispo = new List<tailleDispo>();

        public List<infocritere> InfoCriteres = new List<infocritere>();
    }

    public partial class tailleDispo
    {
        public long NoLibTaille { get; set; }

        public string LibTaille { get; set; }

        public string Code { get; set; }

        public long NoDispoTaille { get; set; }
    }

    public partial class IMFSLine
    {
        public string libelle { get; set; }

        public string data { get; set; }

        public string format { get; set; }

        public string alias { get; set; }

        public IMFSGroups Groups { get; set; }

        /// <summary>
        /// Declared explicitly because the four-argument constructor below would otherwise remove
        /// the implicit parameterless one.
        /// </summary>
        public IMFSLine()
        {

        }

        /// <summary>
        /// The argument order (alias first) differs from the property order, and format defaults to
        /// an empty string; Groups is not set and stays null.
        /// </summary>
        public IMFSLine(string alias, string libelle, string data, string format = "")
        {
            this.libelle = libelle;
            this.data = data;
            this.format = format;
            this.alias = alias;
        }
    }

    public class IMFSGroups
    {
        public string libelle { get; set; }

        public string data { get; set; }

        public string format { get; set; }

        public bool open { get; set; }

        public IMFSGroup[] lines { get; set; }

        public string[] docs { get; set; }
    }

    public partial class IMFSGroup
    {
        public string libelle { get; set; }

        public string data { get; set; }

        public string format { get; set; }

        public string reference { get; set; }

        /// <summary>
        /// Declared explicitly so the type still has a parameterless constructor alongside the
        /// four-argument one.
        /// </summary>
        public IMFSGroup()
        {

        }

        /// <summary>
        /// All four values are required here, in the order libelle, data, format, reference.
        /// </summary>
        public IMFSGroup(string libelle, string data, string format, string reference)
        {
            this.libelle = libelle;
            this.data = data;
            this.format = format;
            this.reference = reference;
        }
    }

    public class MagasinStock
    {
        public string nom { get; set; }

        public int stock { get; set; }

        public int CodeMagasin { get; set; }

        public long NoMagasin { get; set; }

        public string code { get; set; }

        public string CodeModele { get; set; }
        public string CodeRef { get; set; }
        public string Taille { get; set; }
        public string Niveau1 { get; set; }
        public string Niveau2 { get; set; }
        public string Niveau3 { get; set; }
        public string Niveau4 { get; set; }
        public int QteCde { get; set; }

        public int qte { get; set; }
    }

    public class InfoTaille
    {
        public string libelle { get; set; }

        public string reference { get; set; }

        public bool actif { get; set; }
    }

    public partial class infocritere
    {
        public string niveau { get; set; }

        public string libTaille { get; set; }

        public long noDispoTaille { get; set; }

        public long noCritmod { get; set; }

        public string code { get; set; }
 
        public int niveauStock { get; set; }
    }
}
