// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
// Reference data read by the central exchange, changed since a date (all when none).
using System;
using System.Collections.Generic;
using RepGestionBase;

namespace piu_GestionStock.Metier.BaseSetup
{
    internal static class MetaRef
    {
        /// <summary>Rows (number, label, last change) of a reference table changed at or after a date.</summary>
        public static List<T> Load<T>(ContexteMetier ctx, string table, string key, string label, DateTime? since, Func<long, string, DateTime?, T> make)
        {
            var list = new List<T>();
            using var cmd = ctx.Command($"SELECT {key}, {label}, t_lastmodif FROM {table} WHERE ({{0}}::timestamp IS NULL OR t_lastmodif >= {{0}}) ORDER BY {key}", since);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(make(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1), r.IsDBNull(2) ? null : r.GetDateTime(2)));
            return list;
        }
    }

    public partial class MetierGrilleTaille
    {
        public class GrilleTaille
        {
            public long No; public string Libelle; public DateTime? DerniereModification;
            public static List<GrilleTaille> Load(ContexteMetier ctx, DateTime? since) =>
                MetaRef.Load(ctx, "grille_taille", "no_grille_taille", "libelle", since, (n, l, d) => new GrilleTaille { No = n, Libelle = l, DerniereModification = d });
        }
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierClassification
{
    public class Classification
    {
        public long No; public string Libelle; public DateTime? DerniereModification;
        public static List<Classification> Load(ContexteMetier ctx, DateTime? since) =>
            MetaRef.Load(ctx, "classification", "no_classification", "libelle", since, (n, l, d) => new Classification { No = n, Libelle = l, DerniereModification = d });
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierFournisseur
{
    public class Fournisseur
    {
        public long No; public string Nom; public DateTime? DerniereModification;
        public static List<Fournisseur> Load(ContexteMetier ctx, DateTime? since) =>
            MetaRef.Load(ctx, "fournisseur", "no_fournisseur", "nom", since, (n, l, d) => new Fournisseur { No = n, Nom = l, DerniereModification = d });
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierCollection
{
    public class Collection
    {
        public long No; public string Libelle; public DateTime? DerniereModification;
        public static List<Collection> Load(ContexteMetier ctx, DateTime? since) =>
            MetaRef.Load(ctx, "collection", "no_collection", "libelle", since, (n, l, d) => new Collection { No = n, Libelle = l, DerniereModification = d });
    }
}

namespace piu_GestionStock.Metier
{
    public partial class MetierCliDiffusion
    {
        /// <summary>A customer mailing list.</summary>
        public class Diffusion
        {
            public long No; public string Libelle; public DateTime? DerniereModification;
            public static List<Diffusion> Load(ContexteMetier ctx, DateTime? since) =>
                BaseSetup.MetaRef.Load(ctx, "clidiffusion", "no_diffusion", "libelle", since, (n, l, d) => new Diffusion { No = n, Libelle = l, DerniereModification = d });
        }
    }
}
