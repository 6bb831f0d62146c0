// Stand-in for the missing RepDaemon library (shared label-printer queue): only the members this back end calls.
// The queue lives in the daemon's memory: per printer key, the first live ticket holds the printer for its lease,
// the others wait their turn and must poll; a lease or a wait left without news expires and the ticket is lost.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RepDaemon.Impression
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PrintTicketEtat { Inconnu, EnAttente, Accorde }

    /// <summary>A ticket of a printer's queue.</summary>
    public class PrintTicketInfo
    {
        public long NoTicket { get; set; }
        public PrintTicketEtat Etat { get; set; }
        public string Cle { get; set; }
        public string CleLibelle { get; set; }
        public string Porteur { get; set; }
        public string Titre { get; set; }
        /// <summary>Tickets ahead of this one (0 when it holds the printer).</summary>
        public int Position { get; set; }
        public int TtlMs { get; set; }
        public DateTime Demande { get; set; }
        public DateTime? Accorde { get; set; }
        public DateTime? Expiration { get; set; }
    }

    public class PrintQueueManager
    {
        public const int DefaultTtlMs = 60000;
        /// <summary>A waiting ticket not polled for this long is dropped.</summary>
        public const int WaitTimeoutMs = 30000;
        public const int MaxTicketsPerPrinter = 50;

        private class Ticket
        {
            public PrintTicketInfo Info;
            public string SessionId;
            public DateTime LastSeen;
        }

        private readonly object sync = new object();
        private readonly List<Ticket> tickets = new List<Ticket>();
        private long lastNo;

        /// <summary>Drops the expired tickets and grants each printer to its first waiting ticket.</summary>
        private void Refresh()
        {
            var now = DateTime.Now;
            tickets.RemoveAll(t => t.Info.Etat == PrintTicketEtat.Accorde ? t.Info.Expiration < now : t.LastSeen.AddMilliseconds(WaitTimeoutMs) < now);
            foreach (var queue in tickets.GroupBy(t => t.Info.Cle))
            {
                int position = 0;
                foreach (var t in queue)
                {
                    if (position == 0 && t.Info.Etat != PrintTicketEtat.Accorde)
                    {
                        t.Info.Etat = PrintTicketEtat.Accorde;
                        t.Info.Accorde = now;
                        t.Info.Expiration = now.AddMilliseconds(t.Info.TtlMs);
                    }
                    t.Info.Position = position++;
                }
            }
        }

        private static PrintTicketInfo Copy(PrintTicketInfo i) => (PrintTicketInfo)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(i), typeof(PrintTicketInfo));

        private static PrintTicketInfo Unknown(long no) => new PrintTicketInfo { NoTicket = no, Etat = PrintTicketEtat.Inconnu };

        private Ticket Find(long no, string sessionId) => tickets.FirstOrDefault(t => t.Info.NoTicket == no && t.SessionId == sessionId);

        /// <summary>Takes a ticket in the printer's queue; refused (InvalidOperationException) when the queue is full.</summary>
        public PrintTicketInfo Enqueue(string cle, string cleLibelle, string sessionId, string porteur, string titre, int ttlMs)
        {
            lock (sync)
            {
                Refresh();
                if (tickets.Count(t => t.Info.Cle == cle) >= MaxTicketsPerPrinter)
                    throw new InvalidOperationException($"La file de l'imprimante {cleLibelle ?? cle} est pleine ({MaxTicketsPerPrinter} travaux)");
                var ticket = new Ticket
                {
                    SessionId = sessionId,
                    LastSeen = DateTime.Now,
                    Info = new PrintTicketInfo { NoTicket = ++lastNo, Etat = PrintTicketEtat.EnAttente, Cle = cle, CleLibelle = cleLibelle, Porteur = porteur, Titre = titre, TtlMs = ttlMs > 0 ? ttlMs : DefaultTtlMs, Demande = DateTime.Now },
                };
                tickets.Add(ticket);
                Refresh();
                return Copy(ticket.Info);
            }
        }

        /// <summary>The ticket's state; a poll also tells a waiting ticket its holder is alive.</summary>
        public PrintTicketInfo Poll(long noTicket, string sessionId)
        {
            lock (sync)
            {
                Refresh();
                var t = Find(noTicket, sessionId);
                if (t == null) return Unknown(noTicket);
                t.LastSeen = DateTime.Now;
                return Copy(t.Info);
            }
        }

        /// <summary>Extends a granted ticket's lease (ttlMs 0 keeps the requested one).</summary>
        public PrintTicketInfo Renew(long noTicket, string sessionId, int ttlMs)
        {
            lock (sync)
            {
                Refresh();
                var t = Find(noTicket, sessionId);
                if (t == null) return Unknown(noTicket);
                t.LastSeen = DateTime.Now;
                if (ttlMs > 0) t.Info.TtlMs = ttlMs;
                if (t.Info.Etat == PrintTicketEtat.Accorde) t.Info.Expiration = DateTime.Now.AddMilliseconds(t.Info.TtlMs);
                return Copy(t.Info);
            }
        }

        public bool Release(long noTicket, string sessionId)
        {
            lock (sync)
            {
                var t = Find(noTicket, sessionId);
                bool removed = t != null && tickets.Remove(t);
                Refresh();
                return removed;
            }
        }

        /// <summary>The live tickets of one printer (or of all when null), in their order.</summary>
        public IEnumerable<PrintTicketInfo> Snapshot(string cle)
        {
            lock (sync)
            {
                Refresh();
                return tickets.Where(t => cle == null || t.Info.Cle == cle).OrderBy(t => t.Info.Cle).ThenBy(t => t.Info.Position).Select(t => Copy(t.Info)).ToList();
            }
        }
    }
}

namespace RepDaemon
{
    public partial class RepDaemon
    {
        public Impression.PrintQueueManager PrintQueue { get; } = new Impression.PrintQueueManager();
    }
}
