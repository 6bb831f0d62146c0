/*
 * Exposes the REST endpoints a web till uses to build a sale ticket step by step, then save or
 * abandon it. A ticket in progress is a MetierDebit held in a dictionary shared by every session
 * and keyed by its magic number. The session also stores that number under "debitencours" as a
 * fallback. PostTicket creates or finds the ticket, and the detail, payment and client endpoints
 * look it up by MagicTicket and change it in place. The ticket leaves the dictionary when
 * PostTicket saves it, when a mode or closed-day check discards it, or when PostTicketAnnulation
 * abandons it.
 */
using EmbeddedHttpServer;
using EmbeddedHttpServer.Utils;
using logger;
using Port;
using piu_Clients;
using piu_GestionStock.QueVeuxTu;
using piu_Referencier;
using piu_Ventes;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using WebServiceCore.RestApi;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Text;

namespace ApiPolaris.VenteApi
{
    [RestApiDoc("L'API Vente de passer des tickets")]
    public class Vente : IRestAPI
    {
        /// <summary>
        /// The dictionary lives on the static ReplicationDaemon.dicVente field and is created on
        /// first access. Unsaved tickets therefore exist only in memory and are seen by all
        /// requests and sessions.
        /// </summary>
        static private Dictionary<UInt32, MetierDebit> dicTicket
        {
            get
            {
                if (ReplicationDaemon.dicVente == null)
                    ReplicationDaemon.dicVente = new Dictionary<UInt32, MetierDebit>();

                return ReplicationDaemon.dicVente as Dictionary<UInt32, MetierDebit>;
            }
        }

        #region Ticket

