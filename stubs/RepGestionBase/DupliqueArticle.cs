// Stand-in for the missing RepGestionBase library (replication instructions): only the members this back end calls.
namespace RepGestionBase.Replication
{
    /// <summary>Regenerates the articles and barcodes of one model-criteria row (critmod): logged only here, the catalogue stand-ins own those tables.</summary>
    public class DupliqueArticle : Instruction
    {
        public string NoCritmod { get; }
        public DupliqueArticle(string noCritmod) { NoCritmod = noCritmod; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns) => ctx.Logs.Info("Régénération des articles du critmod {0}", NoCritmod);
    }
}
