/*
 * Exposes REST endpoints that drive barcode-based stock movements: a movement header is created or
 * reloaded by id or tag, barcodes are added or their totals set, and the header is then closed
 * with optional ticket printing. Header state lives in the database and is resolved again from id
 * or tag on every call, with MetierBarre doing the work and these methods shaping requests and
 * replies. A static lock makes single-barcode additions run one at a time within the process. A
 * CSV endpoint routes scan jobs by utility name to model, entry and sale handlers, and a matching
 * closing endpoint finishes price-change jobs and can print labels. Voucher lookup decodes a
 * printed barcode into a movement number and queries three sources for exactly one match.
 */
using piu_GestionStock.Metier.Mouvement;
using piu_GestionStock.Metier.Mouvement.Barre;
using RepDaemon.WebService2;
using RepGestionBase;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Text;
using TemplateObjet;
using WebServiceCore.SQL;
using WebServiceCore.RestApi;
using ApiPolaris.Barcode.Models;
using static piu_GestionStock.Metier.Mouvement.MetierMvt;
using RepGestionSQL;

namespace ApiPolaris.Barcode
{
    [Description("Gestion des mouvements par code-barres. Les GTINs, Gencods et le Code-barres Polaris sont supportés par cette API")]
    [RestApiDoc("L'API Barcode/Scan permet d'effectuer des modifications sur les produits à partir de leur référence codebarres.")]
    public class Scan : IRestAPI
    {

        /// <summary>
        /// Process-wide lock shared by every Scan instance. Only PutBarreCode takes it, so
        /// concurrent single-barcode additions run one after another.
        /// </summary>
        private static object omutex = new object();

        [RestApi]
        [RestApiDoc("Test d'accès")]
        [return: RestApiDoc("Réponse")]
        public List<string> GetConnectTest(ReplicationDaemon daemon, ProgressTraitment tt)
        {
            // Measures pool throughput. Each iteration takes a connection from daemon.SqlPool and
            // hands it straight back with Delock, so the reply gives the wall time of 10000 round
            // trips in milliseconds.
            var max = 10000;
            var dtDebut = DateTime.UtcNow;

            for (int i = 0; i < max; i++)
            {
                DbConnection conn = daemon.SqlPool.GetConnection(tt);
                daemon.SqlPool.Delock(conn);
            }

            var dtFin = DateTime.UtcNow;

            return new List<string> { $"Processed {max} getConnection in {(dtFin - dtDebut).TotalMilliseconds}ms" };
        }

