// Stand-in for the missing TemplateObjet library: only the members this back end calls.
using System;
using System.Threading;
using RepGestionBase;

namespace TemplateObjet
{
    public class CancelException : OperationCanceledException
    {
        public CancelException() : base("Traitement annulé") { }
    }

    public class ProgressStats
    {
        public long CurrentNbMade { get; set; }
        public int Step { get; private set; }
        public int NbSteps { get; private set; }
        public void ChangeToStep(int step, int nbSteps) { Step = step; NbSteps = nbSteps; }
    }

    /// <summary>A running treatment: its log, its progress and its cancellation.</summary>
    public class ProgressTraitment
    {
        private static long lastId;
        private CancellationTokenSource cancel = new CancellationTokenSource();
        public long ID { get; } = Interlocked.Increment(ref lastId);
        public ULog Logs { get; }
        public ProgressStats Stats { get; } = new ProgressStats();
        public object ContextData { get; set; }
        public string Progress { get; private set; }
        public CancellationToken CancellationToken => cancel.Token;

        public ProgressTraitment(ULog logs) { Logs = logs; }

        public void SystemCancel() => cancel.Cancel();
        public void ResetCancel() => cancel = new CancellationTokenSource();

        public class DoLogToken : IDisposable
        {
            private readonly ProgressTraitment owner;
            internal DoLogToken(ProgressTraitment owner) { this.owner = owner; }
            public void SetProgress(string fmt, params object[] args) => owner.Progress = string.Format(fmt, args);
            public void Dispose() { }
        }

        public DoLogToken Doing(string fmt, params object[] args)
        {
            Progress = args.Length == 0 ? fmt : string.Format(fmt, args);
            Logs.Debug(Progress);
            return new DoLogToken(this);
        }
    }
}
