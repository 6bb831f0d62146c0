/*
 * Hands off dematerialised sale tickets through short PIN codes held in a static in-memory table
 * keyed by ticket signature. PostTicketActif registers a ticket and issues a PIN between 0 and
 * 9999. GetTicket, given that PIN within 30 minutes, returns the entry and flags it as activated,
 * and the next PostTicketActif for the same ticket returns it once more and then drops it. The
 * email and PDF endpoints bypass the table: they compare the caller's signature with the one read
 * from the ligvte row. Every access to the shared table and to the recent-PIN list happens under
 * oMutex.
 */
namespace ApiPolaris.Ticket
{
    using EmbeddedHttpServer.Core;
    using piu_Ventes;
    using Port;
    using RepDaemon.WebService2;
    using RepGestionBase;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using TemplateObjet.API;
    using WebServiceCore.RestApi;


    /// <summary>
    /// Gestion Rest API des tickets dématérialisés
    /// </summary>
    [RestApiDoc("L'API Ticket de gestion des tickets dématérialisés")]
    public class Ticket : IRestAPI
    {
        /// <summary>
        /// Shared by every instance and request; keyed by Signature, so at most one pending entry
        /// exists per signature.
        /// </summary>
        static Dictionary<string, TicketInfo> ticketInfos = new Dictionary<string, TicketInfo>();
        static object oMutex = new object();
        /// <summary>
        /// Holds recently issued PINs, oldest first, capped at 200 entries so that a PIN is not
        /// reissued soon after use.
        /// </summary>
        static List<int> codes = new List<int>();

        #region Entrées API

