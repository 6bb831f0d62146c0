/*
 * Holds the criteria a caller uses to filter the product catalogue: identifier lists, size names,
 * boolean flags, a keyword search, change dates and a photo media type. Apart from storing them,
 * the class does one piece of work. AssureLoaded uses a database context to widen the
 * classification list, so that each chosen classification also brings in every classification
 * whose reference code starts with its own. This widening runs at most once per instance.
 */
using System;
using System.ComponentModel;
using System.Linq;
using RepGestionBase;
using RepCommon;
using GestionStockVariations;
using RepGestionSQL.Pager;
using PlugInInterfaces.Commun.WebRequests;

namespace ApiCatalog.Model
{
    /// <summary>
    /// Filtrage du catalogue
    /// </summary>
    [Description("Structure représentant un filtage du catalogue")]
    public class FiltreProduit
    {
        [Description("Filtre les produits spécifiés par numéro d'identification (numéro interne de la déclinaison du modèle - unique)")]
        public long[] NoProduits;

        [Description("Filtre les produits spécifiés par numéro d'identification de leur modèle")]
        public long[] NoModeles;

        [Description("Filtre les produits spécifiés par leur code de référence alternatif, si fonctionnalité activée dans Polaris")]
        public long[] CodesRef;

        [Description("Filtre les produits spécifiés par code barres Polaris")]
        public long[] RefEanPolaris;

        [Description("Filtre les marques spécifiées")]
        public long[] NoMarques;

        /// <summary>
        /// AssureLoaded replaces these identifiers with a wider list, so code reading them for
        /// filtering should run after it.
        /// </summary>
        [Description("Filtre les classifications spécifiées")]
        public long[] NoClassifications;

        [Description("Filtre les magasins spécifiés")]
        public long[] NoMagasins;

        [Description("Filtre sur les tailles spécifiées")]
        public long[] NoTailles;

        [Description("Filtre sur les collections spécifiés")]
        public long[] NoCollections;

        [Description("Filtre sur les saisons spécifiés")]
        public long[] NoSaisons;

        [Description("Filtre sur les catégories de type 1 spécifiées")]
        public long[] NoCategories1;

        [Description("Filtre sur les catégories de type 2 spécifiées")]
        public long[] NoCategories2;

        [Description("Filtre sur les catégories de type 3 spécifiées")]
        public long[] NoCategories3;

        [Description("Filtre sur les catégories de type 4 spécifiées")]
        public long[] NoCategories4;

        [Description("Filtre sur les niveaux de type 1 spécifiés")]
        public long[] NoNiveaux1;

        [Description("Filtre sur les niveaux de type 2 spécifiés")]
        public long[] NoNiveaux2;

        [Description("Filtre sur les niveaux de type 3 spécifiés")]
        public long[] NoNiveaux3;

        [Description("Filtre sur les niveaux de type 4 spécifiés")]
        public long[] NoNiveaux4;

        [Description("Filtre sur les tailles aux noms spécifiés")]
        public string[] Tailles;

        [Description("Uniquement les références marquées comme étant publiées sur le site Internet.\n[obsolète : selon la configuration, les produits ne sont plus visibles lorsqu'ils sont dépubliés. Utilisez plutôt le Endpoint ProduitInvalides pour tirer les produits qui ne sont plus en ligne !]")]
        public bool EnLigne;

        [Description("Filtre sur les articles en stock uniquement")]
        public bool AvecStock;

        [Description("Filtre les articles qui ont une photo")]
        public bool AvecPhoto;

        [Description("Recherche sur les mots clés")]
        public string RechercheTxt;

        [Description("Ne renvoyer que les produits modifiés depuis la date spécifiée")]
        public DateTime? DerniereDateModif;

        [Description("Ne renvoyer que les produits modifiés, prix et stock depuis la date spécifiée")]
        public DateTime? DerniereDateChangement;

        [Description("Type de média des photos")]
        public TypeMedia? TypeMedia;

        /// <summary>
        /// Set by AssureLoaded once it has run, whether or not there was anything to expand.
        /// Nothing here clears it, so identifiers assigned to NoClassifications later are not
        /// expanded.
        /// </summary>
        private bool _Loaded;
        /// <summary>
        /// The context must be able to query the classification table. On a null or empty
        /// NoClassifications no query is sent and the filter is only marked as loaded.
        /// </summary>
        internal void AssureLoaded(ContexteMetier ctx)
        {
            if (_Loaded) return;
            if (this.NoClassifications != null && this.NoClassifications.Length > 0)
            {
                // The subquery turns each chosen classification's t_coderef into a prefix pattern,
                // LIKE ANY keeps every classification matching one of those patterns, and DISTINCT
                // removes duplicates. For example, if identifiers 4 and 9 have codes 'A1' and 'B',
                // the result lists every classification whose code begins with 'A1' or 'B',
                // including 4 and 9 themselves.
                this.NoClassifications = ctx.SqlList<long>($"SELECT DISTINCT no_classification FROM classification WHERE t_coderef LIKE ANY (SELECT CONCAT(t_coderef, '%') FROM classification WHERE no_classification IN ({String.Join(", ", NoClassifications)}))").ToArray();
            }
            _Loaded = true;
        }
    }
}
