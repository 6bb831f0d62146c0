// Stand-in for the missing RepCommon library: only the members this back end calls.
namespace RepCommon.Constantes
{
    public enum RepPriorities { Immediate, Urgent, Essentiel, UI, TraitementRapide, HIGH, Housekeeping }

    public enum JobTypes { Single, Batch, Uniq, MODIF, Preparation, Variabilise, ModificationQuiModifieLeCache, ModificationQuiNeModifiePasLeCache }
}