        /// <summary>
        /// GetTicket
        /// </summary>
        [RestApi]
        [RestApiDoc("Obtient le numéro de lien vers le ticket")]
        [return: RestApiDoc("Code de ticket")]
        public TicketInfo GetTicket(ContexteReplicateur ctx, HttpRequest request, [RestApiDoc("Pin Code")]int CodePin)
        {
            // This default carries a null Signature, which is how the caller below recognises that
            // no PIN matched.
            TicketInfo leReturn = new TicketInfo();

            lock (oMutex)
            {
                // Expired entries are collected first and removed after the loop, because removing
                // from a Dictionary while enumerating it throws.
                List<TicketInfo> tinfoTodel = new List<TicketInfo>();
                foreach (var itinfo in ticketInfos.Values)
                {
                    // A match needs both the PIN and an age of 30 minutes or less; the break also
                    // stops the purge, so expired entries after the match stay until a later call.
                    if (itinfo.CodePin == CodePin && itinfo.dateInsert >= DateTime.Now.AddMinutes(-30))
                    {
                        leReturn = itinfo;
                        // Flags the shared stored object itself, which makes the next
                        // PostTicketActif for this ticket remove the entry.
                        itinfo.Activer = true;
                        break;
                    }
                    if (itinfo.dateInsert < DateTime.Now.AddMinutes(-30))
                    {
                        tinfoTodel.Add(itinfo);
                    }
                }
                foreach (var tinfo in tinfoTodel)
                {
                    ticketInfos.Remove(tinfo.Signature);
                }
            }

            // les codes PIN faux sont comptés par adresse pour que le garde du serveur limite les essais
            if (leReturn.Signature != null)
                request.HttpServer.Guard.AddSuccess(request.RemoteEndpoint.Address);
            else
                request.HttpServer.Guard.AddFail(request.RemoteEndpoint.Address);

            return leReturn;
        }
        /// <summary>
        /// PostTicketEmail
        /// </summary>
        [RestApi]
        [RestApiDoc("Poste le ticket par email")]
        [return: RestApiDoc("retourne vrai si le client est venur chercher sons ticket")]
        public bool PostTicketEmail(ContexteReplicateur ctx, [RestApiDoc("Active un ticket pour un téléchargement"), RestApiParam(Location = ParamLocation.Body)]TicketInfo ticketParam, [RestApiDoc("E-mail d'envoie")]string email)
        {
            // The address is normalised before format validation; invalid addresses return false
            // without any database access.
            email = email.ToLower().Trim();
            if (FormatString.IsMail(email))
            {
                MetierDebit ticketVente = MetierDebit.LoadLigVte(ctx, ticketParam.noTicket, true, true);
                // The query result is split on tab characters and its third field is taken as the
                // stored signature.
                string sign = ((string)ctx.SQLReader($"SELECT signature FROM ligvte WHERE no_ligvte = {ticketParam.noTicket}")).Split('\x09')[2];
                // Nothing is sent unless the caller's signature equals the stored one.
                if (ticketParam.Signature == sign)
                {
                    TOptionPrinterDriver port = new TOptionPrinterDriver();
                    port.PrintTicketAll(ctx, ticketVente, false, "Demande fait par client dans l'interface web", email);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// PostTicketActif
        /// </summary>
        [RestApi]
        [RestApiDoc("Active un ticket pour un téléchargement")]
        [return: RestApiDoc("retourne vrai si le client est venur chercher son ticket")]
        public TicketInfo PostTicketActif(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Active un ticket pour un téléchargement"), RestApiParam(Location = ParamLocation.Body)]TicketInfo ticketParam)
        {
            lock (oMutex)
            {
                TicketInfo tinfo = null;
                // A missing key and a mismatched ticket number both fall through to creating a new
                // entry.
                if (ticketInfos.ContainsKey(ticketParam.Signature))
                {
                    tinfo = ticketInfos[ticketParam.Signature];
                }
                if (tinfo != null && tinfo.noTicket == ticketParam.noTicket && tinfo.Signature == ticketParam.Signature)
                {
                    // Once GetTicket has activated the entry, this is the last call that returns
                    // it.
                    if (tinfo.Activer)
                    {
                        ticketInfos.Remove(tinfo.Signature);
                    }
                    return tinfo;
                }
                tinfo = new TicketInfo();
                tinfo.noTicket = ticketParam.noTicket;
                tinfo.Signature = ticketParam.Signature;
                tinfo.Montant = ticketParam.Montant;
                tinfo.dateInsert = DateTime.Now;
                tinfo.CodePin = CodeTicket();
                // Add throws if the signature is already a key, which can only happen here when
                // the stored entry has a different ticket number.
                ticketInfos.Add(ticketParam.Signature, tinfo);

                return tinfo;
            }
        }

        /// <summary>
        /// Reads ticketInfos and codes without locking, so it must be called while oMutex is held,
        /// as PostTicketActif does.
        /// </summary>
        private int CodeTicket()
        {
            using RNGCryptoServiceProvider rngNumber = new RNGCryptoServiceProvider();
            byte[] rn = new byte[4];

            int code;
            // Draws again while the candidate is among the recent PINs or belongs to an entry
            // younger than 30 minutes.
            do
            {
                rngNumber.GetBytes(rn);
                // The remainder lies between -9999 and 9999, so Abs yields 0 to 9999; for example,
                // -123456 % 10000 = -3456 gives 3456, and codes can be shorter than four digits.
                code = Math.Abs((BitConverter.ToInt32(rn, 0) % 10000));
            } while (codes.Contains(code) || ticketInfos.Values.Any(t => t.CodePin == code && t.dateInsert >= DateTime.Now.AddMinutes(-30))); // ni récent ni en attente

            codes.Add(code);
            // Dropping index 0 discards the oldest PIN, keeping the last 200 issued.
            if (codes.Count > 200) codes.RemoveAt(0);

            return code;
        }


        /// <summary>
        /// GetTicketPDF
        /// </summary>
        [RestApi(ContentType = "pdf")]
        [RestApiDoc("Obtient le ticket en format PDF")]
        [return: RestApiDoc("PDF")]
        public void GetTicketPDF(ContexteReplicateur ctx, HttpResponse response, [RestApiDoc("Numero de ticket")]long noticket, [RestApiDoc("Signature")]string signature)
        {
            MetierDebit ticketVente = MetierDebit.LoadLigVte(ctx, noticket, true, true);
            string sign = ((string)ctx.SQLReader($"SELECT signature FROM ligvte WHERE no_ligvte = {noticket}")).Split('\x09')[2];
            // A wrong signature produces NotFound instead of the file.
            if (signature == sign)
            {
                TOptionPrinterDriver port = new TOptionPrinterDriver();
                // false selects the ordinary ticket layout; the gift endpoint passes true to the
                // same call.
                string pdf = port.PrintTicketFilePDF(ctx, ticketVente, false);
                // The download name is built from the sale's GetName plus ".pdf".
                response.SetHeader("content-disposition", $"attachment; filename=\"{ticketVente.GetName() + ".pdf"}\"");
                response.ConfigureResponseFile(pdf, null, HttpStatusCode.OK, 8553600);
            }
            else
                response.ConfigureResponse(HttpStatusCode.NotFound);
        }


        /// <summary>
        /// GetTicketCadeauxPDF
        /// </summary>
        [RestApi(ContentType = "pdf")]
        [RestApiDoc("Obtient le ticket en format PDF")]
        [return: RestApiDoc("PDF")]
        public void GetTicketCadeauxPDF(ContexteReplicateur ctx, HttpResponse response, [RestApiDoc("Numero de ticket")]long noticket, [RestApiDoc("Signature")]string signature)
        {
            MetierDebit ticketVente = MetierDebit.LoadLigVte(ctx, noticket, true, true);
            string sign = ((string)ctx.SQLReader($"SELECT signature FROM ligvte WHERE no_ligvte = {noticket}")).Split('\x09')[2];
            if (signature == sign)
            {
                TOptionPrinterDriver port = new TOptionPrinterDriver();
                // true asks for the gift version of the same ticket; apart from this flag and the
                // last argument of ConfigureResponseFile, the flow matches GetTicketPDF.
                string pdf = port.PrintTicketFilePDF(ctx, ticketVente, true);
                response.SetHeader("content-disposition", $"attachment; filename=\"{ticketVente.GetName() + ".pdf"}\"");
                response.ConfigureResponseFile(pdf, null, HttpStatusCode.OK, 86400);
            }
            else
                response.ConfigureResponse(HttpStatusCode.NotFound);
        }

        #endregion

        #region Classe

        // Objet ticket retourné
        public class TicketInfo
        {
            public long noTicket;
            public string Signature;
            /// <summary>
            /// Set to DateTime.Now on creation and used for the 30-minute validity window and the
            /// purge.
            /// </summary>
            public DateTime? dateInsert;
            public decimal Montant;
            /// <summary>
            /// Set by GetTicket on a PIN match and read by PostTicketActif to decide on removal.
            /// </summary>
            public bool Activer;
            /// <summary>
            /// Issued by CodeTicket, in the range 0 to 9999.
            /// </summary>
            public int CodePin;
        }

        #endregion
    }
}
