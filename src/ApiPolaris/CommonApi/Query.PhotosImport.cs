/*
 * REST endpoints on the partial Query class that serve, group, upload, delete, reorder and clone
 * photos, and that stage and import product models. Most photo-changing endpoints load a
 * MetierSequencePhoto, change it in memory, call Sauvegarde and then answer with the sequence
 * number plus its web and purchase photo numbers. The model endpoints keep a StructureModele as
 * JSON in a tmpmodele row: PostTmpModele creates or updates that row, and PostImportationModele
 * later reads it back, runs CreationModele and writes the resulting error text into the same row.
 * PostImportationModele therefore needs a row that PostTmpModele has already created.
 */
using Common;
using EmbeddedHttpServer.Exceptions;
using Magasin3.Msg;
using Newtonsoft.Json;
using piu_GestionStock.Lorraria;
using piu_Systeme.Utilitaire;
using RepCommon;
using RepCommon.Constantes;
using RepCommon.PropertyClasses;
using RepCommon.WebServicesClient;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Replication.NoReturns;
using RepGestionCommercial.Articles;
using RepGestionCommercial.Articles.SQLObject;
using RepGestionParamGeneraux;
using RepGestionParamGeneraux.Utilitaire;
using RepGestionPersonnesPhysiques.SQLObject;
using RepGestionRegimeTaxe;
using RepGestionSQL;
using RepGestionStock;
using RepMetier.Exceptions;
using RepNetworkLayer.Payloads;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using TemplateObjet;
using WebServiceCore.Api;
using WebServiceCore.RestApi;
using WebServiceCore.WebService;
using static piu_Clients.ListingEngine.MultiResults;
using piu_Polaris.Magasin3.Releve;
using piu_Clients.CalculRemises.Papp;
using RepCommon.Exceptions;
using RepGestionSQL.SQLFormatter;
using static piu_Referencier.Importateur.IModeleNew;

namespace ApiPolaris.CommonApi
{
    public partial class Query : IRestAPI
    {
        /// <summary>
        /// Serves one photo by number. Files.Media.GetPhoto writes the image straight into the HTTP
        /// response. Any failure is logged with the photo number and returned as a 400 with a fixed
        /// message, so the exception detail stays in the logs.
        /// </summary>
        [RestApi(ContentType = "image")]
        [RestApiDoc("Obtient la photo correspondant à l'identifiant fourni")]
        [return: RestApiDoc("Photo")]
        public async Task GetPhotoAsync(
            ContexteReplicateur ctx,
            EmbeddedHttpServer.Core.HttpResponse response,
            WebServiceSession session,
            [RestApiDoc("Numéro de la photo que vous souhaitez obtenir")]
            long noPhoto,
            [RestApiDoc("Taille de l'image souhaitée, si non spécifiée, renvoi la taille paramétrée sur le système")]
            PhotoSize? photoSize = null)
        {
            GetCfg(session);
            try
            {
                // A null photoSize is passed through unchanged. The method returns nothing itself
                // because the image is written to the response.
                await Files.Media.GetPhoto(ctx, response, noPhoto, photoSize);
                return;
            }
            catch (Exception ex)
            {
                ctx.Logs.Warning("Erreur lors de la récupération de la photo " + noPhoto);
                ctx.Logs.Warning(ex.Message);
                throw new HttpErrorException(HttpStatusCode.BadRequest, "Erreur lors de la récupération de la photo", true);
            }
        }

        /// <summary>
        /// Creates a sequence and its photo links in one batch of replicator instructions. The
        /// sequencephoto insert and every listesequencephoto link share the same MagicField, so
        /// each link can refer to the key generated for the insert within that single batch.
        /// </summary>
        [RestApi]
        [RestApiDoc("POST AddSequencePhoto")]
        public Models.ReturnPhotos PostAddSequencePhoto(WebServiceSession session, ContexteReplicateur ctx,
            [RestApiDoc("liste des photos")]
            [RestApiParam(Location = ParamLocation.Body)]
            Models.ReturnPhotos photos, [RestApiDoc("Type de média")] TypeMedia TypeMedia = TypeMedia.Defaut)

