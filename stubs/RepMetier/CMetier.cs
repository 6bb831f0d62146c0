// Stand-in for the missing RepMetier library: only the members this back end calls.
using System.Collections.Generic;
using RepGestionBase;

namespace RepMetier
{
    public enum TAction { Ajout, Modification, Suppression }

    /// <summary>A business object: checked, then saved.</summary>
    public abstract partial class CMetier
    {
        public abstract bool IsCreation();
        public virtual void CheckData(ContexteMetier ctx, ref List<int> errors) { }
        public virtual string DescriptionError(int error) => "Erreur " + error;
        public abstract void Sauvegarde(ContexteMetier ctx, bool commit);
    }
}
