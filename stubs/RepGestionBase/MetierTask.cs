// Stand-in for the missing RepGestionBase library (tasks): only the members this back end calls.
using System;

namespace RepGestionBase.Metier
{
    /// <summary>A row of the task table, with its two "processed" flags.</summary>
    public class MetierTask
    {
        public long No { get; private set; }
        public bool Traite { get; set; }
        public bool Traite2 { get; set; }
        public DateTime DateModif { get; set; }

        public static MetierTask LoadFromTask(ContexteMetier ctx, string no)
        {
            MetierTask t = null;
            ctx.SqlRows("SELECT no_task, traite, traite2, datemodif FROM task WHERE no_task = {0}", data => t = new MetierTask
            {
                No = data.DataReader.GetInt64(0),
                Traite = data.DataReader.GetBoolean(1),
                Traite2 = data.DataReader.GetBoolean(2),
                DateModif = data.DataReader.IsDBNull(3) ? DateTime.MinValue : data.DataReader.GetDateTime(3)
            }, Convert.ToInt64(no));
            if (t == null) throw new Exception("Tâche non trouvée : " + no);
            return t;
        }

        public void Sauvegarde(ContexteMetier ctx)
            => ctx.SqlGet<int>("UPDATE task SET traite = {0}, traite2 = {1}, datemodif = {2} WHERE no_task = {3}", Traite, Traite2, DateModif, No);
    }
}
