/*
 * Imports showroom template models into the stock system in one of two ways, selected by the
 * caller of these partial Query methods. importationCde turns per-store quantities into purchase
 * orders, grouped by supplier, collection and purchase coefficient. importationTra turns pre-split
 * quantities into store-to-store transfers. Both read the chosen tmpmodele rows over a separate
 * connection and build business objects in dictionaries shared with a handler registered on the
 * transaction's closing event. That handler finalises the objects, logs one message per created
 * document and replaces the result text with a JSON array of those messages. Any exception rolls
 * the context back and appends the error text.
 */
using EmbeddedHttpServer.Tools;
using Newtonsoft.Json.Linq;
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.BaseSetup;
using piu_GestionStock.Metier.Client;
using piu_GestionStock.Metier.Mouvement;
using piu_GestionStock.Metier.Preparation;
using piu_GestionStock.Parties;
using piu_GestionStock.Parties.CliquerPoser;
using TemplateObjetClients.Base.Export.Fichiers;
using static piu_Referencier.Importateur.IModeleNew;
using piu_Referencier.Referencier;
using piu_Referencier.WMS;
using RepClient;
using RepClient.General;
using RepClient.Interfaces;
using RepCommon;
using RepCommon.Constantes;
using RepCommon.DynamicEntities;
using RepCommon.DynamicEntities.EntityConstructors;
using RepCommon.DynamicEntities.EntityPropertyConstructors;
using RepGestionBase;
using RepGestionBase.Base;
using RepGestionBase.Misc;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using RepMetier.Communs;
using RepMetier.Media;
using RepMetier.Personalisation;
using RespMetier.Email2.ReceptionMail;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using TemplateObjet.SystemCaches;
using TemplateObjet.TemplateObjets;
using TemplateObjetClients.Base;
using TemplateObjetClients.Base.Constantes;
using TemplateObjetClients.Services;
using TemplateObjetClients.Services.Mail;
using TemplateObjetClients.Services.Mail.ServiceMailing;
using TemplateObjetClients.Services.Mail.Synchronisation.Client;
using TemplateObjetClients.Services.Mail.Synchronisation.Commun;
using TemplateObjetClients.Services.Mail.Synchronisation.Serveur;
using TemplateObjetClients.Systeme;
using VReport;
using WebServiceCore.Api.Mobile.Intent;
using WebServiceCore.Api.Mobile.NotificationPush;
using WebServiceCore.Api.Mobile.Rfid.IZone;
using WebServiceCore.RestApi;
using Document = VReport.Document;
using TemplateObjet.SerializableJSON;
using System.Xml.Serialization;
using piu_GestionStock.Parties.BarcodeReader;
using RepGestionBase.GestionStructure;
using ApiPolaris.CommonApi.Models;
using RespMetier.Services.Mail;
using piu_Referencier.Piloteur;
using RepCommon.Cache;
using static TemplateObjet.TemplateObjets.TemplateMail;
using piu_Referencier.StatOne;
using RespMetier.Services.Mail.GenerateurServiceMail;
using logger;
using static RepClient.Tools.MetierTrace;
using TemplateObjet.TemplateObjets.Parties;
using TemplateObjet.Services.Mail;
using RepGestionBase.Schema.Actions;
using piu_GestionStock.Parties.MediaRetouche;
using piu_GestionStock.Parties.Cadencier;
using Zen.Barcode;
using ApiPolaris.CommonApi.Models;
using TemplateObjetClients.Services.StockTournant;
using RespMetier.Translations;
using TemplateObjet.Workflows;
using TemplateObjet.Workflows.ActionsParams;
using TemplateObjet.TemplateObjets.Pilote;
using RepCommon.GestionNiveau;
using TemplateObjet.Workflows.ActionsParams.Parameter;
using TemplateObjet.TemplateObjets.Externes;
using piu_GestionStock.Comparaison;
using WebServiceCore.Util;

