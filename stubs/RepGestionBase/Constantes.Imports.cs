// Stand-in for the missing RepGestionBase library (priority and job-type names reached as Constantes.X.Y): only the members this back end calls.
namespace RepGestionBase
{
    public static class Constantes
    {
        public static class RepPriorities
        {
            public const RepCommon.Constantes.RepPriorities HIGH = RepCommon.Constantes.RepPriorities.HIGH;
            public const RepCommon.Constantes.RepPriorities TraitementRapide = RepCommon.Constantes.RepPriorities.TraitementRapide;
        }

        public static class JobTypes
        {
            public const RepCommon.Constantes.JobTypes MODIF = RepCommon.Constantes.JobTypes.MODIF;
            public const RepCommon.Constantes.JobTypes Preparation = RepCommon.Constantes.JobTypes.Preparation;
        }
    }
}
