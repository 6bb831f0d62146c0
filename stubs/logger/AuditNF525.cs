// Stand-in for the missing logger library: only the members this back end calls.
// The NF525 audit log: each line is signed with the line before it and kept in the table nf525_audit.
using System;
using Npgsql;

namespace logger
{
    public enum FonctionEditeurAuditNF525 { FONCTION_EVENEMENT_EDITEUR_EXECUTION_SQL, ABANDON_VENTE }

    public class AuditNF525
    {
        private static readonly object writeLock = new object();
        private readonly string connectionString;
        private readonly int nur;

        public AuditNF525(string connectionString, int nur) { this.connectionString = connectionString; this.nur = nur; }

        public void AuditFonctionEditeur(FonctionEditeurAuditNF525 fonction, string informations) => Write(90, "Fonction éditeur " + fonction, informations);
        public void Audit150_ImprimanteIndisponible(string informations) => Write(150, "Imprimante indisponible", informations);
        public void Audit320_Abandonvente(string informations) => Write(320, "Abandon de vente", informations);

        /// <summary>Appends one line, chained to the signature of the last line of this terminal.</summary>
        private void Write(int operation, string descriptif, string informations)
        {
            lock (writeLock)
            {
                using var cnx = new NpgsqlConnection(connectionString);
                cnx.Open();
                var line = new LigneAuditNF525 { Operation = operation, Descriptif = descriptif, Informations = informations, Horodatage = DateTime.Now, Terminal = nur.ToString(), Utilisateur = "" };
                using (var last = new NpgsqlCommand("SELECT id, signature FROM nf525_audit WHERE terminal = @t ORDER BY id DESC LIMIT 1", cnx))
                {
                    last.Parameters.AddWithValue("t", line.Terminal);
                    using var r = last.ExecuteReader();
                    line.ID = r.Read() ? r.GetInt32(0) + 1 : 1;
                    line.DerniereSignature = line.ID > 1 ? r.GetString(1) : null;
                }
                line.Horodatage = new DateTime(line.Horodatage.Ticks / 10 * 10);
                line.Signature = line.ComputeSignature();
                using var cmd = new NpgsqlCommand("INSERT INTO nf525_audit (id, terminal, operation, descriptif, horodatage, informations, notes, utilisateur, derniere_signature, signature) VALUES (@id, @t, @op, @d, @h, @i, @n, @u, @ds, @s)", cnx);
                cmd.Parameters.AddWithValue("id", line.ID);
                cmd.Parameters.AddWithValue("t", line.Terminal);
                cmd.Parameters.AddWithValue("op", line.Operation);
                cmd.Parameters.AddWithValue("d", line.Descriptif);
                cmd.Parameters.AddWithValue("h", line.Horodatage);
                cmd.Parameters.AddWithValue("i", (object)line.Informations ?? DBNull.Value);
                cmd.Parameters.AddWithValue("n", (object)line.Notes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("u", line.Utilisateur);
                cmd.Parameters.AddWithValue("ds", (object)line.DerniereSignature ?? DBNull.Value);
                cmd.Parameters.AddWithValue("s", line.Signature);
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>NF525 document numbers.</summary>
    public static class Signature
    {
        public static string FormatNF525DocumentNoInterne(long no) => "T" + no.ToString("D10");
    }
}
