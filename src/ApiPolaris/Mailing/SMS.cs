/*
 * Exposes REST endpoints for SMS campaigns and the customer's SMS account by forwarding each call
 * to generated campaign and account clients. Each call gets its client from GetHttpClient, which
 * builds one HttpClient per instance carrying an API key header derived from the licence customer
 * code and passphrase. Report downloads take two steps: GetReportDownloadLink returns a route
 * holding a SHA-256 hash of the dates, customer code and passphrase. GetReportDownload then
 * recomputes that hash before fetching the PDF, so it can run without a session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ApiPolaris.Mailing.Models;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using RepGestionBase;
using RepGestionBase.Metier;
using Filters;
using IOLicence;
using HttpResponse = EmbeddedHttpServer.Core.HttpResponse;
using System.Net.Http;
using Zalvaren.PolarisMailing;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;
using PackageType = Zalvaren.PolarisMailing.PackageType;

namespace ApiPolaris.Mailing
{
    [RestApiDoc("Les API de SMS permettent d'envoyer et de contrôler l'envoi des SMS")]
    [RestApiNeedSession]
    public class SMS : IRestAPI
    {
        /// <summary>
        /// The licence customer code serves as the remote account code and as the first half of the
        /// API key header.
        /// </summary>
        private string GetSmsCustomerCode(ContexteReplicateur ctx) => ctx.IOLicence.CustomerCode;

        /// <summary>
        /// Created lazily on the first call and then shared by every later call on this instance.
        /// </summary>
        private HttpClient _HttpClient = null;

        /// <summary>
        /// The header is computed only once, from the context of the first call; later calls reuse
        /// the same client and header whatever context they pass.
        /// </summary>
        private HttpClient GetHttpClient(ContexteReplicateur ctx)
        {
            if (_HttpClient == null)
            {
                _HttpClient = new HttpClient();

                using var sha1 = SHA1.Create();
                using var sha256 = SHA256.Create();

                // The passphrase is prefixed with a fixed string before hashing, so the header
                // value differs from a plain SHA-1 of the passphrase.
                var saltedPass = "SMS_API_SALT_PLACEHOLDER" + ctx.IOLicence.Passphrase;
                var passHash = sha1.ComputeHash(Encoding.UTF8.GetBytes(saltedPass));

                // SHA-1 yields 20 bytes; BitConverter gives "AB-CD-…", and removing dashes and
                // lowercasing leaves 40 hex characters.
                var passHashHex = BitConverter.ToString(passHash)
                    .Replace("-", "")
                    .ToLower();

                // The header value has the form "<customer code>/<40 hex chars>".
                _HttpClient.DefaultRequestHeaders.Add("X-Api-Key", GetSmsCustomerCode(ctx) + "/" + passHashHex);
            }
            return _HttpClient;
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient les informations sommaires sur toutes les campagnes SMS en cours")]
        [return: RestApiDoc("Informations sur les campagnes SMS")]
        public async Task<PagedResult<Campaign>> GetCampaigns(ContexteReplicateur ctx,
            [RestApiDoc("Inclure les campagnes de ce type")] CampaignFilter filter,
            [RestApiDoc("Page")] PagerConfig pager = null)
        {
            // A missing pager falls back to a default PagerConfig, so pager.From and pager.Nb
            // below are always readable.
            pager ??= new PagerConfig();

            var results = new PagedResult<Campaign>();
            results.Pager = pager;

            if (filter == null)
                filter = new CampaignFilter();

            var api = new CampaignsClient(GetHttpClient(ctx));

            // The account code is always overwritten with the licence customer code, so any value
            // the caller put in the filter is replaced.
            filter.AccountCode = GetSmsCustomerCode(ctx);

            // pager.From is passed as the position to read from; the continuation tokens returned
            // below become the From of the next or previous page.
            var r = await api.PostCampaignsFilteredAsync(true, pager.From, default, pager.Nb, filter, ctx.ProgressTraitment.CancellationToken);
            // If the response or its data is null, the result keeps only the pager, with no items,
            // total count or neighbour pagers.
            if (r != null && r.Data != null)
            {
                results.TotalItems = r.TotalCount;
                results.Items = new List<Campaign>();
                foreach (var c in r.Data)
                {
                    results.Items.Add(c);

                    // These assignments sit inside the loop, so neighbour pagers are set only when
                    // at least one item came back; they copy Nb, TI and Sort so page size and
                    // order stay the same.
                    if (r.PreviousContinuousToken != null)
                        results.PagerPrevious = new PagerConfig { From = r.PreviousContinuousToken, Nb = pager.Nb, TI = pager.TI, Sort = pager.Sort };
                    if (r.NextContinuousToken != null)
                        results.PagerNext = new PagerConfig { From = r.NextContinuousToken, Nb = pager.Nb, TI = pager.TI, Sort = pager.Sort };
                }
            }

            return results;
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient les informations sommaires sur toutes les campagnes SMS en cours")]
        [return: RestApiDoc("Informations sur les campagnes SMS")]
        public async Task<Account> PutAccount(ContexteReplicateur ctx,
            [RestApiBodyParam, RestApiDoc("", Description = "Modification du compte SMS")] SmsAccountModification accountModification)
        {
            var api = new AccountsClient(GetHttpClient(ctx));
            // The account is read before the update so the audit entry can show the old sender
            // name.
            var beforeAccount = await this.GetAccountInfo(ctx).ConfigureAwait(false);
            await api.PutAccountAsync(GetSmsCustomerCode(ctx), new AccountModification
            {
                SenderNameForSMS = accountModification.SenderNameForSMS
            }, ctx.ProgressTraitment.CancellationToken).ConfigureAwait(false);
            
            // The audit entry is written only when a sender name was supplied; an empty string,
            // like an empty previous name, is logged as "(aucun)".
            if (accountModification.SenderNameForSMS != null)
            {
                ctx.Logs.Audit("SMS : modification du nom d'expéditeur : {0} → {1}", string.IsNullOrEmpty(beforeAccount.SenderNameForSMS) ? "(aucun)" : beforeAccount.SenderNameForSMS, string.IsNullOrEmpty(accountModification.SenderNameForSMS) ? "(aucun)" : accountModification.SenderNameForSMS);
            }

            // The account is read again after the update so the caller sees the state held by the
            // remote service.
            return await this.GetAccountInfo(ctx).ConfigureAwait(false);
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient les informations sommaires sur toutes les campagnes SMS en cours")]
        [return: RestApiDoc("Informations sur les campagnes SMS")]
        public async Task<RestApiResult<Campaign>> GetCampaign(ContexteReplicateur ctx, [RestApiDoc("ID de la campagne dont il faut obtenir les informations")] long campaignId)
        {
            var api = new CampaignsClient(GetHttpClient(ctx));
            var r = await api.GetCampaignAsync(campaignId, true, ctx.ProgressTraitment.CancellationToken);
            // A null campaign becomes a 404 result instead of an empty success.
            if (r == null)
                return new RestApiResult(HttpStatusCode.NotFound, "Campagne introuvable");
            return r;
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient les informations sur le compte SMS du client")]
        [return: RestApiDoc("Informations sur le compte SMS")]
        public async Task<Account> GetAccountInfo(ContexteReplicateur ctx)
        {
            var api = new AccountsClient(GetHttpClient(ctx));
            return await api.GetAccountAsync(GetSmsCustomerCode(ctx), ctx.ProgressTraitment.CancellationToken).ConfigureAwait(false);
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient le lien pour télécharger le relevé mensuel")]
        [return: RestApiDoc("Lien vers le relevé mensuel")]
        public string GetReportDownloadLink(ContexteReplicateur ctx,
            [RestApiDoc("Date de début du relevé")] DateTime from,
            [RestApiDoc("Date de fin du relevé")] DateTime to)
        {
            // Example: the two dates as "yyyy-MM-dd" (10 characters each), then the customer code,
            // then the passphrase, concatenated with no separator. GetReportDownload rebuilds
            // exactly this string, so any change must be made in both methods.
            var tocrypt = new StringBuilder();
            tocrypt.Append(from.ToString("yyyy-MM-dd"));
            tocrypt.Append(to.ToString("yyyy-MM-dd"));
            tocrypt.Append(GetSmsCustomerCode(ctx));
            tocrypt.Append(ctx.IOLicence.Passphrase);

            using var sha256 = SHA256.Create();
            // SHA-256 gives 32 bytes, written as 64 lowercase hex characters after the dashes are
            // removed.
            var hashLink = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(tocrypt.ToString()))).Replace("-", "").ToLower();
            // The route matches GetReportDownload's Download/Report/{from}/{to}/{hashLink}
            // template.
            return $"/api/Mailing/SMS/Download/Report/{from.ToString("yyyy-MM-dd")}/{to.ToString("yyyy-MM-dd")}/{hashLink}";
        }

        /// <summary>
        /// No session is required here; the hash in the route is the only check, and the context
        /// still supplies the licence used to recompute it.
        /// </summary>
        [RestApi(Route = "Download/Report/{from}/{to}/{hashLink}", ContentType = "application/pdf")]
        [RestApiNeedSession(NeedSessionOptions.None)]
        [RestApiDoc("Obtient le lien pour télécharger le relevé mensuel")]
        [return: RestApiDoc("Informations sur le compte SMS")]
        public async Task GetReportDownload(HttpResponse response, 
            ContexteReplicateur ctx,
            [RestApiDoc("Date de début du relevé")] DateTime from,
            [RestApiDoc("Date de fin du relevé")] DateTime to,
            [RestApiDoc("Mot de passe de téléchargement")] string hashLink,
            [RestApiDoc("Génère une disposition serveur pour afficher le PDF plutôt que de le télécharger")] bool inline = false)
        {
            var customerCode = GetSmsCustomerCode(ctx);

            var tocrypt = new StringBuilder();
            tocrypt.Append(from.ToString("yyyy-MM-dd"));
            tocrypt.Append(to.ToString("yyyy-MM-dd"));
            tocrypt.Append(customerCode);
            tocrypt.Append(ctx.IOLicence.Passphrase);

            using var sha256 = SHA256.Create();
            var expectedHash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(tocrypt.ToString())))
                .Replace("-", "")
                .ToLower();

            // A hash that does not match the dates and licence, including one built for other
            // dates, is rejected with 403 before any remote call.
            if (expectedHash != hashLink)
                throw new HttpErrorException(HttpStatusCode.Forbidden, "Invalid hash link", false);

            // A date at midnight becomes 23:59:59 of the same day, so the whole last day is
            // included in the statement; the file name still shows that same date.
            to = to.AddDays(1).AddSeconds(-1);

            var api = new AccountsClient(GetHttpClient(ctx));
            var r = await api.GetAccountStatementReportAsPdfAsync(customerCode, from, to, ctx.ProgressTraitment.CancellationToken).ConfigureAwait(false);

            // Inline display sets the header by hand with double quotes in the name escaped by a
            // backslash; otherwise SetContentDisposition builds the header.
            if(inline)
                response.SetHeader("content-disposition", string.Format("inline; filename=\"{0}\"", $"Consommations SMS pour {customerCode} du {from:yyyy-MM-dd} au {to:yyyy-MM-dd}.pdf".Replace("\"", "\\\"")));
            else
                response.SetContentDisposition($"Consommations SMS pour {customerCode} du {from:yyyy-MM-dd} au {to:yyyy-MM-dd}.pdf");

            // The returned bytes are wrapped in a MemoryStream and streamed as the PDF body.
            response.ConfigureResponseStream(new MemoryStream(r), "application/pdf");
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient les informations sur le compte SMS du client")]
        [return: RestApiDoc("Informations sur le compte SMS")]
        public async Task<AccountUsageSummary> GetStatistics(ContexteReplicateur ctx)
        {
            var api = new AccountsClient(GetHttpClient(ctx));
            // Unlike the other calls, no cancellation token is passed here, so this request cannot
            // be cancelled through the progress context.
            return await api.GetAccountUsageSummaryAsync(GetSmsCustomerCode(ctx));
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient des informations sur les envois SMS d'une campagne")]
        [return: RestApiDoc("Informations sur les états d'envoi")]
        public async Task<ICollection<MsgStatus>> PostDeliveryCheck(ContexteReplicateur ctx,
            [RestApiDoc("ID de la campagne à vérifier")] long idCampaign,
            [RestApiDoc("Numéros de téléphone à vérifier")][RestApiBodyParam] string[] phoneNumbers)
        {
            var api = new CampaignsClient(GetHttpClient(ctx));
            // The phone numbers from the body are forwarded unchanged; matching them to the
            // campaign is done by the remote service.
            return await api.PostCampaignStatusOfAddressesAsync(idCampaign, phoneNumbers, ctx.ProgressTraitment.CancellationToken).ConfigureAwait(false);
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Obtient des informations sur les envois SMS à une adresse précise")]
        [return: RestApiDoc("Informations sur les états d'envoi")]
        public async Task<ICollection<AddressStatus>> GetAddressDeliveries(ContexteReplicateur ctx,
            [RestApiDoc("Adresse / Numéro de téléphone à vérifier")] string address)
        {
            var api = new CampaignsClient(GetHttpClient(ctx));
            // The search starts 25 months before today's UTC date at midnight; the end bound is
            // left at its default.
            return await api.GetAddressStatusesAsync(address, DateTime.UtcNow.Date.AddMonths(-25), default, ctx.ProgressTraitment.CancellationToken).ConfigureAwait(false);
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Annule l'envoi d'une campagne")]
        [return: RestApiDoc("Campagne mise à jour")]
        public async Task<RestApiResult<Campaign>> PostCancelCampaign(ContexteReplicateur ctx, [RestApiDoc("ID de la campagne à annuler")] long campaignId)
        {
            var api = new CampaignsClient(GetHttpClient(ctx));
            // Cancelling is sent as a delete of the campaign, and the updated campaign is
            // returned.
            return await api.DeleteCampaignAsync(campaignId, ctx.ProgressTraitment.CancellationToken);
        }

        [RestApi]
        [RestApiRight(CSTRights.MAILING_SMS)]
        [RestApiDoc("Replanifie une campagne préparée")]
        [return: RestApiDoc("Campagne mise à jour")]
        public async Task<RestApiResult<Campaign>> PostChangeCampaignExpeditionDate(ContexteReplicateur ctx, 
            [RestApiDoc("ID de la campagne à reprogrammer")] long campaignId,
            [RestApiDoc("Nouvelle date d'expédition"), RestApiBodyParam] DateTime expeditionDate)
        {
            var api = new CampaignsClient(GetHttpClient(ctx));
            // The campaign is read first so a missing one yields a 404 before any replan request
            // is sent.
            var checkCampaign = await api.GetCampaignAsync(campaignId, true, ctx.ProgressTraitment.CancellationToken);
            if (checkCampaign == null)
                return new RestApiResult(HttpStatusCode.NotFound, "Campagne introuvable");

            // The new expedition date from the body is passed as is, with no check against the
            // current date.
            return await api.PutCampaignReplanSendAsync(campaignId, expeditionDate, ctx.ProgressTraitment.CancellationToken);
        }
    }
}