namespace ApiPolaris.CommonApi
{
  /// <summary>
  /// Point d'entrée pour l'API Query
  /// Permet de lire ou rechercher des informations
  /// </summary>
  public partial class Query : IRestAPI
  {
    /// <summary>
    /// Importation des commandes depuis les modèles
    /// </summary>
    /// <param name="ctx"></param>
    /// <param name="structureCde"></param>
    /// <returns></returns>
    string importationCde(ContexteReplicateur ctx, StructureCde structureCde)
    {
      var sb = new StringBuilder();
      var dicMetier = new Dictionary<string, piu_GestionStock.Metier.Mouvement.MetierEntrer>();
      // Registered before any work so that, once the transaction closes, every accumulated order
      // is closed, its header numbers are gathered, and every order sharing an entmulti group with
      // them is reported.
      ctx.Transaction().EvCloture += (object sender, ContexteMetier.ContextEventCommitArgs e) =>
      {
        foreach (var metier in dicMetier.Values)
        {
          metier.Cloture(ctx, false, false);
        }
        List<long> nos = new List<long>();
        foreach (var metier in dicMetier.Values)
        {
          nos.AddRange(metier.GetNoEntetes());
        }
        // Each message pairs the formatted order code with its collection label and is also
        // written to the info log.
        List<string> commandes = new List<string>();
        ctx.SQLReader($"SELECT DISTINCT e.code_ent, co.libelle FROM entcde AS e LEFT JOIN collection AS co USING(no_collection) WHERE e.entmulti IN(SELECT entmulti FROM entcde WHERE no_entcde IN({StringSQL.GenerationIN(nos)}))", (data) =>
        {
          var cde = LoadResources.LoadPack.StringFormat("Création du bon de commande N° {0} de la collection {1}", ProcedureFormatage.PCode(ctx.UserParams, null, data.DataReader.GetInt64(0)), data.DataReader.GetString(1));
          ctx.Logs.Info(cde);
          commandes.Add(cde);
        });
        // The handler replaces the captured sb, so if it runs during Commit the method returns
        // this JSON array. The trailing comma is dropped only when there is at least one element:
        // two messages give ["a","b"], and none gives [].
        sb = new StringBuilder();
        sb.Append("[");
        foreach (var cde in commandes)
        {
          sb.Append(Newtonsoft.Json.JsonConvert.SerializeObject(cde) + ",");
        }
        if (sb.Length > 1)
          sb.Remove(sb.Length - 1, 1);
        sb.Append("]");

        var instructions = new Instructions();
        // Links each created order to every selected template model whose criterion appears in its
        // lines, and flags that template as ordered (iscde). Both are sent as one batch through
        // the replicator.
        ctx.SQLReader($"SELECT DISTINCT e.no_entcde, t.no_tmpmodele FROM entcde AS e LEFT JOIN ligcde as l USING(no_entcde) LEFT JOIN tmpmodele as t USING(no_critmod) WHERE e.entmulti IN(SELECT entmulti FROM entcde WHERE no_entcde IN({StringSQL.GenerationIN(nos)})) and t.no_tmpmodele IN({StringSQL.GenerationIN(structureCde.NoTmpModeles)})", (data) =>
        {
          instructions.Add(new InstInsertToUpdateMagic("tmpmodelecde", new[] { "no_entcde", "no_tmpmodele" }, new Field("no_entcde", data.DataReader.GetInt64(0)), new Field("no_tmpmodele", data.DataReader.GetInt64(1))));
          instructions.Add(new InsUpdateMagic("tmpmodele", new[] { new Field("iscde", true) }, data.DataReader.GetInt64(1)));
        });
        ctx.SendToReplicateur(100, instructions, Constantes.RepPriorities.TraitementRapide, Constantes.JobTypes.Preparation, null);
        // Emptied after use so the objects are not processed again.
        dicMetier.Clear();
      };

      try
      {
        // Reads run on a separate connection that is disposed at the end of the block, while
        // loading, saving and committing go through ctx.
        using (var tmp2 = ctx.GetNewConnexion())
        {
          // For each selected template, takes the newest order linked to it that is neither
          // cancelled nor quarantined. New models whose key matches an existing order are then
          // added to that order instead of starting a new one.
          tmp2.SQLReader("SELECT no_entcde, no_fournisseur, no_collection, coef_pa FROM entcde WHERE no_entcde IN(SELECT (SELECT max(no_entcde) FROM tmpmodelecde as tc LEFT JOIN entcde as e USING(no_entcde) WHERE e.annulation = false and e.quarantaine = 0 and tc.no_tmpmodele = t.no_tmpmodele ) FROM tmpmodele as t LEFT JOIN fournisseur USING(no_fournisseur) WHERE no_tmpmodele IN(" + StringSQL.GenerationIN(structureCde.NoTmpModeles) + ")) ", (data) =>
          {
            // Grouping key of supplier, collection and coefficient with four decimals. For
            // example, supplier 12, collection 5 and coefficient 1.25 give 12-5-1.2500. Only the
            // first order found for a key is kept.
            string key = $"{data.DataReader.GetInt64(1)}-{data.DataReader.GetInt64(2)}-{data.DataReader.GetDecimal(3):n4}";
            //on vont jusque l'entête
            if (dicMetier.ContainsKey(key) == false)
            {
              var metent = piu_GestionStock.Metier.Mouvement.MetierEntrer.LoadCommand(ctx, data.DataReader.GetInt64(0));
              metent.ModifFull = true;
              dicMetier.Add(key, metent);
            }
          });
          // Templates are processed in insertion order. The brand coefficient defaults to 1 when
          // the brand has none.
          tmp2.SQLReader("SELECT t.modele::varchar, COALESCE(m.coef_pa, 1) FROM tmpmodele as t LEFT JOIN marque as m USING(no_marque) WHERE no_tmpmodele IN(" + StringSQL.GenerationIN(structureCde.NoTmpModeles) + ") ORDER BY t.dateinsert", (data) =>
          {
            string si = data.DataReader.GetString(0);
            if (string.IsNullOrEmpty(si) == false)
            {
              var s = StructureModele.LoadFromJSON(si);
              decimal coefpa = data.DataReader.GetDecimal(1);
              // The model's own coefficient wins unless it is null or 0, in which case the brand
              // coefficient is used. The result is formatted the same way as the key built from
              // existing orders, so the two can match.
              string key = $"{s.Fournisseur.No}-{s.Collection.No}-{(s.CoefPa == 0 || s.CoefPa == null ? coefpa : s.CoefPa.Value):n4}";

              //on vont jusque l'entête
              piu_GestionStock.Metier.Mouvement.MetierEntrer metent = null;
              if (dicMetier.ContainsKey(key) == false)
              {
                // A new order gets one header per requested store, and every header receives the
                // same label, coefficient, collection, supplier and type.
                metent = piu_GestionStock.Metier.Mouvement.MetierEntrer.CreateCommand(ctx);
                metent.SetAllLibelle(LoadResources.LoadPack.StringFormat("Importation du showroom"));
                metent.SetAllCoefPa(s.CoefPa == 0 || s.CoefPa == null ? coefpa : s.CoefPa.Value);

                metent.SetAllNoCollection(s.Collection.No.Value);
                metent.SetAllNoFournisseur(s.Fournisseur.No.Value);
                metent.SetAllFlagType(TypeCde.ReCde);
                //création de l'entête
                foreach (long noMag in structureCde.NoMagasins)
                {
                  metent.AddEntete(noMag);
                }

                dicMetier.Add(key, metent);
              }
              else
              {
                metent = dicMetier[key];
              }

              var dicTailles = piu_GestionStock.Metier.BaseSetup.MetierGrilleTaille.LoadFromGrilleTaille(ctx, s.GrilleTaille.No.Value).keyValuePairs();
              // A template whose model or criterion was never imported aborts the whole import,
              // and the catch rolls everything back.
              if (s.No_CritMod == null)
                throw new Exception("Le modèle/critère n'est pas dans la base.\nVous devez importer les modèles avant d'importer les commandes.");

              // The forecast date, when present, is parsed from the model's text and passed both
              // to the line lookup and to each returned line.
              foreach (var lngcde in metent.LoadLigneCritmod(ctx, s.No_CritMod.Value, string.IsNullOrEmpty(s.Dateprecde) == false ? Convert.ToDateTime(s.Dateprecde) : (DateTime?)null, true))
              {
                lngcde.DatePrev = string.IsNullOrEmpty(s.Dateprecde) == false ? Convert.ToDateTime(s.Dateprecde) : (DateTime?)null;

                foreach (var tgctail in s.Tailles)
                {
                  var codeMagasin = ctx.UserParams.SystemCache.Magasins.GetByNo(lngcde.No_Magasin).Code;
                  foreach (var cdeMag in tgctail.CdeMagasins)
                  {
                    // Only the quantity for the store of the current order line is applied, and
                    // only when it is positive.
                    if (cdeMag.CodeMagasin == codeMagasin && cdeMag.Qte > 0)
                    {

                      long? libtailetg = null;
                      if (dicTailles.ContainsKey(tgctail.Taille))
                        libtailetg = dicTailles[tgctail.Taille].NoLibTaille;

                      if (libtailetg != null)
                      {
                        // Zero prices are turned into null so the ?? chains below fall through to
                        // the next level. For example, a store PCF of 0, no size PCF and a model
                        // PCF of 20 give a PCF of 20. With a coefficient of 1.5 the PA is 30.
                        if (cdeMag.PCF == 0) cdeMag.PCF = null;
                        if (tgctail.PCF == 0) tgctail.PCF = null;
                        if (s.PCF == 0) s.PCF = null;
                        if (cdeMag.Pv == 0) cdeMag.Pv = null;
                        if (tgctail.Pv == 0) tgctail.Pv = null;
                        if (s.Pv == 0) s.Pv = null;
                        var detail = lngcde.AddDetail(ctx, noLib: libtailetg.Value);
                        if (detail != null)
                        {
                          detail.PCF = cdeMag.PCF ?? tgctail.PCF ?? s.PCF ?? 0;
                          detail.PA = detail.PCF * metent.GetAllCoefPa();
                          detail.PV = cdeMag.Pv ?? tgctail.Pv ?? s.Pv ?? 0;
                          detail.Qte = cdeMag.Qte ?? 0;
                        }
                      }
                      else
                      {
                        // A size missing from the size grid aborts the import, unlike
                        // importationTra, which only records the problem.
                        throw new Exception("Taille non trouvé : " + tgctail.Taille + " sur le modèle " + s.Code_Modele);
                      }

                    }

                  }
                }
              }

              // Saved after each template, so an order shared by several templates is saved once
              // per template.
              metent.Sauvegarde(ctx);
            }
          });
        }
        // Committing triggers the closing handler registered above.
        ctx.Commit();
      }
      catch (Exception ex)
      {
        ctx.RollBack();
        sb.AppendLine("Erreur lors de l'importation");
        sb.AppendLine(ex.Message);
        sb.AppendLine(ex.Source);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Importation des transferts depuis les showrooms
    /// </summary>
    /// <param name="ctx"></param>
    /// <param name="structureCde"></param>
    /// <returns></returns>
    string importationTra(ContexteReplicateur ctx, StructureCde structureCde)
    {

      var sb = new StringBuilder();
      try
      {
        var ulog = ctx.Logs;
        var dicMetierMvt = new Dictionary<string, piu_GestionStock.Metier.Mouvement.MetierMvt>();
        // mvtmagasins stays empty, and Cde and negatif stay false. They are passed unchanged to
        // the journal writing.
        var mvtmagasins = new List<long>();
        bool Cde = false;
        bool negatif = false;

        var dicModeleErreur = new Dictionary<string, piu_GestionStock.Metier.Mouvement.MetierMvt.RefErreur>();
        // Every transfer line is attached to the automatically chosen collection. Without one the
        // import stops before anything is read.
        long? no_collection = piu_GestionStock.Metier.BaseSetup.MetierCollection.Collections.AutoCollection(ctx);

        if(no_collection == null)
          throw new Exception("Collection non trouvé");

        // The sending store defaults to the replicator's store number and is replaced by the first
        // requested store when any are given.
        var noMagasinE = Convert.ToInt64(ctx.RepNoMagasin);
        if (structureCde.NoMagasins != null && structureCde.NoMagasins.Length > 0)
          noMagasinE = structureCde.NoMagasins[0];

        // On close, writes the movement journal into lst. It then adds the header number of every
        // movement whose number is neither null nor 0 and validates that movement, before
        // reporting the matching transfer codes as a JSON array.
        ctx.Transaction().EvCloture += (object sender, ContexteMetier.ContextEventCommitArgs e) =>
        {
          List<long> lst = new List<long>();
          piu_GestionStock.Metier.Mouvement.MetierMvt.EcritureJournal(ctx, dicMetierMvt, ulog, mvtmagasins, negatif, Cde, dicModeleErreur, lst);
          foreach (var mvt in dicMetierMvt.Values)
          {
            if (mvt.GetMvtEntNoMvtEnt() is not null and not 0)
            {
              lst.Add(mvt.GetMvtEntNoMvtEnt().Value);
              mvt.SetValideMvt(ctx, null, true);
            }
          }
          List<string> mvts = new List<string>();
          ctx.SQLReader($"SELECT DISTINCT mm.code_ent, co.libelle FROM mvtent AS e  LEFT JOIN collection AS co USING(no_collection) LEFT JOIN mvtmagasin as mm USING(no_mvtent) WHERE e.no_mvtent IN({StringSQL.GenerationIN(lst)})", (data) =>
          {
            var cde = LoadResources.LoadPack.StringFormat("Création de la demande de transfert N° {0} de la collection {1}", ProcedureFormatage.PCode(ctx.UserParams, null, data.DataReader.GetInt64(0)), data.DataReader.GetString(1));
            ctx.Logs.Info(cde);
            mvts.Add(cde);
          });
          sb = new StringBuilder();
          sb.Append("[");
          foreach (var cde in mvts)
          {
            sb.Append(Newtonsoft.Json.JsonConvert.SerializeObject(cde) + ",");
          }
          if (sb.Length > 1)
            sb.Remove(sb.Length - 1, 1);
          sb.Append("]");
          dicMetierMvt.Clear();
        };



        // Date only, shared by every transfer line of this import.
        var dte = DateTime.Now.Date;

        // Cache of size grids by grid number, so each grid is loaded once per import.
        var dicGrille = new Dictionary<long, Dictionary<string, piu_GestionStock.Metier.BaseSetup.MetierGrilleTaille.LibTaille>>();

        // One transfer line per criterion, sending store and receiving store, filled from all
        // templates.
        var dicLignes = new Dictionary<string, piu_GestionStock.Metier.Mouvement.MetierMvt.LigneTra>();
        using (var tmp2 = ctx.GetNewConnexion())
        {
          // When preparation tables are given, the tag column joins with § the tags of those
          // tables linked to the template's criterion. Otherwise it is an empty string.
          tmp2.SQLReader(@$"SELECT t.modele::varchar, t.no_tmpmodele, t.no_critmod, m.no_grille_taille, {(structureCde.NoTablePrepares != null && structureCde.NoTablePrepares.Length > 0 ? $"COALESCE(array_to_string((SELECT array_agg(tp.tag) FROM tableprepare as tp LEFT JOIN tablepreparecritmod as tpc USING(no_tableprepare) WHERE no_tableprepare IN({StringSQL.GenerationIN(structureCde.NoTablePrepares)}) and tpc.no_critmod = t.no_critmod), '§'), '')" : "''")} as tag
                                        FROM tmpmodele as t
                                        LEFT JOIN critmod as c USING(no_critmod)
                                        LEFT JOIN modele as m ON(m.no_modele = c.no_modele)
                                        WHERE no_tmpmodele IN({StringSQL.GenerationIN(structureCde.NoTmpModeles)}) ORDER BY t.dateinsert", (data) =>
          {
            string si = data.DataReader.GetString(0);
            long noTmpModele = data.DataReader.GetInt64(1);
            if (string.IsNullOrEmpty(si) == false)
            {

              StructureModele s = null;
              try
              {
                s = StructureModele.LoadFromJSON(si);
              }
              catch
              {
                // An unreadable model is reported in the text and its row is skipped without
                // failing the import.
                sb.AppendLine("Format de la structure modèle incompréhensibles : " + noTmpModele);
                return;
              }


              long noCritMod = data.DataReader.GetInt64(2);
              // A criterion number of 0 means the model was not imported, so the row is skipped
              // with a message.
              if (noCritMod == 0)
              {
                sb.AppendLine("Modèles non importé : " + noTmpModele);
                return;
              }
              var grille = data.DataReader.GetInt64(3);

              Dictionary<string, piu_GestionStock.Metier.BaseSetup.MetierGrilleTaille.LibTaille> dicTailles = null;
              if (dicGrille.ContainsKey(grille))
              {
                dicTailles = dicGrille[grille];
              }
              else
              {
                dicTailles = piu_GestionStock.Metier.BaseSetup.MetierGrilleTaille.LoadFromGrilleTaille(ctx, grille).keyValuePairs();
                dicGrille.Add(grille, dicTailles);
              }

              // Only the part before the first '§' is kept as the transfer tag.
              string tagTra = data.DataReader.GetString(4).Split('§')[0];

              foreach (var taille in s.Tailles)
              {
                foreach (var cdeMag in taille.CdeMagasins)
                {
                  var mag = ctx.UserParams.SystemCache.Magasins.GetByCode(cdeMag.CodeMagasin);

                  if (mag == null)
                  {
                    sb.AppendLine("Magasin non trouvé : " + cdeMag.CodeMagasin);
                    continue;
                  }

                  // Skips quantities for the sending store itself and for stores not listed in
                  // NoMagasinsEclat.
                  if (mag.No == noMagasinE || structureCde.NoMagasinsEclat.Contains(mag.No) == false)
                    continue;


                  // For example, criterion 40, sending store 1 and receiving store 7 give 40-1-7.
                  // Every template with that criterion adds to the same line.
                  string key = $"{noCritMod}-{noMagasinE}-{mag.No}";

                  if (dicLignes.ContainsKey(key) == false)
                  {
                    var tra = new piu_GestionStock.Metier.Mouvement.MetierMvt.LigneTra();
                    tra.No_MagasinE = noMagasinE;
                    tra.No_MagasinR = mag.No;
                    tra.No_CritMod = noCritMod;
                    tra.DateTra = dte;
                    tra.No_Collection = no_collection.Value;
                    // Transfers use a coefficient of 1 and the automatic transfer type.
                    tra.Coef_Pa = 1;

                    tra.TagTra = tagTra;
                    tra.TypeUniversalMvt = TemplateObjet.TemplateObjets.Commandes.TemplateTransfert.TYPETRANSFERTAUTOMAT;
                    dicLignes.Add(key, tra);
                  }

                  var taillecrit = dicTailles.ContainsKey(taille.Taille) ? dicTailles[taille.Taille] : null;

                  // Unknown sizes are reported and skipped here rather than aborting.
                  if (taillecrit == null)
                  {
                    sb.AppendLine("Taille non trouvé : " + taille.Taille);
                    continue;
                  }


                  // Sizes are keyed by their order in the grid, as a string. Quantities are
                  // summed: pre-split quantities of 2 and 4 for the same size and store give 6.
                  if (dicLignes[key].Tailles.ContainsKey(taillecrit.Ordre.ToString()) == false)
                  {
                    var t = new piu_GestionStock.Metier.Mouvement.MetierMvt.LigneTra.CTailles(taillecrit.Ordre);
                    t.Qte = 0;
                    t.No_LibTaille = taillecrit.NoLibTaille.Value;
                    dicLignes[key].Tailles.Add(taillecrit.Ordre.ToString(), t);
                  }

                  dicLignes[key].Tailles[taillecrit.Ordre.ToString()].Qte += cdeMag.QtePreEcla;
                }
              }
              // The model is recalculated and written back with a new modification date, one
              // replicator send per template, during the read loop.
              s.CalculCde();
              ctx.SendToReplicateur(new InsUpdateMagic("tmpmodele", new[] { new Field("modele", s.ToJSON()), new Field("dateModification", StringSQL.FormatSQLDateTime(DateTime.Now)) }, noTmpModele));

            }
            else
            {
              sb.AppendLine("Format de la structure modèle vide : " + noTmpModele);
            }
          });
        }
        var rfids = new Instructions();
        // Builds the movements from the accumulated lines with a coefficient of 1, the whole entry
        // policy and the dicMetierMvt dictionary, which the closing handler later reads.
        piu_GestionStock.Metier.Mouvement.MetierMvt.ImportationTransfertModif(ctx, dicLignes, dicMetierMvt, "Importation showroom", decimal.One, TemplateObjet.TemplateObjets.Commandes.TemplateTransfert.TYPETRANSFERTAUTOMAT,
          PolitiqueDeSaisie.TouteLaSaisie, rfids, ulog, true, true);

        ctx.Commit();
      }
      catch (Exception ex)
      {
        ctx.RollBack();
        sb.AppendLine("Erreur lors de l'importation");
        sb.AppendLine(ex.Message);
        sb.AppendLine(ex.Source);
        // The error text appended above is not returned: the exception is rethrown wrapped with
        // the message RollBack, so the caller receives an exception instead of a string.
        throw new Exception("RollBack", ex);
      }
      return sb.ToString();
    }
  }
}