        [RestApi]
        [RestApiDoc("Poste un ticket")]
        [return: RestApiDoc("Le ticket")]
        public RestApiResult<MetierDebit.TicketApi> PostTicket(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Ticket"), RestApiParam(Location = ParamLocation.Body)] MetierDebit.TicketApi Ticket,
            [RestApiDoc("Sauvegarde le ticket")] bool sauvegarde = false)
        {
            // In isolated mode every sale is refused with error code 10001 before any ticket is
            // looked up or created.
            if (ctx.IsolatedMode)
                return new RestApiResult(System.Net.HttpStatusCode.InternalServerError, "Le serveur est en mode isolé, vous ne pouvez pas saisir de vente") { Result = { Error = 10001 } };

            // The cashier/seller comes from the user parameters. An empty value stops the request
            // with error 1000, and any other value is converted to Int64 when a new ticket is
            // created.
            var caissier = ctx.UserParams.GetString("paramscaissiervendeur");
            if (caissier == "")
                return new RestApiResult(System.Net.HttpStatusCode.InternalServerError, "Le caissier/vendeur n'est pas saisi") { Result = { Error = 1000 } };

            // This is the magic number of the ticket this session last created. It is used only
            // when the request carries neither NoLigVte nor MagicTicket.
            var MagicNumber = session.GetData<uint?>("debitencours", null);

            MetierDebit debit = null;
            // The ticket is found in priority order: an already saved sale line by NoLigVte, then
            // MagicTicket in the shared dictionary, then the session's number. A MagicTicket that
            // is not in the dictionary does not fall back to the session; it leads to a new
            // ticket.
            if (Ticket.NoLigVte != null)
            {
                debit = MetierDebit.LoadLigVte(ctx, Ticket.NoLigVte.Value, true);
                // IsCreation after loading means no stored line matched NoLigVte, so the call
                // answers 404 rather than creating a ticket.
                if (debit.IsCreation())
                {
                    return new RestApiResult(System.Net.HttpStatusCode.NotFound, "Ticket non trouvé");
                }
            }
            else if (Ticket.MagicTicket != null)
            {
                if (dicTicket.ContainsKey(Ticket.MagicTicket.Value))
                {
                    debit = dicTicket[Ticket.MagicTicket.Value];
                }
            }
            else if (MagicNumber != null && dicTicket.ContainsKey(MagicNumber.Value))
            {
                debit = dicTicket[MagicNumber.Value];
            }

            if (debit == null)
            {
                // A new ticket is attached to the current sales day. It is registered both in the
                // dictionary and in the session, so later calls can find it with or without
                // MagicTicket.
                var vente = MetierJourneeVente.LoadEntVteAPI(ctx);
                if (vente == null)
                    return new RestApiResult(System.Net.HttpStatusCode.InternalServerError, "La journée de vente n'existe pas") { Result = { Error = 10000 } };

                debit = vente.CreateDebit(ctx, Convert.ToInt64(caissier));
                dicTicket.Add(debit.MagicNumber.Magic, debit);
                session.SetData("debitencours", debit.MagicNumber.Magic);
            }

            // The ticket's day and the server must agree on training (école) mode. On a mismatch
            // the ticket is dropped from the dictionary, so the next PostTicket finds nothing
            // under the session number and starts a new ticket.
            if (debit.MetierJourneeVente.ModeEcole != ctx.ModeEcoleCaisse)
            {
                RestApiResult erreurMode = null;
                if (ctx.ModeEcoleCaisse)
                {
                    erreurMode = new RestApiResult(System.Net.HttpStatusCode.InternalServerError, "Le serveur est en mode école et votre saisie est en mode normal.\nLe serveur à ré-initialise votre saisie") { Result = { Error = 10002 } };
                }
                else
                {
                    erreurMode = new RestApiResult(System.Net.HttpStatusCode.InternalServerError, "Le serveur est en mode normal et votre saisie est en mode école.\nLe serveur à ré-initialise votre saisie") { Result = { Error = 10003 } };
                }
                dicTicket.Remove(debit.MagicNumber.Magic);
                return (erreurMode);
            }

            // Without sauvegarde the ticket stays in memory and its current state is returned.
            // With it, the ticket is checked, saved and released.
            if (sauvegarde)
            {
                debit.SetNomLogiciel("CaisseWeb");

                // CheckData fills the list with error codes, and each code becomes one line of the
                // 500 message. In that case the ticket stays in the dictionary so the client can
                // correct it and post again.
                List<int> errors = new List<int>();
                (debit as CMetier).CheckData(ctx, ref errors);
                if (errors.Count > 0)
                {
                    StringBuilder listerror = new StringBuilder();
                    foreach (int err in errors)
                    {
                        listerror.AppendLine((debit as CMetier).DescriptionError(err));
                    }
                    return new RestApiResult(System.Net.HttpStatusCode.InternalServerError, listerror.ToString());
                }

                // A negative result means the day is closed or protected. The ticket is discarded
                // rather than kept, since it could never be saved.
                if (debit.MetierJourneeVente.IsAutoriseSaisie(ctx) < 0)
                {
                    dicTicket.Remove(debit.MagicNumber.Magic);
                    return new RestApiResult(System.Net.HttpStatusCode.InternalServerError, "La journée est clôturée ou protégée.\nLe serveur à ré-initialise votre saisie") { Result = { Error = 1001 } };
                }

                (debit as CMetier).Sauvegarde(ctx, true);
                // After saving, the ticket is removed from memory and the session number cleared,
                // so the next PostTicket without identifiers opens a fresh ticket.
                dicTicket.Remove(debit.MagicNumber.Magic);
                session.SetData("debitencours", null);
            }

            return debit.GetTicketApi(ctx);
        }


