/*
 * Exposes REST endpoints for barcode-driven stock movements. A movement header is loaded or
 * created from an Id or a Tag, filled from the request, saved through MetierBarre.Sauvegarde and
 * then returned with the stored values. Barcodes are then added one at a time under a process-wide
 * lock, or added in batches, listed page by page, or given an overwritten total quantity. Closing
 * a movement defaults the missing options before calling MajApi, and the client polls
 * GetBarreClotureTermine until the close is done. Zone work passes each scanned barcode to
 * MetierModele.ScanCommandes.
 */
using System;
using System.ComponentModel;
using TemplateObjet;
using RepDaemon.WebService2;
using piu_GestionStock.Metier.Mouvement.Barre;
using ApiPolaris.Barcode.Models;
using RepGestionBase;
using WebServiceCore.RestApi;
using RepGestionSQL.AutoSql;
using RepCommon;
using Newtonsoft.Json;
using piu_GestionStock.Metier.Mouvement;
using ApiPolaris.ApiRFID.Models;
using WebServiceCore.SQL;
using static piu_GestionStock.Metier.Mouvement.Barre.MetierBarre;

namespace ApiPolaris.ApiRFID
{
    [Description("Gestion des mouvements par code-barres. Les GTINs, Gencods et le Code-barres Polaris sont supportés par cette API")]
    class MouvementsGTIN : ApiRFID, IRestAPI
    {
        [RestApi, RestApiDoc("Recherche une entête de saisie de mouvement")]
        [return: RestApiDoc("Entête de saisie de mouvement")]
        public BarreEnt GetBarreSaisie(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Identifiant de saisie")]string Id = null, [RestApiDoc("Tag d'identification")]string Tag = null)
        {
            return MetierBarre.BarreEnt.Load(ctx, Id, Tag);
        }

        [RestApi, RestApiDoc("Créer une entête de saisie de mouvement")]
        [return: RestApiDoc("BarreEnt")]
        public BarreEnt PostBarreSaisie(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Données au format MetierBarre.BarreEnt"), RestApiParam(Location = ParamLocation.BODY)] BarreEnt data)
        {
            // The header is found in this order: an Id always wins, then a non-empty Tag (which
            // either loads an existing header or starts a new one), and otherwise a fresh
            // MetierBarre is created.
            MetierBarre metier = null;
            if (data.Id.HasValue)
            {
                metier = MetierBarre.LoadFromBarreEnt(ctx, (long)data.Id);
            }
            else
            {
                if (data.Tag != null && data.Tag != "")
                {
                    metier = MetierBarre.LoadFromBarreEnt(ctx, data.Tag);
                    // A header newly started from a tag takes the context's store by default. An
                    // existing header is rejected if it has already been closed.
                    if (metier.IsCreation())
                    {
                        metier.NoMagasin = Convert.ToInt64(ctx.RepNoMagasin);
                        metier.TypeEnt = data.TypeEnt;
                    }
                    else
                    {
                        if(metier.isCloture)
                        {
                            throw new Exception("Le mouvement est clôturé");
                        }
                    }
                    // TypeEnt is assigned in both branches, so a request can change the type of an
                    // existing open header.
                    metier.TypeEnt = data.TypeEnt;
                }
                else
                {
                    metier = new MetierBarre();
                    metier.NoMagasin = Convert.ToInt64(ctx.RepNoMagasin);
                    metier.TypeEnt = data.TypeEnt;
                }
            }

            // A null Libelle is stored as an empty string.
            metier.Libelle = data.Libelle ?? "";
            // NoMagasin takes precedence over CodeMagasin. When neither is given, the store chosen
            // above is kept: either the context's store or the one on the loaded header.
            if (data.NoMagasin.HasValue)
            {
                metier.NoMagasin = data.NoMagasin;
            }
            else if (data.CodeMagasin.HasValue)
            {
                metier.NoMagasin = ctx.UserParams.SystemCache.Magasins.GetByCode((int)data.CodeMagasin, true).NoMagasin;
            }
            

            // UpdateLien is true when either list holds explicit links. For example, an empty
            // LienBons with LienNoBons [12] gives true, and the LienNoBons branch runs.
            bool UpdateLien = (data.LienBons != null && data.LienBons.Count != 0);
            UpdateLien |= (data.LienNoBons != null && data.LienNoBons.Count != 0);
            // Header types other than the four listed here get no link handling.
            switch (metier.TypeEnt)
            {
                case TypeBarres.inventaire:
                    metier.NoInvent = data.NoInvenaire;
                    break;
                case TypeBarres.transfert:
                    if (!UpdateLien)
                    {
                        // When no explicit links are given, a transfer calls AddLien() with no
                        // arguments and must have a destination store. That store is resolved from
                        // its code when the number is missing, and the call throws if neither is
                        // supplied.
                        metier.AddLien();
                        if(data.NoMagasinLien == null && data.CodeMagasinLien != null)
                        {
                            data.NoMagasinLien = ctx.UserParams.SystemCache.Magasins.GetByCode((int)data.CodeMagasinLien, true).NoMagasin;
                        }
                        metier.NoMagasinlien = data.NoMagasinLien;
                        if(metier.NoMagasinlien == null)
                        {
                            throw new Exception("Le magasin de destination est obligatoire pour un transfert");
                        }
                    }
                    else if (data.LienBons != null && data.LienBons.Count != 0)
                    {
                        // If both lists are filled, LienBons wins and LienNoBons is ignored.
                        metier.AddLien(data.LienBons);
                    }
                    else if (data.LienNoBons != null && data.LienNoBons.Count != 0)
                    {
                        metier.AddNoLien(ctx, data.LienNoBons);
                    }
                    break;
                case TypeBarres.controle:
                // Control and renewal headers follow the same link rules as a transfer, but
                // without needing a destination store.
                case TypeBarres.renouvellement:
                    if (!UpdateLien)
                    {
                        metier.AddLien();
                    }
                    else if (data.LienBons != null && data.LienBons.Count != 0)
                    {
                        metier.AddLien(data.LienBons);
                    }
                    else if (data.LienNoBons != null && data.LienNoBons.Count != 0)
                    {
                        metier.AddNoLien(ctx, data.LienNoBons);
                    }
                    break;
            }
            metier.session = session;
            metier.CoefPa = data.coefpa;
            metier.NoTask = data.NoTask;
            metier.Tag = data.Tag;
            // LienAuto is nullable, and null counts as false.
            metier.LienAuto = (data.LienAuto == true);

            metier.PolitiqueDeSaisie = data.PolitiqueDeSaisie;

            metier.Option = data.Option == null ? "" : data.Option.ToJSON();
            metier.Sauvegarde(ctx);

            // The persisted values are copied back onto the request object, so the caller gets the
            // generated Id, the final store and the modification date.
            data.DateModification = metier.DateModification;
            data.NoMagasin = metier.NoMagasin;
            data.Id = metier.NoBarreEnt;
            data.Option = (metier.Option == "" || metier.Option == null) ? null : TemplateObjet.SerializableJSON<MetierBarre.OptionBarreEnt>.LoadFromJSON(metier.Option);
            return data;
        }

        [RestApi, RestApiDoc("Ajoute un code-barre a un mouvement")]
        [return: RestApiDoc("BarreCode")]
        public BarreCode PutBarreCode(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Données au format MetierBarre.BarreCode"), RestApiParam(Location = ParamLocation.BODY)] BarreCode data)
        {
            // Because omutex is static, this lock lets only one single-barcode addition run at a
            // time in the whole process, across every instance and request. The batch endpoint
            // below does not take this lock.
            lock (omutex)
            {
                MetierBarre.AddBarre(ctx, session, data);
                return data;
            }
        }

        private static object omutex = new object();


        [RestApi, RestApiDoc("Ajoute des code-barres a un mouvement")]
        [return: RestApiDoc("PutScanJobResponse")]
        public PutScanJobResponse PutBarreCodes(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Données au format MetierBarre.BarreCode"), RestApiParam(Location = ParamLocation.BODY)] BarreCodes datas)
        {
            MetierBarre.AddBarres(ctx, session, datas);

            return new PutScanJobResponse();
        }

        [RestApi, RestApiDoc("Liste les code-barres d'un mouvement")]
        [return: RestApiDoc("BarreCode[]")]
        public PagedResult<BarreCode> GetCodeBarres(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Id des l'entête")]long IDParent, [RestApiDoc("Chaine de recherche")]string Recherche,
            PagerConfig pager = null)
        {
            // Returns a paged list of the barcodes under the header IDParent, narrowed by the
            // search string.
            return BarreCode.Load(ctx, IDParent, Recherche, pager);
        }


        [RestApi, RestApiDoc("Modifie la quantité totale pour une taille. (un seul code-barres/GTIN lié à cette taille sera conservé.)")]
        [return: RestApiDoc("Réponse")]
        public PutScanJobResponse PutBarreCodeCodeQteAll(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Identifiant de saisie")]string Id, [RestApiDoc("Code-barres")]string Code, [RestApiDoc("Quantité Total pour le code-barres")]long Qte)
        {
            // Replaces the total quantity for the code instead of adding to it. The endpoint's
            // description says only one barcode tied to the size is kept.
            MetierBarre.SetBarreCode(ctx, session, Id, Code, Qte);
            return new PutScanJobResponse();
        }


        [RestApi, RestApiDoc("Clôture un mouvement (Opération dure quelques secondes ou plus)")]
        [return: RestApiDoc("")]
        public void PutBarreCloture(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Numéro d'entête à mettre à jour"), RestApiParam(Location = ParamLocation.BODY)] long idParent,
            [RestApiDoc("Options de clôture en fonction de la commande séparée par une virgule: clotureauto:true/[false], reliquat:[true]/false,autoinvent:[true]/false ")]string options="")
        {
            // Options are normalised in three steps. Null becomes empty, the text is lowercased so
            // the key checks ignore case, and defaults are added for missing keys. For example,
            // "Reliquat:false" becomes
            // "reliquat:false,clotureauto:false,autoinvent:true,typenormal:true".
            if (options == null)
            {
                options = "";
            }
            options = options.ToLower();

            if (options.IndexOf("clotureauto:") < 0)
            {
                options += ",clotureauto:false";
            }
            if (options.IndexOf("autoinvent:") < 0)
            {
                options += ",autoinvent:true";
            }
            if(options.IndexOf("typenormal:") < 0)
            {
                options += ",typenormal:true";
            }

            // Closing can take several seconds, and the description of GetBarreClotureTermine says
            // it reports when the close is no longer in progress.
            MetierBarre.MajApi(ctx, session, idParent,options);

        }


        [RestApi, RestApiDoc("Vérifie si la clôture d'un mouvement est terminée")]
        [return: RestApiDoc("Retourne vraie, si la clôture n'est pas ou plus en cours")]
        public bool GetBarreClotureTermine(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Numéro d'entête à mettre à jour")] long idParent)
        {
            // Completion is looked up by idParent alone; the context and session are not passed
            // on.
            return MetierBarre.GetBarreClotureTermine(idParent);
        }

        [RestApi, RestApiDoc("Travaux sur la zone des produits")]
        [return: RestApiDoc("Réponse")]
        public PutScanJobResponse PostZones(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Données de zone"), RestApiParam(Location = ParamLocation.BODY)] ZoneX ZoneX)
        {
            // If there are no barcodes, nothing happens and an empty response is returned.
            if (ZoneX.Barres != null && ZoneX.Barres.Length != 0)
            {
                ZoneX.TypeZone = ZoneX.TypeZone.ToLower();
                foreach (var it in ZoneX.Barres)
                {
                    switch (ZoneX.TypeZone)
                    {
                        case "zonemodele":
                        case "zonecritmod":
                            // Each barcode triggers its own call, with the arguments [zone type,
                            // GTIN_P, zone number as text].
                            MetierModele.ScanCommandes(ctx, session, new string[] { ZoneX.TypeZone, it.GTIN_P, it.Zone.ToString() });
                            break;
                        // A zonetaille request throws on its first barcode. Zone types not listed
                        // here are silently skipped.
                        case "zonetaille":
                            throw new Exception("Non supporté");
                    }
                }
            }
            
            return new PutScanJobResponse();
        }

    }
}
