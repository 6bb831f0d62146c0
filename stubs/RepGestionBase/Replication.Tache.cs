// Stand-in for the missing RepGestionBase library (replication tasks): only the members this back end calls.
using System;
using System.Linq;

namespace RepGestionBase.Replication
{
    public class ULogInfo { }

    public class OperationEnvironment
    {
        public ReplicationDaemon Daemon { get; set; }
    }

    /// <summary>The replication operation an instruction runs in.</summary>
    public class Operation
    {
        public OperationEnvironment Environment { get; set; }
    }

    /// <summary>A task an InstructionTache runs by its type's full name.</summary>
    public interface IInstructionPlugin
    {
        ULogInfo ULogInfo { get; }
        string GetTraitmentName();
        Instructions Run(Operation Operation, Instruction Instruction, params object[] Arg);
    }

    /// <summary>Runs the named IInstructionPlugin with the arguments, then applies the instructions it gives back.</summary>
    public class InstructionTache : Instruction
    {
        public string Plugin { get; }
        public object[] Args { get; }

        public InstructionTache(string plugin, params object[] args) { Plugin = plugin; Args = args; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(Plugin)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("Tâche inconnue : " + Plugin);
            var plugin = (IInstructionPlugin)Activator.CreateInstance(type);
            ctx.Logs.Info("Tâche {0}", plugin.GetTraitmentName());
            plugin.Run(new Operation { Environment = new OperationEnvironment { Daemon = ctx.Daemon } }, this, Args)?.Apply(ctx, returns);
        }
    }

    /// <summary>An SQL statement run as it is.</summary>
    public class InstSQL : Instruction
    {
        public string Sql { get; }
        public InstSQL(string sql) { Sql = sql; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns)
        {
            using var cmd = ctx.Command(Sql);
            cmd.ExecuteNonQuery();
        }
    }
}