        {
            // This placeholder is used by every row in the batch, and its MagicID is used
            // afterwards to find the generated number among the replicator's results.
            MagicField NoSequencePhoto = new MagicField("no_sequencephoto");
            Instructions commands = new Instructions();
            commands.Add(new InsInsertMagic("sequencephoto", new Field[] { NoSequencePhoto, new Field("nom", "") }));
            // The position counter is shared by both loops, so purchase photos continue the
            // numbering after the web photos. For example, with Defaut, web [10, 11] and purchase
            // [20], the indexes are 0, 1 and 2. With Achat, the web list is skipped and photo 20
            // gets index 0.
            int pos = 0;
            // Only Achat skips the web photos.
            if (TypeMedia != TypeMedia.Achat)
                foreach (long no_photo in photos.PhotosWeb)
                {
                    commands.Add(new InstInsertLienMagic("listesequencephoto", new Field[] { NoSequencePhoto, new Field("no_photo", no_photo), new Field("index", pos++) }, false));
                }
            // Only Web skips the purchase photos. Defaut and any other value keep both lists.
            if (TypeMedia != TypeMedia.Web)
                foreach (long no_photo in photos.PhotosAchat)
                {
                    commands.Add(new InstInsertLienMagic("listesequencephoto", new Field[] { NoSequencePhoto, new Field("no_photo", no_photo), new Field("index", pos++) }, false));
                }


            // FindLast takes the last magic value with the matching ID. The ?. operator yields
            // null when none is returned.
            var noSequenePhoto = ctx.SendToReplicateur(commands, RepPriorities.Immediate, JobTypes.ModificationQuiModifieLeCache).ListMagic
                .FindLast(m => m.IDMagic == NoSequencePhoto.MagicID)?.Valeur;

            // A null or empty generated value gives a null NoSequencePhoto. Both photo arrays are
            // echoed from the request, including a list that TypeMedia excluded from the insert.
            return new Models.ReturnPhotos
            {
                NoSequencePhoto = noSequenePhoto != null && noSequenePhoto != "" ? Convert.ToInt64(noSequenePhoto) : (long?)null,
                PhotosWeb = photos.PhotosWeb,
                PhotosAchat = photos.PhotosAchat
            };
        }

