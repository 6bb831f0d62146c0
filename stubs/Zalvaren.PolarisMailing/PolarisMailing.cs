// Stand-in for the missing Zalvaren.PolarisMailing library: only the members this back end calls.
// The SMS gateway can't be had: the clients answer from the tables smsaccount, smscampaign and
// smsmessage of the program's database, scoped by the X-Api-Key header ("<code>/<key>", the key
// being checked against smsaccount.apikey). The statement PDF is rendered from those rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Zalvaren.PolarisMailing
{
    /// <summary>A refusal of the gateway, answered with its status.</summary>
    public class ApiException : EmbeddedHttpServer.Exceptions.HttpErrorException
    {
        public ApiException(string message, int statusCode) : base((System.Net.HttpStatusCode)statusCode, message) { }
    }

    public enum PackageType { SMS, Email }

    public enum CampaignState { Draft = 0, Canceled = 1, Completed = 2, Ready = 3, Sending = 4, Running = 5, Error = 6 }

    public class Campaign
    {
        public long Id { get; set; }
        public string AccountCode { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime? PlannedDate { get; set; }
        public DateTime? SendDate { get; set; }
        public bool IsAdvertising { get; set; }
        public CampaignState Status { get; set; }
        public int CreditUsed { get; set; }
        public int TotalRecipients { get; set; }
        public Dictionary<string, int> Statuses { get; set; }
    }

    public class CampaignFilter
    {
        public string AccountCode { get; set; }
        public CampaignState? Status { get; set; }
        public bool? IsAdvertising { get; set; }
    }

    public class CampaignPage
    {
        public long TotalCount { get; set; }
        public IEnumerable<Campaign> Data { get; set; }
        public string PreviousContinuousToken { get; set; }
        public string NextContinuousToken { get; set; }
    }

    public class MsgStatus
    {
        public string Address { get; set; }
        public string Status { get; set; }
        public DateTime? StatusDate { get; set; }
    }

    public class AddressStatus : MsgStatus
    {
        public long CampaignId { get; set; }
        public string CampaignName { get; set; }
    }

    public class Account
    {
        public string Code { get; set; }
        public string SenderNameForSMS { get; set; }
        public int Credits { get; set; }
    }

    public class AccountModification
    {
        public string SenderNameForSMS { get; set; }
    }

    public class AccountUsageSummary
    {
        public int CreditsBalance { get; set; }
        public int CreditsUsedThisMonth { get; set; }
        public int CreditsUsedLastMonth { get; set; }
        public int CreditsUsedTotal { get; set; }
        public int CampaignsCount { get; set; }
    }

    /// <summary>The gateway's side: the account of the caller's key, and SQL on the gateway tables.</summary>
    public abstract class GatewayClient
    {
        private readonly HttpClient http;
        protected GatewayClient(HttpClient http) { this.http = http; }

        protected NpgsqlConnection Open(out string account)
        {
            var key = http.DefaultRequestHeaders.TryGetValues("X-Api-Key", out var v) ? v.First() : "";
            var cnx = new NpgsqlConnection(RepGestionBase.ReplicationDaemon.Current.ConnectionString);
            cnx.Open();
            int slash = key.IndexOf('/');
            account = slash < 0 ? "" : key.Substring(0, slash);
            var stored = Scalar(cnx, "SELECT apikey FROM smsaccount WHERE code = @p0", account);
            if (stored == null || (string)stored != key.Substring(slash + 1))
            {
                cnx.Dispose();
                throw new ApiException("Unauthorized", 401);
            }
            return cnx;
        }

        protected static NpgsqlCommand Cmd(NpgsqlConnection cnx, string sql, params object[] args)
        {
            var cmd = new NpgsqlCommand(sql, cnx);
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        protected static object Scalar(NpgsqlConnection cnx, string sql, params object[] args)
        {
            using var cmd = Cmd(cnx, sql, args);
            var r = cmd.ExecuteScalar();
            return r is DBNull ? null : r;
        }

        protected static void CheckAccount(string account, string code)
        {
            if (code != account) throw new ApiException("Forbidden", 403);
        }
    }

    public class CampaignsClient : GatewayClient
    {
        private const string Columns = "c.id, c.accountcode, c.name, c.message, c.creationdate, c.planneddate, c.senddate, c.isadvertising, c.status, c.creditused";

        public CampaignsClient(HttpClient http) : base(http) { }

        private static List<Campaign> Read(NpgsqlConnection cnx, string sql, bool withStats, params object[] args)
        {
            var list = new List<Campaign>();
            using (var cmd = Cmd(cnx, sql, args))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new Campaign
                    {
                        Id = r.GetInt64(0), AccountCode = r.GetString(1), Name = r.IsDBNull(2) ? null : r.GetString(2),
                        Message = r.IsDBNull(3) ? null : r.GetString(3), CreationDate = r.GetDateTime(4),
                        PlannedDate = r.IsDBNull(5) ? null : r.GetDateTime(5), SendDate = r.IsDBNull(6) ? null : r.GetDateTime(6),
                        IsAdvertising = r.GetBoolean(7), Status = (CampaignState)r.GetInt32(8), CreditUsed = r.GetInt32(9)
                    });
            foreach (var c in list)
            {
                c.TotalRecipients = Convert.ToInt32(Scalar(cnx, "SELECT count(*) FROM smsmessage WHERE idcampaign = @p0", c.Id));
                if (!withStats) continue;
                c.Statuses = new Dictionary<string, int>();
                using var cmd = Cmd(cnx, "SELECT status, count(*) FROM smsmessage WHERE idcampaign = @p0 GROUP BY status ORDER BY status", c.Id);
                using var r = cmd.ExecuteReader();
                while (r.Read()) c.Statuses[r.GetString(0)] = Convert.ToInt32(r.GetValue(1));
            }
            return list;
        }

        /// <summary>A page of the account's campaigns, newest first; the tokens are offsets.</summary>
        public Task<CampaignPage> PostCampaignsFilteredAsync(bool withStats, string continuousToken, string sort, int nb, CampaignFilter filter, CancellationToken ct)
        {
            using var cnx = Open(out var account);
            CheckAccount(account, filter.AccountCode);
            int from = int.TryParse(continuousToken, out var f) ? f : 0;
            if (nb <= 0) nb = 50;
            const string where = " FROM smscampaign c WHERE c.accountcode = @p0 AND (@p1::int IS NULL OR c.status = @p1) AND (@p2::boolean IS NULL OR c.isadvertising = @p2)";
            object status = filter.Status.HasValue ? (int)filter.Status : null;
            var total = Convert.ToInt64(Scalar(cnx, "SELECT count(*)" + where, account, status, filter.IsAdvertising));
            var data = Read(cnx, "SELECT " + Columns + where + " ORDER BY c.creationdate DESC, c.id DESC OFFSET @p3 LIMIT @p4", withStats, account, status, filter.IsAdvertising, from, nb);
            return Task.FromResult(new CampaignPage
            {
                TotalCount = total, Data = data,
                PreviousContinuousToken = from > 0 ? Math.Max(0, from - nb).ToString() : null,
                NextContinuousToken = from + nb < total ? (from + nb).ToString() : null
            });
        }

        public Task<Campaign> GetCampaignAsync(long id, bool withStats, CancellationToken ct)
        {
            using var cnx = Open(out var account);
            return Task.FromResult(Read(cnx, "SELECT " + Columns + " FROM smscampaign c WHERE c.id = @p0 AND c.accountcode = @p1", withStats, id, account).FirstOrDefault());
        }

        private Campaign Change(long id, string set, params object[] args)
        {
            using var cnx = Open(out var account);
            var status = Scalar(cnx, "SELECT status FROM smscampaign WHERE id = @p0 AND accountcode = @p1", id, account);
            if (status == null) throw new ApiException("Campaign not found", 404);
            if ((CampaignState)(int)status != CampaignState.Draft && (CampaignState)(int)status != CampaignState.Ready)
                throw new ApiException("Campaign already " + (CampaignState)(int)status, 409);
            using (var cmd = Cmd(cnx, "UPDATE smscampaign SET " + set + " WHERE id = @p0", new object[] { id }.Concat(args).ToArray())) cmd.ExecuteNonQuery();
            return Read(cnx, "SELECT " + Columns + " FROM smscampaign c WHERE c.id = @p0", true, id).First();
        }

        /// <summary>Cancels a campaign not sent yet.</summary>
        public Task<Campaign> DeleteCampaignAsync(long id, CancellationToken ct) => Task.FromResult(Change(id, "status = " + (int)CampaignState.Canceled));

        /// <summary>Moves the send date of a campaign not sent yet.</summary>
        public Task<Campaign> PutCampaignReplanSendAsync(long id, DateTime date, CancellationToken ct) => Task.FromResult(Change(id, "planneddate = @p1", date));

        public Task<ICollection<MsgStatus>> PostCampaignStatusOfAddressesAsync(long id, string[] addresses, CancellationToken ct)
        {
            using var cnx = Open(out var account);
            var list = new List<MsgStatus>();
            using var cmd = Cmd(cnx, "SELECT m.address, m.status, m.statusdate FROM smsmessage m JOIN smscampaign c ON c.id = m.idcampaign WHERE c.id = @p0 AND c.accountcode = @p1 AND m.address = ANY(@p2) ORDER BY m.address", id, account, addresses ?? new string[0]);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new MsgStatus { Address = r.GetString(0), Status = r.GetString(1), StatusDate = r.IsDBNull(2) ? null : r.GetDateTime(2) });
            return Task.FromResult<ICollection<MsgStatus>>(list);
        }

        public Task<ICollection<AddressStatus>> GetAddressStatusesAsync(string address, DateTime from, DateTime? to, CancellationToken ct)
        {
            using var cnx = Open(out var account);
            var list = new List<AddressStatus>();
            using var cmd = Cmd(cnx, "SELECT c.id, c.name, m.address, m.status, m.statusdate FROM smsmessage m JOIN smscampaign c ON c.id = m.idcampaign WHERE c.accountcode = @p0 AND m.address = @p1 AND COALESCE(c.senddate, c.creationdate) >= @p2 AND (@p3::timestamp IS NULL OR COALESCE(c.senddate, c.creationdate) <= @p3) ORDER BY c.id", account, address, from, to);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new AddressStatus { CampaignId = r.GetInt64(0), CampaignName = r.IsDBNull(1) ? null : r.GetString(1), Address = r.GetString(2), Status = r.GetString(3), StatusDate = r.IsDBNull(4) ? null : r.GetDateTime(4) });
            return Task.FromResult<ICollection<AddressStatus>>(list);
        }
    }

    public class AccountsClient : GatewayClient
    {
        public AccountsClient(HttpClient http) : base(http) { }

        public Task<Account> GetAccountAsync(string code, CancellationToken ct)
        {
            using var cnx = Open(out var account);
            CheckAccount(account, code);
            using var cmd = Cmd(cnx, "SELECT code, sendername, credits FROM smsaccount WHERE code = @p0", code);
            using var r = cmd.ExecuteReader();
            r.Read();
            return Task.FromResult(new Account { Code = r.GetString(0), SenderNameForSMS = r.IsDBNull(1) ? null : r.GetString(1), Credits = r.GetInt32(2) });
        }

        /// <summary>Changes the sender name (null leaves it; at most 11 characters, as SMS senders).</summary>
        public Task PutAccountAsync(string code, AccountModification modification, CancellationToken ct)
        {
            using var cnx = Open(out var account);
            CheckAccount(account, code);
            if (modification.SenderNameForSMS != null && modification.SenderNameForSMS.Length > 11)
                throw new ApiException("SenderNameForSMS: 11 characters at most", 400);
            if (modification.SenderNameForSMS != null)
                using (var cmd = Cmd(cnx, "UPDATE smsaccount SET sendername = @p1 WHERE code = @p0", code, modification.SenderNameForSMS)) cmd.ExecuteNonQuery();
            return Task.CompletedTask;
        }

        public Task<AccountUsageSummary> GetAccountUsageSummaryAsync(string code)
        {
            using var cnx = Open(out var account);
            CheckAccount(account, code);
            var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            int Used(DateTime from, DateTime to) => Convert.ToInt32(Scalar(cnx, "SELECT COALESCE(sum(creditused), 0) FROM smscampaign WHERE accountcode = @p0 AND status = 2 AND senddate >= @p1 AND senddate < @p2", code, from, to));
            return Task.FromResult(new AccountUsageSummary
            {
                CreditsBalance = Convert.ToInt32(Scalar(cnx, "SELECT credits FROM smsaccount WHERE code = @p0", code)),
                CreditsUsedThisMonth = Used(month, month.AddMonths(1)),
                CreditsUsedLastMonth = Used(month.AddMonths(-1), month),
                CreditsUsedTotal = Used(DateTime.MinValue, DateTime.MaxValue),
                CampaignsCount = Convert.ToInt32(Scalar(cnx, "SELECT count(*) FROM smscampaign WHERE accountcode = @p0", code)),
            });
        }

        /// <summary>The statement of the campaigns sent in the period, as a one-page PDF.</summary>
        public Task<byte[]> GetAccountStatementReportAsPdfAsync(string code, DateTime from, DateTime to, CancellationToken ct)
        {
            using var cnx = Open(out var account);
            CheckAccount(account, code);
            var lines = new List<string> { "Releve SMS " + code + " du " + from.ToString("yyyy-MM-dd") + " au " + to.ToString("yyyy-MM-dd"), "" };
            int total = 0;
            using (var cmd = Cmd(cnx, "SELECT c.senddate, c.name, c.creditused, (SELECT count(*) FROM smsmessage m WHERE m.idcampaign = c.id) FROM smscampaign c WHERE c.accountcode = @p0 AND c.status = 2 AND c.senddate BETWEEN @p1 AND @p2 ORDER BY c.senddate", code, from, to))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    total += r.GetInt32(2);
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm}  {1}  {2} destinataires  {3} credits", r.GetDateTime(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetInt64(3), r.GetInt32(2)));
                }
            lines.Add("");
            lines.Add("Total : " + total + " credits");
            return Task.FromResult(Pdf(lines));
        }

        private static byte[] Pdf(List<string> lines)
        {
            var text = new StringBuilder("BT /F1 10 Tf 40 800 Td 14 TL\n");
            foreach (var l in lines) text.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
            text.Append("ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + Encoding.Latin1.GetByteCount(text.ToString()) + " >>\nstream\n" + text + "\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