        [RestApi]
        [RestApiDoc("Poste un ticket")]
        [return: RestApiDoc("Le ticket")]
        public RestApiResult<bool> PostTicketAnnulation(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Ticket"), RestApiParam(Location = ParamLocation.Body)] MetierDebit.TicketApi Ticket)
        {
            // Unlike PostTicket, a null Ticket body is accepted here, and the session's ticket is
            // then abandoned.
            var MagicNumber = session.GetData<uint?>("debitencours", null);

            MetierDebit debit = null;
            // Whichever ticket is found is removed from the dictionary before anything else is
            // checked, so even an empty or unsaved ticket is gone after this call.
            if (Ticket != null && Ticket.MagicTicket != null)
            {
                if (dicTicket.ContainsKey(Ticket.MagicTicket.Value))
                {
                    debit = dicTicket[Ticket.MagicTicket.Value];
                    dicTicket.Remove(Ticket.MagicTicket.Value);
                }
            }
            else if (MagicNumber != null && dicTicket.ContainsKey(MagicNumber.Value))
            {
                debit = dicTicket[MagicNumber.Value];
                dicTicket.Remove(MagicNumber.Value);
            }

            // Only a ticket still being created and holding at least one detail or one payment
            // counts as an abandoned sale. Such a ticket is written to both NF525 audit logs and
            // the call returns true. An empty or unknown ticket returns false.
            if ((debit != null) && debit.IsCreation())
            {
                if (debit.GetDetVtes().Count > 0 || debit.GetModRegs(true).Count > 0)
                {
                    ctx.Logs.NF525.AuditFonctionEditeur(FonctionEditeurAuditNF525.ABANDON_VENTE, debit.InfoVente().ToString());
                    ctx.Logs.NF525.Audit320_Abandonvente(debit.InfoVente().ToString());
                    return true;
                }
            }
            return false;
        }


        [RestApi]
        [RestApiDoc("Lie un ticket")]
        [return: RestApiDoc("Le ticket")]
        public MetierDebit.TicketApi GetTicket(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Numéro de ticket")] Int64 NoTicket)
        {
            // Reads a saved ticket from storage by number and does not touch the in-memory
            // dictionary. A result still in creation state means nothing was found, and null is
            // returned.
            var Ticket = MetierDebit.LoadLigVte(ctx, NoTicket, true);
            if (Ticket != null && !Ticket.IsCreation())
            {
                return Ticket.GetTicketApi(ctx);
            }
            return null;
        }

        [RestApi]
        [RestApiDoc("Imprime")]
        [return: RestApiDoc("Le ticket")]
        public bool PutTicketPrint(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Numéro de ticket")] Int64 NoTicket,
            [RestApiDoc("Type d'impression")] int TypePrint,
            [RestApiDoc("E-mail d'envoie")] string Email)
        {
            // Only a saved ticket can be printed. An unknown number returns false without
            // attempting any output.
            var Ticket = MetierDebit.LoadLigVte(ctx, NoTicket, true);
            if (Ticket != null && !Ticket.IsCreation())
            {
                try
                {
                    // The ticket print settings are read from the user parameter
                    // "paramsParamsTicket". Because this is inside the try, a failed cast is
                    // logged and returns false like any print error.
                    var printTicket = ((SerialiseurOption)ctx.UserParams.GetValue("paramsParamsTicket")).OptionPort;
                    // TypePrint 4 with no configured print port only logs the printer-unavailable
                    // audit and still returns true. For example, TypePrint 2 with no configured
                    // port skips this branch, marks the ticket for e-mail and prints to Email.
                    if (!printTicket.IsParametrage && TypePrint == 4)
                    {
                        ctx.Logs.NF525.Audit150_ImprimanteIndisponible(string.Format("Impression ticket {0} aucun paramétre", (Signature.FormatNF525DocumentNoInterne(Ticket.GetLigVteNoLigVte().Value))));
                    }
                    else if (TypePrint == 4 || TypePrint == 2)
                    {
                        // Type 2 marks the ticket as e-mailed and type 4 as requested by the
                        // customer, before the common print call receives Email and whether the
                        // type is 4. Any other TypePrint prints nothing and returns true.
                        if (TypePrint == 2)
                        {
                            Ticket.ImpressionEmail(ctx, true);
                        }
                        if (TypePrint == 4)
                        {
                            Ticket.ImpressionDemandeClient(ctx, true);
                        }
                        printTicket.PrintTicketAll(ctx, Ticket, false, "Demande automatique", Email, TypePrint == 4);
                    }
                }
                catch (Exception ex)
                {
                    ctx.Logs.Error(ex, "Erreur lors de l'impression du ticket de transfert");
                    return false;
                }

                return true;
            }
            return false;
        }

        #endregion

        #region Détail

        [RestApi]
        [RestApiDoc("Ajoute au modifier un détail")]
        [return: RestApiDoc("Le détail")]
        public MetierDebit.TicketApiDetail PostDetail(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Le détail"), RestApiParam(Location = ParamLocation.Body)] MetierDebit.TicketApiDetail Detail)
        {
            // Detail changes need the ticket's magic number and a ticket still in the dictionary.
            // Otherwise null is returned and nothing changes.
            if (Detail.MagicTicket != null && dicTicket.ContainsKey(Detail.MagicTicket.Value))
            {
                var ticket = dicTicket[Detail.MagicTicket.Value];
                MetierDebit.DetVte detail = null;

                // Without MagicDetail a new line is added from the barcode, and without a barcode
                // nothing is added and null is returned. With MagicDetail the existing line is
                // looked up instead.
                if (Detail.MagicDetail == null)
                {
                    if (Detail.CodeBarre != null)
                    {
                        detail = ticket.AddDetail(ctx, Detail.CodeBarre, TAction.Ajout);
                    }
                }
                else
                {
                    detail = ticket.GetDetVte(MagicNumber.CreateMagic(Detail.MagicDetail.Value));
                }

                if (detail != null)
                {
                    // Each field is applied only when it is sent, so a client can change just the
                    // quantity or just the price of an existing line.
                    if (Detail.Qte != null) detail.QT_Vte = Detail.Qte.Value;
                    if (Detail.PVT != null) detail.PVT = Detail.PVT.Value;
                    if (Detail.StatutVte != null) detail.Statut = Detail.StatutVte.Value;
                    if (Detail.Defectueux != null) detail.Defectueux = Detail.Defectueux.Value;

                    return ticket.GetTicketApiDetail(detail);
                }
            }
            return null;
        }


        [RestApi]
        [RestApiDoc("Annule le détail")]
        [return: RestApiDoc("Le détail")]
        public bool PostDetailAnnulation(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Le détail"), RestApiParam(Location = ParamLocation.Body)] MetierDebit.TicketApiDetail Detail)
        {
            if (Detail.MagicTicket != null && dicTicket.ContainsKey(Detail.MagicTicket.Value))
            {
                var ticket = dicTicket[Detail.MagicTicket.Value];

                // Returns true only when both the ticket and the detail line are found and the
                // line is removed.
                if (Detail.MagicDetail != null && ticket.GetDetVte(MagicNumber.CreateMagic(Detail.MagicDetail.Value)) is MetierDebit.DetVte detail)
                {
                    detail.Remove();
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Réglement

        [RestApi]
        [RestApiDoc("Ajoute au modifie un réglement")]
        [return: RestApiDoc("Le règlement")]
        public MetierDebit.TicketApiReglement PostReglement(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Le règlement"), RestApiParam(Location = ParamLocation.Body)] MetierDebit.TicketApiReglement Reglement)
        {
            if (Reglement.MagicTicket != null && dicTicket.ContainsKey(Reglement.MagicTicket.Value))
            {
                var ticket = dicTicket[Reglement.MagicTicket.Value];
                MetierDebit.ModReg reg = null;

                // A new payment is created from the first usable field in order: a voucher
                // barcode, a payment type name, then a payment number. Empty strings count as
                // missing, and with none of them null is returned.
                if (Reglement.MagicReg == null)
                {
                    if (Reglement.CodeBarre != null && Reglement.CodeBarre != "")
                    {
                        reg = ticket.AddBonModReg(ctx, Reglement.CodeBarre);
                    }
                    else if (Reglement.Type != null && Reglement.Type != "")
                    {
                        reg = ticket.AddModReg(Reglement.Type);
                    }
                    else if (Reglement.NoReglement != null)
                    {
                        reg = ticket.AddModReg(Reglement.NoReglement.Value);
                    }
                }
                else
                {
                    reg = ticket.GetModReg(MagicNumber.CreateMagic(Reglement.MagicReg.Value));
                }

                if (reg != null)
                {
                    // A currency amount takes precedence: when RgDevise is sent, Rg is ignored.
                    // With neither, the payment keeps its current amount.
                    if (Reglement.RgDevise != null)
                    {
                        reg.SetDevise(Reglement.RgDevise);
                    }
                    else if (Reglement.Rg != null)
                    {
                        reg.Rg = Reglement.Rg.Value;
                    }

                    return ticket.GetTicketApiReglement(reg);
                }
            }
            return null;
        }


        [RestApi]
        [RestApiDoc("Ajoute au modifie un réglement")]
        [return: RestApiDoc("Le règlement")]
        public bool PostReglementAnnulation(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Le règlement"), RestApiParam(Location = ParamLocation.Body)] MetierDebit.TicketApiReglement Reglement)
        {
            if (Reglement.MagicTicket != null && dicTicket.ContainsKey(Reglement.MagicTicket.Value))
            {
                var ticket = dicTicket[Reglement.MagicTicket.Value];

                // Mirrors PostDetailAnnulation. It returns true only when the payment is found in
                // the ticket and removed.
                if (Reglement.MagicReg != null && ticket.GetModReg(MagicNumber.CreateMagic(Reglement.MagicReg.Value)) is MetierDebit.ModReg reg)
                {
                    reg.Remove();
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Client

        [RestApi]
        [RestApiDoc("Ajoute au modifie un réglement")]
        [return: RestApiDoc("Le règlement")]
        public MetierDebit.ClientApi PostClient(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Le client"), RestApiParam(Location = ParamLocation.Body)] MetierDebit.ClientApi Client)
        {
            if (Client.MagicTicket != null && dicTicket.ContainsKey(Client.MagicTicket.Value))
            {
                var ticket = dicTicket[Client.MagicTicket.Value];
                if (Client != null && (Client.NoCarte != null || Client.NoMembre != null))
                {
                    // A card number takes precedence over a member number. The card is replaced
                    // only when the ticket has no card or a different one, so resending the same
                    // card changes nothing.
                    if (Client.NoCarte != null)
                    {
                        if (ticket.IsCarte())
                        {
                            if (ticket.MetierCarteClient.GetCarteClientNoCarte() != Client.NoCarte.Value)
                            {
                                ticket.AddCarte(ctx, Client.NoCarte.Value);
                            }
                        }
                        else
                        {
                            ticket.AddCarte(ctx, Client.NoCarte.Value);
                        }
                    }
                    else if (Client.NoMembre != null)
                    {
                        bool cartetrouver = false;
                        // The flag is set when the ticket is not already on this member. Only then
                        // are the member's cards loaded, and the first is attached.
                        if (ticket.IsMembre() && (ticket.MetierCarteClient.GetCarteClientNoMembre() == Client.NoMembre.Value))
                        {
                            cartetrouver = false;
                        }
                        else
                        {
                            cartetrouver = true;
                        }

                        if (cartetrouver)
                        {
                            var loadcarte = MetierCarteClient.LoadFromCarteClient(ctx, null, Client.NoMembre);
                            // A member without any card ends the request with an HTTP 404
                            // exception instead of a null result.
                            if (loadcarte.Count == 0)
                                throw new EmbeddedHttpServer.Exceptions.HttpErrorException(System.Net.HttpStatusCode.NotFound, "Aucune carte client pour ce membre");

                            ticket.AddCarte(ctx, loadcarte[0]);
                        }
                    }
                }
                else
                {
                    // Sending neither a card nor a member number detaches any card already on the
                    // ticket.
                    if (ticket.IsCarte())
                    {
                        ticket.AddCarte(ctx, null);
                    }
                }
            }
            return null;
        }

        [RestApi]
        [RestApiDoc("Retourne la journée de vente en cours")]
        [return: RestApiDoc("La journée")]
        public MetierJourneeVente.JourneeApi GetJournee(ContexteReplicateur ctx, WebServiceSession session)
        {
            // Returns the current sales day as seen by the API, or null when none exists, which is
            // the same case in which PostTicket answers error 10000.
            var vente = MetierJourneeVente.LoadEntVteAPI(ctx);
            if (vente != null)
            {
                return vente.GetJournee(ctx);
            }
            return null;
        }
        #endregion
    }
}