        /// <summary>
        /// Uploads one image into a new or existing sequence. The body is buffered, checked to be a
        /// decodable image, added with a format derived from NomFile, and saved. A duplicate-link
        /// error on listesequencephoto_pkey is not treated as a failure: the sequence as it stands
        /// is returned instead.
        /// </summary>
        [RestApi]
        [RestApiDoc("POST un photo sur le serveur")]
        [return: RestApiDoc("Résultat de la requête")]
        public async Task<Models.ReturnPhotos> PostAddPhotoAsync(
            WebServiceSession session, ContexteReplicateur ctx,
            [RestApiDoc("nom du fichier d'origne")]
            string NomFile,
            [RestApiDoc("Stream photo")]
            [RestApiBodyParam]
            Stream photoStream,
            [RestApiDoc("Type de média")] TypeMedia TypeMedia = TypeMedia.Defaut,
            [RestApiDoc("numéro de la séquence de photo")] long? noSequencePhoto = null)
        {
            using (ctx.Doing("Exécution d'un script de maintenance"))
            {
                using (TmpStream tmp = TmpStream.CreateWithMb(10))
                {
                    using (ctx.Doing("Chargement du script"))
                    {
                        // The whole body is copied into the temporary stream before decoding, so
                        // that Image.FromStream works on a seekable copy.
                        await photoStream.CopyToAsync(tmp).ConfigureAwait(false);
                    }

                    // Rewinding is required because the copy leaves the position at the end.
                    // Without it, FromStream would see no data.
                    tmp.Seek(0, SeekOrigin.Begin);
                    System.Drawing.Image photo = null;
                    try
                    {
                        // An unrecognised format raises here and is answered with a 400 before any
                        // sequence is loaded or created.
                        photo = System.Drawing.Image.FromStream(tmp);
                    }
                    catch (Exception ex)
                    {
                        ctx.Logs.Warning("Le fichier d'image n'est pas reconnue");
                        ctx.Logs.Warning(ex.Message);
                        throw new HttpErrorException(HttpStatusCode.BadRequest, "Le fichier d'image n'est pas reconnue", true);
                    }
                    MetierSequencePhoto sequencephoto = null;
                    // Without a number, no existing sequence is loaded.
                    if (noSequencePhoto != null)
                    {
                        sequencephoto = MetierSequencePhoto.LoadFromSequencePhoto(ctx, (long)noSequencePhoto);
                    }
                    // A number that loads nothing, or loads a sequence still in creation state,
                    // starts a new sequence built from the user parameters. An unknown number
                    // therefore does not raise an error.
                    if (sequencephoto == null || sequencephoto.IsCreation())
                    {
                        sequencephoto = new MetierSequencePhoto(ctx.UserParams);
                    }
                    try
                    {
                        // The image format comes only from the file name, not from the decoded
                        // content.
                        sequencephoto.AddPhoto(photo, MetierSequencePhoto.GetImageFormat(NomFile), TypeMedia);
                        sequencephoto.Sauvegarde(ctx);

                        return new Models.ReturnPhotos()
                        {
                            NoSequencePhoto = sequencephoto.GetSequencePhotoNoSequencePhoto(),
                            PhotosWeb = sequencephoto.GetNoPhotos(TypeMedia.Web).ToArray(),
                            PhotosAchat = sequencephoto.GetNoPhotos(TypeMedia.Achat).ToArray()
                        };
                    }
                    catch (Exception ex)
                    {
                        // The error is recognised by searching the exception message for the
                        // constraint name. Any other message becomes a 400.
                        if (ex.Message.IndexOf("listesequencephoto_pkey") < 0)
                        {
                            ctx.Logs.Warning("Erreur lors de l'ajout de la photo");
                            ctx.Logs.Warning(ex.Message);
                            throw new HttpErrorException(HttpStatusCode.BadRequest, "Erreur lors de l'ajout de la photo", true);
                        }
                        else
                        {
                            // The response uses the in-memory sequence after the failed save, so
                            // its number and photo lists are whatever the object holds at that
                            // point.
                            ctx.Logs.Warning("Erreur lors de l'ajout de la photo identique : " + sequencephoto.GetSequencePhotoNoSequencePhoto().ToString());
                            return new Models.ReturnPhotos()
                            {
                                NoSequencePhoto = sequencephoto.GetSequencePhotoNoSequencePhoto(),
                                PhotosWeb = sequencephoto.GetNoPhotos(TypeMedia.Web).ToArray(),
                                PhotosAchat = sequencephoto.GetNoPhotos(TypeMedia.Achat).ToArray()
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the given photo numbers from an existing sequence and saves once after all
        /// removals. A sequence still in creation state gives a null result, and an empty array
        /// only re-saves and returns the current lists.
        /// </summary>
        [RestApi]
        [RestApiDoc("Delete un photo sur le serveur")]
        [return: RestApiDoc("Résultat de la requête")]
        public async Task<Models.ReturnPhotos> DeletePhotoAsync(
            WebServiceSession session, ContexteReplicateur ctx,
            [RestApiDoc("numéro de la séquence de photo")] long noSequencePhoto,
            [RestApiDoc("numéro de des photos")]
            [RestApiBodyParam]
            long[] no_photos)
        {


            var sequencephoto = MetierSequencePhoto.LoadFromSequencePhoto(ctx, noSequencePhoto);
            if (sequencephoto.IsCreation())
            {
                // Task.FromResult wraps an already-computed value; this method does no awaited I/O
                // of its own.
                return await Task.FromResult<Models.ReturnPhotos>(null);
            }
            try
            {
                foreach (var no_photo in no_photos)
                {
                    sequencephoto.DeletePhoto(no_photo);
                }
                sequencephoto.Sauvegarde(ctx);
                return await Task.FromResult<Models.ReturnPhotos>(new Models.ReturnPhotos()
                {
                    NoSequencePhoto = sequencephoto.GetSequencePhotoNoSequencePhoto(),
                    PhotosWeb = sequencephoto.GetNoPhotos(TypeMedia.Web).ToArray(),
                    PhotosAchat = sequencephoto.GetNoPhotos(TypeMedia.Achat).ToArray()
                });
            }
            catch (Exception ex)
            {
                ctx.Logs.Warning("Erreur lors de la suppression de la photo");
                ctx.Logs.Warning(ex.Message);
                throw new HttpErrorException(HttpStatusCode.BadRequest, "Erreur lors de la suppression de la photo", true);
            }
        }

        /// <summary>
        /// Reorders a sequence's photos. Row 0 of the body gives the web order and the optional row
        /// 1 gives the purchase order. Both are passed to Aligment and then saved.
        /// </summary>
        [RestApi]
        [RestApiDoc("Delete un photo sur le serveur")]
        [return: RestApiDoc("Résultat de la requête")]
        public async Task<Models.ReturnPhotos> PostPhotoOrdreAsync(
            WebServiceSession session, ContexteReplicateur ctx,
            [RestApiDoc("numéro de la séquence de photo")] long noSequencePhoto,
            [RestApiDoc("double tableau de photo : 0 pour les photos internet et 1 pour les photos d'achats")]
            [RestApiBodyParam]
            long[][] no_photos)
        {
            var sequencephoto = MetierSequencePhoto.LoadFromSequencePhoto(ctx, noSequencePhoto);
            if (sequencephoto.IsCreation())
            {
                return await Task.FromResult<Models.ReturnPhotos>(null);
            }
            try
            {
                // An empty or null body fails here inside the try block and is therefore answered
                // as a 400.
                var photoweb = no_photos[0];
                // When only one row is sent, the purchase order defaults to an empty array.
                var photoAchat = new long[] { };
                if (no_photos.Length > 1)
                {
                    photoAchat = no_photos[1];
                }

                sequencephoto.Aligment(photoweb, photoAchat);
                sequencephoto.Sauvegarde(ctx);
                return await Task.FromResult<Models.ReturnPhotos>(new Models.ReturnPhotos()
                {
                    NoSequencePhoto = sequencephoto.GetSequencePhotoNoSequencePhoto(),
                    PhotosWeb = sequencephoto.GetNoPhotos(TypeMedia.Web).ToArray(),
                    PhotosAchat = sequencephoto.GetNoPhotos(TypeMedia.Achat).ToArray()
                });
            }
            catch (Exception ex)
            {
                ctx.Logs.Warning("Erreur lors de la suppression de la photo");
                ctx.Logs.Warning(ex.Message);
                throw new HttpErrorException(HttpStatusCode.BadRequest, "Erreur lors de la suppression de la photo", true);
            }
        }

        /// <summary>
        /// Clones a sequence through CloneNew and saves it as a new one, returning its number.
        /// Unlike the delete and reorder endpoints, there is no IsCreation check before cloning.
        /// </summary>
        [RestApi]
        [RestApiDoc("POST un photo sur le serveur")]
        [return: RestApiDoc("Résultat de la requête")]
        public async Task<long?> PostClonePhotoAsync(
            WebServiceSession session, ContexteReplicateur ctx,
            [RestApiDoc("numéro de la séquence de photo")] long noSequencePhoto,
            [RestApiDoc("Type de média")] TypeMedia TypeMedia = TypeMedia.Defaut)
        {
            using (ctx.Doing("Exécution d'un script de maintenance"))
            {
                var sequencephoto = MetierSequencePhoto.LoadFromSequencePhoto(ctx, noSequencePhoto);
                sequencephoto.CloneNew();
                // With Defaut, every photo is kept. Otherwise, photos whose media is neither the
                // requested one nor Defaut are dropped. For example, Web keeps Web and Defaut
                // photos and drops Achat photos.
                if (TypeMedia != TypeMedia.Defaut)
                {
                    // Numbers are collected first and deleted afterwards, so the collection
                    // returned by GetPhotos is not changed while it is being enumerated.
                    List<long> lstPhotoToDelete = new List<long>();
                    foreach (var photo in sequencephoto.GetPhotos())
                    {
                        if (photo.typeMedia != TypeMedia && photo.typeMedia != TypeMedia.Defaut)
                        {
                            lstPhotoToDelete.Add(photo.No_Photo);
                        }
                    }
                    foreach (var photo in lstPhotoToDelete)
                    {
                        sequencephoto.DeletePhoto(photo);
                    }
                }
                sequencephoto.Sauvegarde(ctx);
                return await Task.FromResult<long>(sequencephoto.GetSequencePhotoNoSequencePhoto());
            }
        }

        /// <summary>
        /// Stores a model structure in tmpmodele. A missing NoTmpModele inserts a new row,
        /// otherwise the row with that number is updated. The same structure is returned with
        /// NoTmpModele filled in.
        /// </summary>
        [RestApi]
        [RestApiDoc("Post")]
        [return: RestApiDoc("Information d'importation des modèles")]
        public StructureModele PostTmpModele(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Structure des modèles")]
            [RestApiParam(Location = ParamLocation.Body)]
            StructureModele TmpModele,
            [RestApiDoc("Numéro de référence")]
            long? NoTmpModele = null,
            [RestApiDoc("Fixe l'auto-importation du modèle")]
            bool autoImportation = false)
        {
            // The four keys are read from nested objects, so a null Classification, Fournisseur,
            // Collection or Marque throws before anything is sent.
            long? chkCfkClassification = TmpModele.Classification.No;
            long? chkCfkFournisseur = TmpModele.Fournisseur.No;
            long? chkCfkCollection = TmpModele.Collection.No;
            long? chkCfkMarque = TmpModele.Marque.No;
            // CalculCde runs before ToJSON, so the stored JSON includes its results. The four keys
            // above were read before it ran.
            TmpModele.CalculCde();
            List<Field> fieldDefinites = new List<Field>
            {
                new Field("modele", TmpModele.ToJSON()),
                new Field("dateModification", StringSQL.FormatSQLDateTime(DateTime.Now)),
                new Field("no_fournisseur", (chkCfkFournisseur == null ? null : (long?)(chkCfkFournisseur))),
                new Field("no_classification", (chkCfkClassification == null ? null : (long?)(chkCfkClassification))),
                new Field("no_collection", (chkCfkCollection == null ? null : (long?)(chkCfkCollection))),
                new Field("no_marque", (chkCfkMarque == null ? null : (long?)(chkCfkMarque))),
                new Field("auto_importation", autoImportation)
            };
            // No_Modele and No_CritMod are written only when they are non-null and non-zero, so an
            // update never clears a value already stored.
            if (TmpModele.No_Modele != null && TmpModele.No_Modele != 0)
                fieldDefinites.Add(new Field("no_modele", TmpModele.No_Modele ?? 0));

            if (TmpModele.No_CritMod != null && TmpModele.No_CritMod != 0)
                fieldDefinites.Add(new Field("no_critmod", TmpModele.No_CritMod ?? 0));


            if (NoTmpModele == null)
            {
                // The creator, insert date, empty error and magic key are set only on insert, so
                // updates keep the original values.
                fieldDefinites.Add(new Field("groupinsert", ctx.UserParams.Username));
                fieldDefinites.Add(new Field("dateinsert", StringSQL.FormatSQLDateTime(DateTime.Now)));
                fieldDefinites.Add(new Field("erreur", ""));
                fieldDefinites.Add(new MagicField("no_tmpmodele"));

                NoReturns result = ctx.SendToReplicateur(new InsInsertMagic(tableName: "tmpmodele", fields: fieldDefinites.ToArray()), RepPriorities.Immediate, JobTypes.ModificationQuiModifieLeCache);
                // The insert must return exactly one magic value, the new row number. Any other
                // outcome throws.
                if (result != null && result.ListMagic.Count == 1)
                {
                    NoTmpModele = Convert.ToInt64(result.ListMagic[0].Valeur);
                }
                else
                {
                    throw new Exception("Erreur lors de l'insertion du modèle");
                }
            }
            else
            {
                // The update targets the row given by NoTmpModele and sets ForceUpdateMaster and
                // MAJUpdate to false.
                var commands = new InsUpdateMagic(tableName: "tmpmodele", fields: fieldDefinites.ToArray(), wheres: NoTmpModele);
                commands.ForceUpdateMaster = false;
                commands.MAJUpdate = false;
                ctx.SendToReplicateur(commands, RepPriorities.Immediate, JobTypes.ModificationQuiModifieLeCache);
            }

            TmpModele.NoTmpModele = NoTmpModele;

            return TmpModele;
        }

        /// <summary>
        /// Loads a model by reference into a fresh StructureModele. When iscritmod is set, noRef
        /// goes to LoadCritmod together with the store number converted from ctx.RepNoMagasin;
        /// otherwise it goes to LoadModeleGrille.
        /// </summary>
        [RestApi]
        [RestApiDoc("Ajoute un modèle à l'éclatement")]
        [return: RestApiDoc("numéro de tableprepare")]
        public StructureModele PostModeleLoad(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Référence modèles à lire")]
            long noRef,
            [RestApiDoc("noRef est un critmod")]
            bool iscritmod,
            [RestApiDoc("Structure des modèles")]
            [RestApiParam(Location = ParamLocation.Body)]
            StructureModele TmpModele)
        {
            if (iscritmod)
            {
                return LoadCritmod(ctx, noRef, Convert.ToInt64(ctx.RepNoMagasin), new StructureModele());
            }
            return LoadModeleGrille(ctx, noRef, new StructureModele());
        }

        /// <summary>
        /// Imports a staged model and returns the error text, which is empty on success. Import
        /// failures are caught and stored in the row's erreur column rather than thrown. Only a
        /// missing number or a missing row throws.
        /// </summary>
        [RestApi]
        [RestApiDoc("Post")]
        [return: RestApiDoc("Importation d'un modèles")]
        public string PostImportationModele(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Numéro de référence")]
            long? NoTmpModele = null,
            [RestApiDoc("Créer seulement les modèles manquant")]
            bool creerSeulement = false)
        {
            if (NoTmpModele == null)
            {
                throw new Exception("Numéro de modèle non spécifié");
            }

            string jsonModele = "";
            long? no_critmod = null;
            DateTime dateModele = DateTime.Now;

            // The callback overwrites the locals for each row read. If no row matches, jsonModele
            // stays empty and the method throws "Modèle non trouvé".
            ctx.SQLReader("SELECT modele::varchar, no_critmod, dateModele FROM tmpmodele WHERE no_tmpmodele = " + NoTmpModele, (SQLReaderResult data) =>
            {
                jsonModele = data.DataReader.GetString(0);
                if (!data.DataReader.IsDBNull(1))
                {
                    no_critmod = data.DataReader.GetInt64(1);
                }
                // A null dateModele keeps DateTime.Now, which is later used as the cutoff.
                if (!data.DataReader.IsDBNull(2))
                {
                    dateModele = data.DataReader.GetDateTime(2);
                }
            });

            if (jsonModele != null && jsonModele != "")
            {
                // With creerSeulement set, a row already linked to a critmod is skipped and "" is
                // returned without any update.
                if (creerSeulement && no_critmod != null)
                {
                    return "";
                }
                string erreur = "";
                try
                {
                    var modele = StructureModele.LoadFromJSON(jsonModele);
                    erreur = CreationModele(ctx, modele, true);
                    if (modele.No_CritMod != null)
                    {
                        // Once CreationModele has set a No_CritMod, the structure is written back
                        // to the same row through the update path of PostTmpModele, because
                        // NoTmpModele is non-null.
                        PostTmpModele(ctx, session, modele, NoTmpModele);
                    }
                    
                }
                catch (Exception ex)
                {

                    erreur = ex.Message;
                }
                // This conditional update writes the %nil% literal to datemodele and turns
                // auto_importation off. It only applies when datemodele is no later than one
                // second after the value read. For example, a row read at 10:00:00 is updated if
                // datemodele is at most 10:00:01, but a row edited again at 10:00:05 keeps its
                // values.
                ctx.SendToReplicateur(new InsUpdateConditionMagic(
                    tableName: "tmpmodele",
                    fields: new Field[] { new Field("datemodele", "%nil%"), new Field("auto_importation", false) },
                    $"no_tmpmodele = {NoTmpModele} and datemodele <= '{StringSQL.FormatSQLDateTime(dateModele.AddSeconds(1))}'"),
                    RepPriorities.Immediate, JobTypes.ModificationQuiNeModifiePasLeCache);

                // The error text is always stored, even when empty, so a successful run replaces
                // an older error.
                ctx.SendToReplicateur(new InsUpdateMagic(
                   tableName: "tmpmodele",
                   fields: new Field[] { new Field("erreur", erreur) },
                   NoTmpModele), RepPriorities.Immediate, JobTypes.ModificationQuiModifieLeCache);
           
                return erreur;
            }
            else
            {
                throw new Exception("Modèle non trouvé");
            }
        }

        /// <summary>
        /// Dispatches a StructureCde import by type: 0 goes to importationCde, 1 goes to
        /// importationTra, and any other value throws.
        /// </summary>
        [RestApi]
        [RestApiDoc("Post")]
        [return: RestApiDoc("Importation d'un modèles")]
        public string PostImportation(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("StucturrCde de référence")]
            [RestApiParam(Location = ParamLocation.Body)]
            Models.StructureCde structureCde,
            [RestApiDoc("Numéro de référence, 0 = commande, 1 = éclatement")]
            int type = 0)
        {
            // Locking on the session object serialises imports made with the same session
            // instance.
            lock (session)
            {
                if (type == 0)
                {
                    return importationCde(ctx, structureCde);
                }
                else if (type == 1)
                {
                    return importationTra(ctx, structureCde);
                }
                else
                {
                    throw new Exception("Type non reconnu");
                }
            }
        }
    }
}