        [RestApi]
        [RestApiDoc("Recherche une entête de saisie de mouvement")]
        [return: RestApiDoc("BarreEnt")]
        public MetierBarre.BarreEnt GetBarreSaisie(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Identifiant de saisie")] string Id, [RestApiDoc("Tag d'identification")] string Tag = null)
        {
            // Both Id and Tag are passed through; BarreEnt.Load decides which one identifies the
            // header.
            return MetierBarre.BarreEnt.Load(ctx, Id, Tag);
        }


        [RestApi]
        [RestApiDoc("Créer une entête de saisie de mouvement")]
        [return: RestApiDoc("BarreEnt")]
        public MetierBarre.BarreEnt PostBarreSaisie(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Données au format MetierBarre.BarreEnt")] [RestApiParam(Location = ParamLocation.POST)] MetierBarre.BarreEnt data)
        {
            // Resolves the header in one of three ways. A given Id loads the stored header.
            // Otherwise a non-empty Tag loads the header for that tag, or starts one. Otherwise a
            // fresh header is created. On the Id path the stored TypeEnt is kept and data.TypeEnt
            // is ignored; the tag path takes data.TypeEnt only while the header is still in
            // creation.
            MetierBarre brcs = null;
            if (data.Id.HasValue)
            {
                brcs = MetierBarre.LoadFromBarreEnt(ctx, data.Id.Value);
                // A header still in creation passes whatever isCloture says, while an existing
                // closed header rejects any update with an exception.
                if (!brcs.IsCreation() && brcs.isCloture)
                    throw new Exception("Le mouvement est clôturé");
            }
            else if (data.Tag != null && data.Tag != "")
            {
                brcs = MetierBarre.LoadFromBarreEnt(ctx, data.Tag);
                if (brcs.IsCreation())
                {
                    // A new header defaults to the replicator's store number; a non-null
                    // data.NoMagasin still overrides it further down.
                    brcs.NoMagasin = Convert.ToInt64(ctx.RepNoMagasin);
                    brcs.TypeEnt = data.TypeEnt;
                }
                else if (brcs.isCloture)
                    throw new Exception("Le mouvement est clôturé");
            }
            else
            {
                brcs = new MetierBarre();
                brcs.NoMagasin = Convert.ToInt64(ctx.RepNoMagasin);
                brcs.TypeEnt = data.TypeEnt;
            }

            brcs.Libelle = data.Libelle;

            // Null fields in data leave the loaded values as they are, so a partial update keeps
            // the stored member and store.
            if (data.NoMembre != null)
                brcs.NoMembre = data.NoMembre;

            if (data.NoMagasin != null)
                brcs.NoMagasin = data.NoMagasin;



            // On change le type d'entête
            brcs.RemoveAll();

            // After RemoveAll, links are set from data according to the header's type. Inventaire
            // takes the inventory number and TransfertAttente takes the linked store.
            // SaisieSansCommande takes the linked store when no voucher links are sent, and the
            // voucher links otherwise. SaisieAvance and SaisieCommande only add voucher links. Any
            // other type gets no link.
            switch (brcs.TypeEnt)
            {
                case MetierBarre.TypeBarres.Inventaire:
                    brcs.NoInvent = data.NoInvenaire;
                    break;
                case MetierBarre.TypeBarres.TransfertAttente:
                    brcs.NoMagasinlien = data.NoMagasinLien;
                    break;
                case MetierBarre.TypeBarres.SaisieSansCommande:
                    if ((data.LienBons == null) || (data.LienBons.Count == 0))
                        brcs.NoMagasinlien = data.NoMagasinLien;
                    else
                        brcs.AddLien(data.LienBons);
                    break;
                case MetierBarre.TypeBarres.SaisieAvance:
                case MetierBarre.TypeBarres.SaisieCommande:
                    if (data.LienBons != null && data.LienBons.Count != 0)
                        brcs.AddLien(data.LienBons);
                    break;
            }

            // A session profile that is null, "0" or empty is stored as no profile. Any other
            // value must parse as a long, or Convert.ToInt64 throws before anything is saved.
            if (session.NoProfil != null && session.NoProfil != "0" && session.NoProfil != "")
                brcs.NoProfil = Convert.ToInt64(session.NoProfil);
            else
                brcs.NoProfil = null;

            brcs.session = session;
            brcs.CoefPa = data.coefpa;
            brcs.NoTask = data.NoTask;
            brcs.Tag = data.Tag;
            brcs.LienAuto = data.LienAuto ?? false;
            brcs.PolitiqueDeSaisie = data.PolitiqueDeSaisie;
            // Option is kept as JSON text, with an empty string standing for no option. The
            // read-back after saving reverses this, so an empty or null stored value comes back to
            // the caller as null.
            brcs.Option = data.Option == null ? "" : data.Option.ToJSON();

            // After saving, NoBarreEnt must hold a value because .Value is read from it. The
            // stored date, store and id are then copied into data, so the caller receives the id
            // to use on later calls.
            brcs.Sauvegarde(ctx);

            data.DateModification = brcs.DateModification;
            data.NoMagasin = brcs.NoMagasin;
            data.Id = brcs.NoBarreEnt.Value;
            data.Option = brcs.Option == "" || brcs.Option == null ? null : SerializableJSON<MetierBarre.OptionBarreEnt>.LoadFromJSON(brcs.Option);

            return data;
        }


        [RestApi]
        [RestApiDoc("Sélection automatiquement les bons de commandes")]
        [return: RestApiDoc("BarreEnt")]
        public MetierBarre.BarreEnt PostBarreAutoCommande(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Données au format MetierBarre.BarreEnt")] [RestApiParam(Location = ParamLocation.POST)] MetierBarre.BarreEnt data)
        {
            // Auto-selection runs only for a header that already exists. When neither Id nor Tag
            // resolves one, or the header is still in creation, data is returned as it was sent.
            MetierBarre brcs = null;
            if (data.Id.HasValue)
            {
                brcs = MetierBarre.LoadFromBarreEnt(ctx, data.Id.Value);
            }
            else if (data.Tag != null && data.Tag != "")
            {
                brcs = MetierBarre.LoadFromBarreEnt(ctx, data.Tag);
            }

            if (brcs != null && !brcs.IsCreation())
            {
                brcs.AutoSelectionDesCommandes(ctx);

                // Reloads the header so the reply shows the selected orders. With no Id, the empty
                // string is passed and the lookup relies on Tag.
                return MetierBarre.BarreEnt.Load(ctx, data.Id.HasValue ? data.Id.ToString() : "", data.Tag);
            }
            else
                return data;
        }


        [RestApi]
        [RestApiDoc("Ajoute des code-barres a un mouvement")]
        [return: RestApiDoc("PutScanJobResponse")]
        public MetierBarre.BarreCode PutBarreCode(ContexteReplicateur ctx,
                                                 WebServiceSession session,
                                                 [RestApiDoc("Données au format MetierBarre.BarreCode")] [RestApiParam(Location = ParamLocation.POST)] MetierBarre.BarreCode data)
        {
            // Runs AddBarre under the shared static lock, so no two single-barcode additions in
            // this process overlap.
            lock (omutex)
            {
                MetierBarre.AddBarre(ctx, session, data); 
                
                return data; // Retourne la donnée réconcilié avec les informations techniques et métiers
            }
        }

        [RestApi]
        [RestApiDoc("Ajoute un code-barre a une saisie par codes-barres")]
        [return: RestApiDoc("Réponse")]
        public PutScanJobResponse PutBarreCodes(ContexteReplicateur ctx,
                                                 WebServiceSession session,
                                                 [RestApiDoc("Données au format MetierBarre.BarreCode")] [RestApiParam(Location = ParamLocation.POST)] MetierBarre.BarreCodes datas)
        {
            // Batch form: all barcodes go to AddBarres in a single call, without the lock that
            // PutBarreCode takes, and the reply body is empty.
            MetierBarre.AddBarres(ctx, session, datas);

            return new PutScanJobResponse();
        }


        [RestApi]
        [RestApiDoc("Liste les code-barres d'un mouvement")]
        [return: RestApiDoc("BarreCode[]")]
        public PagedResult<MetierBarre.BarreCode> GetCodeBarres(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Id des l'entête")] long IDParent, [RestApiDoc("Chaine de recherche")] string Recherche, PagerConfig pager = null)
        {
            // Paging is optional, and a null pager is passed through to the loader unchanged.
            return MetierBarre.BarreCode.Load(ctx, IDParent, Recherche, pager);
        }

        [RestApi]
        [RestApiDoc("Modifie la quantité totale pour une taille. (un seul code-barres/GTIN lié à cette taille sera conservé.)")]
        [return: RestApiDoc("PutScanJobResponse")]
        public PutScanJobResponse PutBarreCodeQteAll(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Identifiant de saisie")] string Id, [RestApiDoc("Numéro général de la taille")] string NoDispotaille, [RestApiDoc("Quantité Total pour la taille")] long Qte)
        {
            // Targets a size through its general size number, whereas PutBarreCodeCodeQteAll
            // targets one barcode; both reply with an empty response.
            MetierBarre.SetBarre(ctx, session, Id, NoDispotaille, Qte);

            return new PutScanJobResponse();
        }

        [RestApi]
        [RestApiDoc("Modifie la quantité totale pour une taille. (un seul code-barres/GTIN lié à cette taille sera conservé.)")]
        [return: RestApiDoc("Réponse")]
        public PutScanJobResponse PutBarreCodeCodeQteAll(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Identifiant de saisie")] string Id, [RestApiDoc("Code-barres")] string Code, [RestApiDoc("Quantité Total pour le code-barres")] long Qte)
        {
            MetierBarre.SetBarreCode(ctx, session, Id, Code, Qte);

            return new PutScanJobResponse();
        }




        [RestApi]
        [RestApiDoc("Clôture un mouvement (Opération dure quelques secondes ou plus)")]
        [return: RestApiDoc("")]
        public void PutBarreCloture(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Numéro d'entête à mettre à jour")]
                                                                                            [RestApiParam(Location = ParamLocation.POST)] long idParent,
                                                                                                                                                          [RestApiDoc("Options de clôture en fonction de la commande séparée par une virgule: clotureauto:true/false, reliquat:true/false")] string options = "")
        {

            // The callback receives a list of store movement numbers and only deals with printing
            // the transfer ticket.
            MetierBarre.MajApi(ctx, session, idParent, options, (List<long> noMvtMagasins) =>
            {
                // Printing defaults to on. If a print option is present, printing stays on only
                // when its value is "true" in any letter case; any other value turns it off.
                var dictionary = MetierBarre.GetOptions(options);
                var print = true;

                if (dictionary.ContainsKey("print"))
                    print = dictionary["print"].ToLower() == "true";

                // A ticket is printed only when the paramsautotranfert user setting is on as well
                // as the print option.
                if (ctx.UserParams.GetBool("paramsautotranfert") && print)
                {
                    try
                    {
                        // Prefers the paramsMvtImprimantep printer setting and falls back to
                        // paramsMvtImprimante when that one is null or not configured.
                        Port.TOptionPort option = ((Port.SerialiseurOption)ctx.UserParams.GetValue("paramsMvtImprimantep")).OptionPort;
                        if (option == null || !option.IsParametrage)
                        {
                            option = ((Port.SerialiseurOption)ctx.UserParams.GetValue("paramsMvtImprimante")).OptionPort;
                        }
                        Port.Params.OptionSaisieBarre param = new Port.Params.OptionSaisieBarre(noMvtMagasins, Port.TypeSaisie.TRANSFERT, ctx.UserParams, ctx.Rights);
                        option.ImpressionTransfert(ctx, param);
                    }
                    catch (Exception ex)
                    {
                        // Print failures are logged here and not rethrown, so no exception leaves
                        // the callback because of printing.
                        ctx.Logs.Error(ex, "Erreur lors de l'impression du ticket de transfert");
                    }
                }
                    
            });

        }

        [RestApi]
        [RestApiDoc("Vérifie si la clôture d'un mouvement est terminée")]
        [return: RestApiDoc("Retourne vraie, si la clôture n'est pas ou plus en cours")]
        public bool GetBarreClotureTermine(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Numéro d'entête à mettre à jour")]
                                                                                            long idParent)
        {
            // Only the header number is used; ctx and session play no part in the check.
            return MetierBarre.GetBarreClotureTermine(idParent);
        }


        [RestApi]
        [RestApiDoc("Retourne un bon en fonctionne de sont code barre")]
        [return: RestApiDoc("Réponse")]
        public BonInfo GetBonParBarre(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Code Barre")] string codeBarre)
        {
            BonInfo bon = new BonInfo();

            // Example: "*00012000003457*" trims to "00012000003457" and loses its leading zeros to
            // give "12000003457". It then drops its last character and is padded to
            // "0001200000345", the form decoded below.
            string strCleanCode = codeBarre.Trim().Trim('*').TrimStart('0');
            // A code that is one character or less after trimming cannot be decoded, so an empty
            // BonInfo with No 0 is returned.
            if (strCleanCode.Length <= 1)
            {
                return bon;
            }

            strCleanCode = strCleanCode.Substring(0, strCleanCode.Length - 1).PadLeft(13, '0');
            // Example: "0001200000345" gives 12 + (345 << 14) = 12 + 5652480 = 5652492. The SQL
            // reverses this with code_ent & 16383 and code_ent >> 14, so the low part must stay
            // below 16384. A code that is not such a number (an order tag) gives 0, which no movement has.
            var noMvtMagasin = long.TryParse(strCleanCode.Substring(0, 5), out long bas) && long.TryParse(strCleanCode.Substring(5, strCleanCode.Length - 5), out long haut) ? bas + (haut << 14) : 0;

            // cpt counts rows from three unioned selects. The first takes type-32 store movements
            // with the decoded number. The second takes type-128 movements sharing both no_mvtent
            // and code_ent with that movement. The third takes entcde rows whose tag equals the
            // trimmed code, reported with the COMMANDE type. All three skip rows in quarantine.
            var cpt = 0;
            // The tag comparison uses the trimmed code with its quotes doubled, while the movement
            // number is inserted as a long. All three selects return the same six columns in the
            // same order because the reader takes them by position.
            ctx.SQLReader(string.Format("SELECT e.no_mvtmagasin, 32,  FORMAT('%s-%s %s', e.code_ent & 16383, to_char(e.code_ent >> 14, 'FM000000MI'), UPPER(co.libelle)) as libelle, e.annulation, (e.t_qt_cde - e.t_qt_mvtcde - e.t_qt_a) as qte, e.maj \r\n" +
                                          "                                          FROM mvtmagasin as e \r\n" +
                                          "                                          LEFT JOIN collection as co USING(no_collection) WHERE e.no_mvtmagasin = {0} and e.typeent = 32  and e.quarantaine = 0\r\n" +
                                          "                                          UNION \r\n" +
                                          "                                          SELECT e.no_mvtmagasin, 128,  FORMAT('%s-%s %s', e.code_ent & 16383, to_char(e.code_ent >> 14, 'FM000000MI'), UPPER(co.libelle)) as libelle, e.annulation, (e.t_qt_cde - e.t_qt_mvtcde - e.t_qt_a) as qte, e.maj \r\n" +
                                          "                                          FROM mvtmagasin as e \r\n" +
                                          "                                          LEFT JOIN collection as co USING(no_collection) LEFT JOIN mvtmagasin as mm USING(no_mvtent)  WHERE e.code_ent = mm.code_ent and mm.no_mvtmagasin = {0} and e.typeent = 128  and e.quarantaine = 0 \r\n" +
                                          "                                          UNION \r\n" +
                                          "                                          SELECT no_entcde, {2},  FORMAT('%s-%s %s', e.code_ent & 16383, to_char(e.code_ent >> 14, 'FM000000MI'), UPPER(co.libelle)) as libelle, e.annulation ,(e.qt_cde - e.qt_liv - e.qt_ann) as qte, e.maj \r\n" +
                                          "                                          FROM entcde as e \r\n" +
                                          "                                          LEFT JOIN collection as co USING(no_collection) WHERE (e.tag = '{1}') and e.quarantaine = 0", noMvtMagasin, codeBarre.Trim().Trim('*').Replace("'", "''"), (int)TypeRealMvt.COMMANDE), (data) =>
                                          {
                                              int i = 0;
                                              cpt++;

                                              // Columns are read in position order: number, type,
                                              // label, cancellation flag, remaining quantity and
                                              // maj. Each row overwrites bon, so with several rows
                                              // only the last would remain.
                                              bon.No = data.DataReader.GetInt64(i++);
                                              bon.TypeRealMvt = (TypeRealMvt)data.DataReader.GetInt32(i++);
                                              bon.Libelle = data.DataReader.GetString(i++);
                                              bon.annulation = data.DataReader.GetBoolean(i++);
                                              bon.qte = data.DataReader.GetInt32(i++);
                                              bon.maj = data.DataReader.GetInt32(i++);

                                          });

            // Zero matches and several matches both return an empty BonInfo, so a code matching
            // more than one row resolves to nothing.
            if (cpt != 1)
                return new BonInfo();

            return bon;
        }

        [RestApi]
        [RestApiDoc("Imprime")]
        [return: RestApiDoc("La liste de code barre")]
        public bool PostBarrePrint(ContexteReplicateur ctx, WebServiceSession session,
                                              [RestApiDoc("Id de la liste des codes-barres")] long NoBarreEnt)
        {
            // Uses the same printer choice as the closing callback. Any exception from the
            // settings lookup or the print is logged and returns false; success returns true.
            try
            {
                Port.TOptionPort option = ((Port.SerialiseurOption)ctx.UserParams.GetValue("paramsMvtImprimantep")).OptionPort;
                if (option == null || !option.IsParametrage)
                {
                    option = ((Port.SerialiseurOption)ctx.UserParams.GetValue("paramsMvtImprimante")).OptionPort;
                }
                // The header number is wrapped in a one-element list with the BARREWEB entry type.
                Port.Params.OptionSaisieBarre param = new Port.Params.OptionSaisieBarre(new List<long> { NoBarreEnt }, Port.TypeSaisie.BARREWEB, ctx.UserParams, ctx.Rights);
                option.PrintSaisieBarreWeb(ctx, param);
            }
            catch (Exception ex)
            {
                ctx.Logs.Error(ex, "Erreur lors de l'impression du ticket de transfert");
                return false;
            }
            return true;
        }

        [RestApi]
        [RestApiDoc("Obtient la configuration des API Scan")]
        [return: RestApiDoc("Description des utilitaires valides et autorisés")]
        public PolarisScanCfg GetCfg(ContexteReplicateur ctx, WebServiceSession session)
        {
            // Advertises a single utility, zone, as enabled.
            return new PolarisScanCfg
            {
                Utilities =
                {
                    { "zone", true },
                }
            };
        }

        [RestApi]
        [RestApiDoc("Met des travaux de modification en queue. Le travail doit être fourni au format CSV, chaque ligne présentant un code barres : \"utilitaire\";\"code-barres\";\"information\";[...]")]
        [return: RestApiDoc("Réponse")]
        public PutScanJobResponse PutBarcodes(ContexteReplicateur ctx, WebServiceSession session,
                                         [RestApiDoc("Données au format CSV : \"utilitaire\";\"code-barres\";\"information\";[...]")] [RestApiParam(Location = ParamLocation.POST)] string data)
        {
            // The whole body is split on ';', so cde holds every field, and only the first field
            // picks the handler. That field is stripped of outer spaces and double quotes and
            // lowercased. Example: "\"ZoneTaille\";\"123\"" gives "zonetaille" and goes to
            // MetierModele with the full array. An unknown utility does nothing and still gets an
            // empty response.
            var cde = data.Split(';');
            if (cde.Length > 0)
            switch (cde[0].Trim().Trim('"').Trim().ToLower())
            {
                case "zonetaille":
                case "zonemodele":
                case "zonecritmod":
                    MetierModele.ScanCommandes(ctx, session, cde);
                    break;
                case "chgpv":
                    MetierEntrer.ScanCommandes(ctx, session, cde);
                    break;
                case "chgpvs":
                    MetierSolde.ScanCommandes(ctx, session, cde);
                    break;
            }

            return new PutScanJobResponse();
        }

        [RestApi]
        [RestApiDoc("Clôture la demande Scan")]
        [return: RestApiDoc("Réponse")]
        public bool PutCloture(ContexteReplicateur ctx, WebServiceSession session,
             [RestApiDoc("Commande à clôturer")] [RestApiParam(Location = ParamLocation.POST)] string commande,
             [RestApiDoc("Options de clôture en fonction de la commande séparée par une virgule:  (PrintEtq : pour l'impression des étiquette)")] string options = "")
        {
            // Only the exact, case-sensitive command "chgpv" is handled; any other command returns
            // false and nothing is closed.
            if (commande == "chgpv")
            {
                // ScanCloture returns numbers that are turned into strings here, because the label
                // generator takes entry movement numbers as a string array.
                var noEnts = MetierEntrer.ScanCloture(ctx, session, commande, options).Select(x => x.ToString()).ToList();
                var optprint = options.Split(',');
                // Every option equal to printetq, ignoring case and outer spaces, starts one print
                // run, so repeating the option prints again. When ScanCloture returns no numbers,
                // nothing is printed.
                foreach (var item in optprint)
                {
                    if ((item.Trim().ToLower() == "printetq") && (noEnts.Count > 0))
                    {
                        var et = new EditionsSpec.Etiquettes.ParamsEtiqEdit(ctx.UserParams);
                        // Builds label sheets for the entry movements with the user's label
                        // settings, then builds and prints each sheet in turn.
                        foreach (var r in ImpressionDirect.PlanchesEtiquettes.PlancheGenerator.CreatePlanchesForMvt(ctx, TypeRealMvt.ENTREE_DE_MARCHANDISE, noEnts.ToArray(), null, null, et, false))
                        {
                            r.PlancheEtiquette.BuildAndPrint(ctx);
                        }
                    }
                }

                return true;
            }

            return false;
        }

        
    }
}
