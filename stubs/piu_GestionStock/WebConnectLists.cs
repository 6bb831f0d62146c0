// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
// The web-shop lists: each LoadAsync(ctx, site, keys, since, pager) gives the page of items whose key is in
// "keys" (a list of numbers or a subquery), with the site's own label where the site has one.
using System;
using System.Threading.Tasks;
using RepGestionBase;
using WebServiceCore.SQL;
using RepGestionSQL.AutoSql;
using L = piu_GestionStock.Metier.BaseSetup.WebConnectLoader;

namespace piu_GestionStock.Metier.BaseSetup.MetierSaison
{
    /// <summary>A season (in a product: the season of alias sa).</summary>
    public class WebConnectSaison : IAutoSql
    {
        [AutoSql("sa.no_saison")] public long No;
        [AutoSql("sa.code")] public string Code;
        [AutoSql("sa.libelle")] public string Libelle;
        [AutoSql("COALESCE(sa.defaut, false)")] public bool Defaut;
        [AutoSql("sa.t_lastmodif")] public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectSaison>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectSaison>(ctx, "SELECT t.no_saison AS \"No\", t.code AS \"Code\", t.libelle AS \"Libelle\", t.defaut AS \"Defaut\", t.t_lastmodif AS \"DerniereModification\" FROM saison AS t", "t.no_saison", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierTaille
{
    /// <summary>A size, matched by its label or its number, as the keys' subquery selects.</summary>
    public class WebConnectTaille
    {
        public long No; public string Libelle; public int Ordre; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectTaille>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectTaille>(ctx, "SELECT t.no_libtaille AS \"No\", t.libelle AS \"Libelle\", t.ordre AS \"Ordre\", t.t_lastmodif AS \"DerniereModification\" FROM libtaille AS t",
                keys != null && keys.TrimStart().StartsWith("SELECT DISTINCT libtaille.libelle") ? "t.libelle" : "t.no_libtaille", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierTheme
{
    public class WebConnectTheme
    {
        public long NoTheme; public string Code; public string Libelle; public long? NoGroupe; public DateTime DerniereModification;
        internal const string Select = "SELECT t.no_theme AS \"NoTheme\", t.code AS \"Code\", COALESCE(NULLIF(st.libelle, ''), t.libelle) AS \"Libelle\", t.no_groupetheme AS \"NoGroupe\", t.libelle AS \"Nom\", t.quarantaine <> 0 AS \"Quarantaine\", t.t_lastmodif AS \"DerniereModification\" FROM theme AS t LEFT JOIN si_theme AS st ON (st.no_theme = t.no_theme AND st.no_si_site = @site)";
        public static Task<PagedResult<WebConnectTheme>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectTheme>(ctx, Select, "t.no_theme", keys, noSite, since, pager, "t.quarantaine = 0");
    }

    public class WebConnectThemeComplete : WebConnectTheme
    {
        public string Nom; public bool Quarantaine;
        public static new Task<PagedResult<WebConnectThemeComplete>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectThemeComplete>(ctx, Select, "t.no_theme", keys, noSite, since, pager);
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierGroupeThemes
{
    public class WebConnectGroupeThemes
    {
        public long No; public string Code; public string Libelle; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectGroupeThemes>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectGroupeThemes>(ctx, L.Simple("groupetheme", "no_groupetheme"), "t.no_groupetheme", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierCollection
{
    /// <summary>The collection of a product (alias co).</summary>
    public class WebConnectProductCollection : IAutoSql
    {
        [AutoSql("co.no_collection")] public long No;
        [AutoSql("co.code")] public string Code;
        [AutoSql("co.libelle")] public string Libelle;
    }

    public class WebConnectCollection
    {
        public long No; public string Code; public string Libelle; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectCollection>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectCollection>(ctx, L.Simple("collection", "no_collection"), "t.no_collection", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierCouleur
{
    public class WebConnectCouleur
    {
        public long No; public string Code; public string Libelle; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectCouleur>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectCouleur>(ctx, L.Simple("couleur", "no_couleur"), "t.no_couleur", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierGabaritModele
{
    public class WebConnectGabaritModele
    {
        public long No; public string Code; public string Libelle; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectGabaritModele>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectGabaritModele>(ctx, L.Simple("gabaritmodele", "no_gabar"), "t.no_gabar", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierGenre
{
    public class WebConnectGenre
    {
        public long No; public string Code; public string Libelle; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectGenre>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectGenre>(ctx, L.Simple("genre", "no_genre"), "t.no_genre", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierMoyenne
{
    public class WebConnectMoyenne
    {
        public long No; public string Code; public string Libelle; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectMoyenne>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectMoyenne>(ctx, L.Simple("moyenne", "no_moyen"), "t.no_moyen", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierModele
{
    public class WebConnectModele
    {
        public long No; public string Code; public string Libelle; public long? NoMarque; public long? NoClassification; public DateTime DerniereModification;
        public static Task<PagedResult<WebConnectModele>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectModele>(ctx, "SELECT t.no_modele AS \"No\", t.code_modele AS \"Code\", COALESCE(NULLIF(sm.libelle, ''), t.libelle) AS \"Libelle\", t.no_marque AS \"NoMarque\", t.no_classification AS \"NoClassification\", GREATEST(t.t_lastmodif, sm.t_lastmodif) AS \"DerniereModification\" FROM modele AS t LEFT JOIN si_modele AS sm ON (sm.no_modele = t.no_modele AND sm.no_si_site = @site)", "t.no_modele", keys, noSite, since, pager, "t.quarantaine = 0");
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierMarque
{
    /// <summary>A brand (in a product: the brand of alias ma, with the site label of sma).</summary>
    public class WebConnectMarque : IAutoSql
    {
        [AutoSql("ma.no_marque")] public long NoMarque;
        [AutoSql("ma.code")] public string CodeMarque;
        [AutoSql("COALESCE(NULLIF(TRIM(sma.libelle), ''), ma.nom)")] public string NomMarque;
        [AutoSql("ma.t_lastmodif")] public DateTime DerniereModification;
        internal const string Select = "SELECT t.no_marque AS \"NoMarque\", t.code AS \"CodeMarque\", COALESCE(NULLIF(TRIM(sm.libelle), ''), t.nom) AS \"NomMarque\", t.nom AS \"Nom\", sm.no_si_marque IS NOT NULL AS \"EnLigne\", t.quarantaine <> 0 AS \"Quarantaine\", t.t_lastmodif AS \"DerniereModification\" FROM marque AS t LEFT JOIN si_marque AS sm ON (sm.no_marque = t.no_marque AND sm.no_si_site = @site)";
        public static Task<PagedResult<WebConnectMarque>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectMarque>(ctx, Select, "t.no_marque", keys, noSite, since, pager, "t.quarantaine = 0");
    }

    public class WebConnectMarqueComplete : WebConnectMarque
    {
        public string Nom; public bool EnLigne; public bool Quarantaine;
        public static new Task<PagedResult<WebConnectMarqueComplete>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectMarqueComplete>(ctx, Select, "t.no_marque", keys, noSite, since, pager);
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierMagasin
{
    public class WebConnectMagasin
    {
        public long NoMagasin; public int Code; public string Nom; public DateTime DerniereModification;
        public string Ville; public int Ordre; public string CodeMonnaie, CodeMonnaieA, SymboleMonnaie, NomMonnaie;
        internal const string Select = "SELECT t.no_magasin AS \"NoMagasin\", t.code_magasin AS \"Code\", t.nom AS \"Nom\", t.ville AS \"Ville\", t.ordre AS \"Ordre\", mo.code_int::text AS \"CodeMonnaie\", mo.code_int_a AS \"CodeMonnaieA\", mo.symbole AS \"SymboleMonnaie\", mo.nom AS \"NomMonnaie\", mo.code_int_a AS \"Devise\", p.iso_3166a2 AS \"CodePays\", t.quarantaine <> 0 AS \"Quarantaine\", t.t_lastmodif AS \"DerniereModification\" FROM magasin AS t LEFT JOIN monnaies AS mo ON (mo.no_monnaies = t.no_monnaies) LEFT JOIN pays AS p ON (p.no_pays = t.no_pays)";
        public static Task<PagedResult<WebConnectMagasin>> LoadAsync(ContexteMetier ctx, long? noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectMagasin>(ctx, Select, "t.no_magasin", keys, noSite ?? 0, since, pager, "t.quarantaine = 0");
    }

    public class WebConnectMagasinComplet : WebConnectMagasin
    {
        public string Devise; public string CodePays; public bool Quarantaine;
        public static new Task<PagedResult<WebConnectMagasinComplet>> LoadAsync(ContexteMetier ctx, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectMagasinComplet>(ctx, Select, "t.no_magasin", keys, noSite, since, pager);
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierCategorie
{
    /// <summary>A category of level 1 to 4 (tables categorie1..4 with the site labels of si_categorie1..4).</summary>
    /// <summary>The category of level Arg1 of a product (aliases c{0}, sc{0}).</summary>
    public class WebConnectProductCategorie : IAutoSql
    {
        [AutoSql("c{0}.no_categorie{0}")] public long No;
        [AutoSql("c{0}.code")] public string Code;
        [AutoSql("COALESCE(NULLIF(sc{0}.libelle, ''), c{0}.libelle)")] public string Libelle;
    }

    public class WebConnectCategorie
    {
        public long No; public int Niveau; public string Code; public string Libelle; public DateTime DerniereModification;
        internal static string Select(int? niveau)
        {
            var parts = new System.Collections.Generic.List<string>();
            for (int n = 1; n <= 4; n++)
                if (niveau == null || niveau == n)
                    parts.Add($"SELECT t.no_categorie{n} AS no, {n} AS niveau, t.code, COALESCE(NULLIF(s.libelle, ''), t.libelle) AS libelle_site, t.libelle, t.quarantaine, t.t_lastmodif FROM categorie{n} AS t LEFT JOIN si_categorie{n} AS s ON (s.no_categorie{n} = t.no_categorie{n} AND s.no_si_site = @site)");
            return $"SELECT c.no AS \"No\", c.niveau AS \"Niveau\", c.code AS \"Code\", c.libelle_site AS \"Libelle\", c.libelle AS \"Nom\", c.quarantaine <> 0 AS \"Quarantaine\", c.t_lastmodif AS \"DerniereModification\" FROM ({string.Join(" UNION ALL ", parts)}) AS c";
        }
        public static Task<PagedResult<WebConnectCategorie>> LoadAsync(ContexteMetier ctx, int? niveau, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectCategorie>(ctx, Select(niveau), "c.no", keys, noSite, since, pager, "c.quarantaine = 0");
    }

    public class WebConnectCategorieComplete : WebConnectCategorie
    {
        public string Nom; public bool Quarantaine;
        public static new Task<PagedResult<WebConnectCategorieComplete>> LoadAsync(ContexteMetier ctx, int? niveau, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectCategorieComplete>(ctx, Select(niveau), "c.no", keys, noSite, since, pager);
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierNiveau
{
    /// <summary>A level (attribute) of type 1 to 4 (tables niveau1..4 with the site labels of si_niveau1..4).</summary>
    /// <summary>The level Arg1 of a product (aliases n{0}, sn{0}).</summary>
    public class WebConnectProductNiveau : IAutoSql
    {
        [AutoSql("n{0}.no_niveau{0}")] public long No;
        [AutoSql("n{0}.code")] public string Code;
        [AutoSql("COALESCE(NULLIF(sn{0}.libelle, ''), n{0}.libelle)")] public string Nom;
    }

    public class WebConnectNiveau
    {
        public long No; public int Niveau; public string Code; public string Libelle; public DateTime DerniereModification;
        internal static string Select(int niveau) =>
            $"SELECT t.no_niveau{niveau} AS \"No\", {niveau} AS \"Niveau\", t.code AS \"Code\", COALESCE(NULLIF(s.libelle, ''), t.libelle) AS \"Libelle\", t.libelle AS \"Nom\", s.generic_name AS \"NomGenerique\", t.quarantaine <> 0 AS \"Quarantaine\", t.t_lastmodif AS \"DerniereModification\" FROM niveau{niveau} AS t LEFT JOIN si_niveau{niveau} AS s ON (s.no_niveau{niveau} = t.no_niveau{niveau} AND s.no_si_site = @site)";
        public static Task<PagedResult<WebConnectNiveau>> LoadAsync(ContexteMetier ctx, int niveau, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectNiveau>(ctx, Select(niveau), $"t.no_niveau{niveau}", keys, noSite, since, pager, "t.quarantaine = 0");
    }

    public class WebConnectNiveauComplete : WebConnectNiveau
    {
        public string Nom; public string NomGenerique; public bool Quarantaine;
        public static new Task<PagedResult<WebConnectNiveauComplete>> LoadAsync(ContexteMetier ctx, int niveau, long noSite, string keys, DateTime? since = null, PagerConfig pager = null) =>
            L.LoadAsync<WebConnectNiveauComplete>(ctx, Select(niveau), $"t.no_niveau{niveau}", keys, noSite, since, pager);
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierClassification
{
    /// <summary>
    /// A node of the classification tree. The tree is read from the codes (t_coderef): a node's parent is
    /// the node with the longest code that starts its own, its level the number of codes that start it.
    /// </summary>
    public class WebConnectClassification : IAutoSql
    {
        [AutoSql("cl.no_classification")] public long No;
        [AutoSql("cl.t_coderef")] public string Code;
        [AutoSql("COALESCE(NULLIF(scl.libelle, ''), cl.libelle)")] public string Libelle;
        [AutoSql("(SELECT p.no_classification FROM classification AS p WHERE p.t_coderef <> '' AND p.no_classification <> cl.no_classification AND cl.t_coderef LIKE p.t_coderef || '%' ORDER BY length(p.t_coderef) DESC LIMIT 1)")] public long? NoParent;
        [AutoSql("(SELECT count(*) FROM classification AS p WHERE p.t_coderef <> '' AND cl.t_coderef LIKE p.t_coderef || '%')")] public int Niveau;
        [AutoSql("cl.t_lastmodif")] public DateTime DerniereModification;
        internal const string Select = "SELECT t.no_classification AS \"No\", t.t_coderef AS \"Code\", COALESCE(NULLIF(s.libelle, ''), t.libelle) AS \"Libelle\", t.libelle AS \"Nom\", t.hscode AS \"HsCode\", t.quarantaine <> 0 AS \"Quarantaine\", t.t_lastmodif AS \"DerniereModification\", " +
            "(SELECT p.no_classification FROM classification AS p WHERE p.t_coderef <> '' AND p.no_classification <> t.no_classification AND t.t_coderef LIKE p.t_coderef || '%' ORDER BY length(p.t_coderef) DESC LIMIT 1) AS \"NoParent\", " +
            "(SELECT count(*) FROM classification AS p WHERE p.t_coderef <> '' AND t.t_coderef LIKE p.t_coderef || '%') AS \"Niveau\" " +
            "FROM classification AS t LEFT JOIN si_classification AS s ON (s.no_classification = t.no_classification AND s.no_si_site = @site)";

        /// <summary>No classification numbers (null) gives an empty page.</summary>
        internal static Task<PagedResult<T>> Load<T>(ContexteMetier ctx, long noSite, string noClassifications, long? noParent, int? niveau, DateTime? since, PagerConfig pager, string where) where T : new()
        {
            if (noParent != null) where += $" AND q.\"NoParent\" = {noParent.Value}";
            if (niveau != null) where += $" AND q.\"Niveau\" = {niveau.Value}";
            return L.LoadAsync<T>(ctx, $"SELECT * FROM ({Select}) AS q", "q.\"No\"", noClassifications ?? "NULL", noSite, since, pager, where);
        }

        public static Task<PagedResult<WebConnectClassification>> LoadAsync(ContexteMetier ctx, long noSite, string noClassifications, long? noParent, int? niveau, DateTime? since = null, PagerConfig pager = null) =>
            Load<WebConnectClassification>(ctx, noSite, noClassifications, noParent, niveau, since, pager, "NOT q.\"Quarantaine\"");
    }

    public class WebConnectClassificationComplete : WebConnectClassification
    {
        public string Nom; public string HsCode; public bool Quarantaine;

        public static Task<PagedResult<WebConnectClassificationComplete>> LoadAsync(ContexteMetier ctx, long noSite, string noClassifications, long? noParent, int? niveau, DateTime? since = null, PagerConfig pager = null) =>
            Load<WebConnectClassificationComplete>(ctx, noSite, noClassifications, noParent, niveau, since, pager, "true");

        /// <summary>The classification of the products (critmod numbers): their position in the tree.</summary>
        public static Task<PagedResult<WebConnectClassificationComplete>> LoadAsync(ContexteMetier ctx, long noSite, string noCritmods) =>
            Load<WebConnectClassificationComplete>(ctx, noSite, $"SELECT m.no_classification FROM critmod AS c JOIN modele AS m ON (m.no_modele = c.no_modele) WHERE c.no_critmod IN ({noCritmods})", null, null, null, null, "true");
    }
}
