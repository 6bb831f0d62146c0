/*
 * Assembles a list of health alerts for the shop system and returns it as a paged grid.
 * GetInfoSante calls each check in a fixed order, and that order is the order of the rows. Every
 * check returns its own InfoSante entries and advances a shared counter, passed by ref, whose
 * value becomes each row's number. Most checks catch and log their own exceptions, so one failing
 * probe only drops its own rows. Each row's link is either empty or a "label|?ta=…" or
 * "label|?url=…" string, with the part before the pipe as the link text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using LoadResources;
using Microsoft.Win32;
using RepCommon.Bibliotheque;
using RepDaemon.Systeme;
using RepDaemon.Utilitaires;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.API;
using WebServiceCore;
using WebServiceCore.RestApi;
using ApiPolaris.CommonApi;
using ApiPolaris.CommonApi.Models;
using IOLicence;
using RepMetier;
using NetworkLayer;
using TemplateObjet.RepClientSQL;
using TemplateObjet.SystemCaches;
using piu_GestionStock.Metier.BaseSetup;
using static RepDaemon.Utilitaires.GestionMiseAJour;

namespace ApiPolaris.CommonApi
{
    [RestApiDoc("L'API Query permet de lire ou de rechercher des informations")]
    public partial class Query : IRestAPI
    {
        /// <summary>
        /// Runs the checks, adds a fallback success row when nothing was found, puts the
        /// store-identifier row first, then copies every InfoSante into a Pageligne whose five data
        /// cells match the five hidden columns declared below.
        /// </summary>
        public PagedResultBrowse GetInfoSante(ContexteReplicateur ContexteMetier)
        {
            List<InfoSante> infos = new List<InfoSante>();
            // Starts the row numbering that every check advances through its ref parameter, so
            // numbers keep rising across checks.
            int cpt = 0;
            // The call order decides the display order: company data, disk, backup, replication
            // queue, OS, PostgreSQL, store e-mail, then updates.
            infos.AddRange(this.GetSaisieSociete(ContexteMetier, ref cpt));
            infos.AddRange(this.GetDeTailleDisque(ContexteMetier, ref cpt));
            infos.AddRange(this.GetSauvegarde(ContexteMetier, ref cpt));
            infos.AddRange(this.GetOperation(ContexteMetier, ref cpt));
            infos.AddRange(this.GetOs(ContexteMetier, ref cpt));
            infos.AddRange(this.GetPostgres(ContexteMetier, ref cpt));
            infos.AddRange(GetEMailMagasin(ContexteMetier, ref cpt));
            infos.AddRange(this.GetMiseAJour(ContexteMetier, ref cpt));

            // The "nothing to report" row is added only when every check came back empty; its
            // number is whatever the counter reached.
            if (infos.Count == 0)
                infos.Add(new InfoSante(cpt++, LoadPack.Translate("Rien à signaler"), LoadPack.Translate("Le centre de contrôle de Polaris a détecté aucune anomalie"), TypeSante.success, "", "_self"));
            
            // Builds the UI command behind the QR-code link; its JSON form is appended after
            // "?ta=" in the link string.
            DataCommandeUI dcui = new DataCommandeUI("QrCode", new[] { "0" });
            // Inserted at position 0 after all other numbering, so it shows first but carries the
            // highest number. With three alerts numbered 0, 1 and 2, this row gets 3 and still
            // appears at the top.
            infos.Insert(0, new InfoSante(cpt++, LoadPack.Translate("Identifiant magasin"), LoadPack.Translate(""), TypeSante.rien, "Obtenir le QR Code|?ta=" + dcui.JsonURL(), "_self"));

            PagedResultBrowse result = new PagedResultBrowse();
            // The columns are hidden, and their order must match the Datas array built in the
            // loop: text, cause, severity, link, target.
            result.Colonnes.Add(new piu_GestionStock.Metier.BaseSetup.CommonApi.Models.PageColonne() { Titre = "Informations", Visible = false});
            result.Colonnes.Add(new piu_GestionStock.Metier.BaseSetup.CommonApi.Models.PageColonne() { Titre = "Cause", Visible = false });
            result.Colonnes.Add(new piu_GestionStock.Metier.BaseSetup.CommonApi.Models.PageColonne() { Titre = "TSante", Visible = false });
            result.Colonnes.Add(new piu_GestionStock.Metier.BaseSetup.CommonApi.Models.PageColonne() { Titre = "Lien", Visible = false });
            result.Colonnes.Add(new piu_GestionStock.Metier.BaseSetup.CommonApi.Models.PageColonne() { Titre = "Target", Visible = false });
            foreach (InfoSante inf in infos)
            {
                // The severity enum is sent as its name through ToString, and the row number as
                // text.
                result.Items.Add(new Pageligne() { No = inf.Index.ToString(), Datas = new[] { inf.Informations, inf.Cause, inf.TSante.ToString(), inf.Lien, inf.Target }});
            }
            return result;
        }

        /// <summary>
        /// Adds a single warning row whose text shows the shared compteur value after raising it by
        /// one.
        /// </summary>
        List<InfoSante> GetCompte(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> infos = new List<InfoSante>();
            int myCpt = cpt;
            try
            {
                // The increment is done under vlock so that concurrent callers each see a distinct
                // value.
                lock (vlock)
                    compteur++;

                string txtcompteur = LoadPack.StringFormat("compteur : {0}", compteur);
                infos.Add(new InfoSante(myCpt++, LoadPack.Translate("Espace disque faible"), txtcompteur, TypeSante.warning, "", "_self"));

                // The caller's counter is written back only after the row was added without an
                // exception.
                cpt = myCpt;
            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return infos;
        }

        /// <summary>
        /// Reports every active company that fails its mandatory-data check, with one danger row
        /// per company and a link that opens it for correction.
        /// </summary>
        List<InfoSante> GetSaisieSociete(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> infos = new List<InfoSante>();
            // No profile token means the caller is not identified, so there is nothing to check.
            if (ContexteMetier.UserParams.ProfilToken == null)
                return infos;

            // Only the listed profile kinds may see or fix company data; any other kind returns an
            // empty list.
            switch(ContexteMetier.UserParams.ProfilToken.Value)
            {
                case TokenKind.SERVICES:
                case TokenKind.REPLICATEUR:
                case TokenKind.ADMINISTRATEUR:
                case TokenKind.RESPONSABLE:
                case TokenKind.MASTER_TERRAIN: break;

                default: return infos;
            }

            int myCpt = cpt;

            try
            {
                // Companies with quarantaine other than 0 are skipped.
                foreach (long no in ContexteMetier.SqlList<long>("SELECT no_societe FROM societe WHERE quarantaine = 0"))
                {
                    MetierSociete myMetierSociete = MetierSociete.LoadFromSocietes(ContexteMetier, no.ToString());

                    // A non-empty ListCheckData result means at least one required field is
                    // missing for that company.
                    if (myMetierSociete.ListCheckData(ContexteMetier).Count > 0)
                    {
                        DataCommandeUI dcui = new DataCommandeUI("societe", new[] { no.ToString() });
                        // Double quotes in the company name become two single quotes, so the name
                        // cannot close a quoted section of the message.
                        infos.Add(new InfoSante(myCpt++, LoadPack.Translate("Informations manquantes"),
                            LoadPack.StringFormat("Il manque une donnée obligatoire dans la société ''{0}''. Il faut la saisir, même si elle n'est plus utilisée", myMetierSociete.GetSocietesNom().Replace("\"", "''")),
                            TypeSante.danger, "Corriger|?ta=" + dcui.JsonURL(), "_self"));
                    }
                }
                // The counter is written back once, after the loop; the local copy holds the
                // numbers in the meantime.
                cpt = myCpt;

            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return infos;
        }

        /// <summary>
        /// Flags every fixed, ready drive that is low on free space, logging each one as a warning
        /// as well as returning it.
        /// </summary>
        List<InfoSante> GetDeTailleDisque(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> infos = new List<InfoSante>();
            int myCpt = cpt;
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // The threshold is 0xF × 1024³ bytes, which is 15 GiB. Removable, network or
                    // unready drives are never inspected.
                    if(drive.DriveType == DriveType.Fixed && drive.IsReady && drive.AvailableFreeSpace < 0xF * 1024 * 1024 * 1024L)
                    {
                        string txt = LoadPack.StringFormat("L'espace disponible sur le disque [{0}] ({1}) est faible", drive.Name.TrimEnd('\\'), drive.VolumeLabel);
                        ContexteMetier.Logs.Warning(txt);
                        // At or below 5 GiB the row is danger, otherwise warning. A drive with 8
                        // GiB free gets a warning; one with 4 GiB free gets danger.
                        infos.Add(new InfoSante(myCpt++, LoadPack.Translate("Espace disque faible"), txt, drive.AvailableFreeSpace <= 5L * 1024 * 1024 * 1024 ? TypeSante.danger : TypeSante.warning, "", "_self"));
                    }
                }
                cpt = myCpt;

            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return infos;
        }
       
        /// <summary>
        /// On a TLR context, warns when the last recorded backup is too old; other contexts return
        /// no rows.
        /// </summary>
        List<InfoSante> GetSauvegarde(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> infos = new List<InfoSante>();
            try
            {
                if (ContexteMetier.IsTLR)
                {
                    int MaCpt = cpt;
                    try
                    {
                        // Reads the LAST_BACKUP value from internaldatas and parses it as a date.
                        // A missing or unparsable value throws, is logged, and produces no row.
                        DateTime lastBackup = Convert.ToDateTime(ContexteMetier.SQLReader("select data_value from internaldatas where data_name = 'LAST_BACKUP'"));
                        // Anything older than 30 hours is reported. After 7 days or more it
                        // becomes danger: 2 days old (48 h) gives a warning, 8 days old gives
                        // danger.
                        if ((DateTime.Now - lastBackup).TotalHours > 30)
                        {
                            string txt = string.Format("Votre dernière sauvegarde date du {0:d}", lastBackup);
                            // The link sends the user to an external automatic-backup service
                            // page.
                            infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte sauvegarde"), txt,
                                (DateTime.Now - lastBackup).TotalDays >= 7 ? TypeSante.danger : TypeSante.warning,
                                "Utiliser une sauvegarde automatique et sécurisée?|?url=https://www.shop.example/services/backup-pack.html?polaris_access=ACCESS_KEY_PLACEHOLDER",
                                "_self"));
                        }
                    }
                    catch (Exception ex)
                    {
                        ContexteMetier.Logs.Error(ex);
                    }
                    // Runs even when the inner read failed, so the counter still receives MaCpt,
                    // which is unchanged in that case.
                    cpt = MaCpt;
                }
            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return infos;
        }

        /// <summary>
        /// Warns about Windows versions near or past end of support, based on Environment.OSVersion
        /// and, for major version 10, the registry release markers.
        /// </summary>
        List<InfoSante> GetOs(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> infos = new List<InfoSante>();
            try
            {
                int MaCpt = cpt;
                try
                {

                    OperatingSystem os = Environment.OSVersion;
                    switch (os.Version.Major)
                    {
                        // Version 6.1 on NT. Before the hard-coded end date the row is info,
                        // within 130 days of it a warning, and on or after it danger with
                        // past-tense wording.
                        case 6 when os.Platform == PlatformID.Win32NT && os.Version.Minor == 1: // win7 (6.1)
                            if (true)
                            {
                                TypeSante typeSante = TypeSante.info;
                                DateTime endDate = new DateTime(2020, 1, 14);
                                string alert = LoadPack.Translate("Votre Windows 7 sera obsolète le 14 janvier 2020");
                                if (DateTime.Now >= endDate)
                                {
                                    typeSante = TypeSante.danger;
                                    alert = LoadPack.Translate("Votre Windows 7 est obsolète le 14 janvier 2020");
                                }
                                else if ((endDate - DateTime.Now).Days < 130)
                                {
                                    typeSante = TypeSante.warning;
                                }
                                infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte sécurité"), alert, typeSante, "Plus d'informations ?|?url=https://support.microsoft.com/fr-fr/help/4057281/windows-7-support-will-end-on-january-14-2020", "_blank"));
                            }
                            break;
                        // Covers 6.2 and every later 6.x minor version on NT.
                        case 6 when os.Platform == PlatformID.Win32NT && os.Version.Minor >= 2:
                            // Windows 8.0 (version 6.2) is always danger. A later 6.x version,
                            // Windows 8.1 (6.3), follows the 8.1 dates.
                            if (os.Version.Minor == 2)
                            {
                                string alert = LoadPack.Translate("Votre Windows 8.0 est obsolète. Il faut le mettre à jour en 8.1 ou 10");
                                infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte sécurité"), alert, TypeSante.danger, "Plus d'informations ?|?url=https://support.microsoft.com/fr-fr/help/13853/windows-lifecycle-fact-sheet", "_blank"));
                            }
                            else
                            {
                                // Stays null while the 8.1 end date is more than 360 days (30 ×
                                // 12) away, so no row is added that early.
                                TypeSante? typeSante = null;
                                DateTime endDate = new DateTime(2023, 1, 10);
                                string alert = LoadPack.Translate("Votre Windows 8.1 sera obsolète le 10 janvier 2023");
                                // From the end date onward: danger. Within 130 days: warning.
                                // Within 360 days: info. For example, 200 days before the end date
                                // gives info.
                                if (DateTime.Now >= endDate)
                                {
                                    typeSante = TypeSante.danger;
                                    alert = LoadPack.Translate("Votre Windows 8.1 est obsolète le 10 janvier 2023");
                                }
                                else if ((endDate - DateTime.Now).Days < 130)
                                {
                                    typeSante = TypeSante.warning;
                                }
                                else if ((endDate - DateTime.Now).Days < 30 * 12)
                                {
                                    typeSante = TypeSante.info;
                                }
                                if (typeSante != null)
                                {
                                    infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte sécurité"), alert, typeSante.Value, "Plus d'informations ?|?url=https://support.microsoft.com/fr-fr/help/13853/windows-lifecycle-fact-sheet", "_blank"));
                                }
                            }
                            break;
                        // Major version 10 covers both Windows 10 and Windows 11; they are told
                        // apart further down by build number.
                        case 10:
                            if (true)// win10
                            {
                                // latest windows version
                                string rid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "0000")?.ToString(); //1809
                                // The registry defaults ("0000", "00H0") are returned when the
                                // values are absent. A value that does not parse throws into the
                                // catch below, and no OS row is produced.
                                string dv = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "00H0")?.ToString();

                                TypeSante? typeSante = null;

                                // ReleaseId is read as YYMM: the first two digits plus 2000 give
                                // the year, the next two give the month, and the day is fixed at
                                // 15.
                                DateTime rIdDate = new DateTime(2000 + Convert.ToInt32(rid.Substring(0, 2)), Convert.ToInt32(rid.Substring(2, 2)), 15);
                                // DisplayVersion is read as YYHn: the first two digits plus 2000
                                // give the year, "H1" maps to April, and any other half maps to
                                // October, again on the 15th.
                                DateTime dVDate = new DateTime(2000 + Convert.ToInt32(dv.Substring(0, 2)), Convert.ToInt32(dv.Substring(3, 1) == "1" ? 4 : 10), 15);

                                string alert = LoadPack.StringFormat("Votre {0} est obsolète. Il faut le mettre à jour.", VersionOs.NameOs(os));
                                // The newer of the two dates counts as the last feature update.
                                DateTime lastMajDate = rIdDate > dVDate ? rIdDate : dVDate;
                                int days11_min = -670;
                                int days11_max = -450;
                                // Build 22000 or above identifies Windows 11; only there is the
                                // age of the last feature update checked.
                                if (os.Version.Major == 10 && os.Version.Build >= 22000)
                                {
                                    // Thresholds are negative day counts, because lastMajDate lies
                                    // in the past. More than 900 days old gives danger; more than
                                    // 700 gives warning. An update 800 days old yields −800, which
                                    // is not below −900 but is below −700, so a warning.
                                    days11_min = -30 * 30;
                                    days11_max = -700;
                                    if ((lastMajDate - DateTime.Now).Days < days11_min)
                                    {
                                        typeSante = TypeSante.danger;
                                    }
                                    else if ((lastMajDate - DateTime.Now).Days < days11_max)
                                    {
                                        typeSante = TypeSante.warning;
                                    }

                                    if (typeSante != null)
                                    {
                                        infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte sécurité"), alert, typeSante.Value, "Plus d'informations ?|?url=https://support.microsoft.com/fr-fr/help/13853/windows-lifecycle-fact-sheet", "_self"));
                                    }
                                }
                                else
                                {
                                    // Builds below 22000 are treated as Windows 10 and always get
                                    // a row: a warning before year 2025, danger from 2025 onward.
                                    typeSante = TypeSante.warning;
                                    if (DateTime.Now.Year >= 2025)
                                    {
                                        typeSante = TypeSante.danger;
                                    }
                                    // Replaces the generic obsolete message with the Windows 10
                                    // end-of-updates text.
                                    alert = LoadPack.StringFormat("Windows 10 ({0}) n'a plus de mise à jour à partir du 14 octobre 2025", VersionOs.NameOs(os));
                                    if (typeSante != null)
                                    {
                                        infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte sécurité"), alert, typeSante.Value, "Plus d'informations ?|?url=https://support.microsoft.com/fr-fr/help/13853/windows-lifecycle-fact-sheet", "_self"));
                                    }
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ContexteMetier.Logs.Error(ex);
                }
                // Reached even after an inner exception, so rows added before the failure keep
                // their numbers and the counter moves past them.
                cpt = MaCpt;
            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return infos;
        }

        /// <summary>
        /// Reports the replication backlog. On TLR it checks both the queue size and flagged
        /// errors; elsewhere only flagged errors, with a message asking for a synchronization.
        /// </summary>
        List<InfoSante> GetOperation(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> infos = new List<InfoSante>();
            try
            {
                int MaCpt = cpt;
                long lVal;

                if (ContexteMetier.IsTLR)
                {
                    try
                    {
                        // Counts every pending row in operations, whatever its flag.
                        lVal = Convert.ToInt64(ContexteMetier.SQLReader("select count(*) from operations"));
                        // More than 300,000 is reported, and 800,000 or more is danger. A queue of
                        // 500,000 gives a warning.
                        if (lVal > 300000)
                        {
                            infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte réplication"), string.Format("Votre système a trop d'opérations ({0}) dans la file d'attente", lVal), lVal >= 800000 ? TypeSante.danger : TypeSante.warning, "", "_self"));
                        }

                        // Rows with flag = 1 are counted as replication errors; any non-zero count
                        // is danger.
                        lVal = Convert.ToInt64(ContexteMetier.SQLReader("select count(*) from operations where flag = 1"));
                        if (lVal > 0)
                        {
                            infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte réplication"), string.Format("Votre système a ({0}) erreur(s) de réplication, Appeler la Hotline !", lVal), TypeSante.danger, "", "_self"));
                        }
                    }
                    catch (Exception ex)
                    {
                        ContexteMetier.Logs.Error(ex);
                    }
                }
                else
                {
                    // Outside TLR, any flagged operation gives a warning. A query failure here
                    // skips the inner catch and is logged by the outer one, and then the counter
                    // is not written back.
                    lVal = Convert.ToInt64(ContexteMetier.SQLReader("select count(*) from operations where flag = 1"));
                    if (lVal > 0)
                    {
                        infos.Add(new InfoSante(MaCpt++, LoadPack.Translate("Alerte réplication"), string.Format("Votre système doit être synchronisé pour corriger les erreurs de réplication, demander à votre siège.", lVal), TypeSante.warning, "", "_self"));
                    }
                }
                // Only this assignment hands the local numbering back to the caller.
                cpt = MaCpt;
            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return infos;
        }

        /// <summary>
        /// Prompts the user to switch receipts to e-mail when the ticket-mail option is off or no
        /// user e-mail is set. Before the fixed date in the code it is a warning, from then on
        /// danger.
        /// </summary>
        List<InfoSante> GetMail(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> Infos = new List<InfoSante>();
            try
            {
                if (ContexteMetier.UserParams.ProfilToken == null)
                    return Infos;
                // Command that opens the mail settings screen; its JSON goes after "?ta=" in the
                // link.
                DataCommandeUI dcui = new DataCommandeUI("mail", new string[] { "" });
                // Either condition triggers the row: the option is disabled, or the user e-mail is
                // an empty string.
                if (!ContexteMetier.UserParams.GetBool("OptionsTicketMailActif") || ContexteMetier.UserParams.GetString("usermail") == "")
                {
                    // The counter is advanced directly through the ref parameter instead of a
                    // local copy.
                    Infos.Add(new InfoSante(cpt++, LoadPack.Translate("Réglementations Écologiques"), LoadPack.StringFormat("Fin de l'impression et de la distribution systématique du ticket de caisse pour le 1er Aout 2023|Article L.541-15-10 du Code de l'environnement|Passer à l'envoi par e-mail !", ""), DateTime.Now < new DateTime(2023, 8, 1) ? TypeSante.warning : TypeSante.danger, "Paramétrer l'envoi des tickets par e-mail|?ta=" + dcui.JsonURL(), "_self"));
                }
            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return Infos;
        }

        /// <summary>
        /// Adds a danger row when the current store's record in the system cache has an empty
        /// e-mail address.
        /// </summary>
        List<InfoSante> GetEMailMagasin(ContexteMetier ContexteMetier, ref int cpt)
        {
            List<InfoSante> Infos = new List<InfoSante>();
            try
            {
                // The store is looked up by RepNoMagasin. An exception from the lookup is logged
                // and yields no row.
                if (ContexteMetier.UserParams.SystemCache.Magasins.GetByNo(ContexteMetier.RepNoMagasin, true).EMail == "")
                {
                    Infos.Add(new InfoSante(cpt++, LoadPack.Translate("Alerte paramètre"),
                        string.Format("L'adresse e-mail du magasin n'est pas renseignée."),
                        TypeSante.danger, "", "_self"));
                }
            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return Infos;
        }

        /// <summary>
        /// Compares the database server version with LoadPack.PostgreSQL_Conseillee and adds at
        /// most one row when the server is older. It needs ContexteReplicateur for the daemon's SQL
        /// pool.
        /// </summary>
        List<InfoSante> GetPostgres(ContexteReplicateur ContexteMetier, ref int cpt)
        {
            List<InfoSante> Infos = new List<InfoSante>();
            try
            {
                // Without a profile token no check is made.
                if (ContexteMetier.UserParams.ProfilToken == null)
                    return Infos;


                // The server version and host are both read from the daemon's shared connection
                // pool.
                RepGestionSQL.SqlConnectionsPool sqlPool = ContexteMetier.Daemon.SqlPool;
                // The version is compared as a whole, so any older minor release inside the same
                // major also triggers a row.
                if (sqlPool.VersionSGBDM < LoadPack.PostgreSQL_Conseillee)
                {
                    // A local database host with the same major version gets an actionable link to
                    // run the update; other cases fall through to the hotline message.
                    if (NetworkLayer.Comm.VNWNetworks.IsLocalMachine(sqlPool.DbURL.Host) && sqlPool.VersionSGBDM.Major == LoadPack.PostgreSQL_Conseillee.Major)
                    {
                        try
                        {
                            DataCommandeUI dcui = new DataCommandeUI("postegres", new string[] { "" });
                            // The severity and wording depend on whether the major versions match:
                            // same major gives a warning and the quick-update text, otherwise
                            // danger.
                            Infos.Add(new InfoSante(cpt++, LoadPack.Translate("Alerte sécurité"), LoadPack.StringFormat("Postgres doit être mis à jour." + (sqlPool.VersionSGBDM.Major == LoadPack.PostgreSQL_Conseillee.Major ? " La mise à jour sera rapide" : " La mise à jour peut prendre plus d'une heure. Veuillez la faire en fin de journée et n'éteignez pas votre machine"), ""), sqlPool.VersionSGBDM.Major == LoadPack.PostgreSQL_Conseillee.Major ? TypeSante.warning : TypeSante.danger, "Mettre à jour Postgres|?ta=" + dcui.JsonURL(), "_self"));
                            // Returns at once so the hotline row below is not added as well.
                            return Infos;
                        }
                        catch
                        {
                            return Infos;
                        }
                    }
                    try
                    {
                        // The same severity rule applies, but there is no link; the user is told
                        // to call support.
                        Infos.Add(new InfoSante(cpt++, LoadPack.Translate("Alerte sécurité"), LoadPack.StringFormat("Postgres doit être mis à jour. Contacter notre Hot-line pour la réaliser l'opération"), sqlPool.VersionSGBDM.Major == LoadPack.PostgreSQL_Conseillee.Major ? TypeSante.warning : TypeSante.danger, "", "_self"));
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return Infos;
        }

        /// <summary>
        /// Builds the update row from the result of GestionMiseAJour.IsMiseAjour, choosing between
        /// licence-blocked, in progress, scheduled soon, scheduled later, and simply available.
        /// </summary>
        private List<InfoSante> GetMiseAJour(RepGestionBase.ContexteReplicateur ContexteMetier, ref int cpt)
        {
            List<InfoSante> Infos = new List<InfoSante>();
            try
            {
                // IsMaJExiste and NextVersion together decide whether any row is produced.
                InfoMiseAJour im = new GestionMiseAJour().IsMiseAjour(ContexteMetier);
                if (im.IsMajExiste)
                {
                    // A pending update with no known next version gives no row.
                    if (im.NextVersion == null)
                        return Infos;
                    // The wanted version comes from the stored update parameters and can be null;
                    // that selects the plain availability row further down.
                    im.WantedVer = GestionMiseAJour.GetVersion(im.ParamMajPolaris.VersionWanted);
                    TypeSante typeSante = TypeSante.warning;
                    string title = LoadPack.Translate("Une mise à jour de Polaris est disponible");
                    // A jump to a new major version is marked danger and titled as mandatory;
                    // minor updates stay at warning.
                    if (LoadPack.ProductVersion.Major < im.NextVersion.Major)
                    {
                        typeSante = TypeSante.danger;
                        title = LoadPack.Translate("Une mise à jour du Polaris pour la NF525 est disponible, cette mise à jour est obligatoire");

                    }
                    // The default changelog link runs from the installed version to NextVersion;
                    // it is rebuilt below for a scheduled target.
                    string webLink = $"Ce que cela change ?|?url=https://updates.example/licence-validation/changelog.php?from={LoadPack.ProductVersion.ToString()}&to={im.NextVersion.ToString()}";

                    // When the next major version is above the licence's release number, the
                    // update cannot be installed locally, and the user is pointed to their
                    // reseller.
                    if (im.NextVersion.Major > ContexteMetier.IOLicence.ReleaseInt)
                    {
                        Infos.Add(new InfoSante(cpt++, title, LoadPack.Translate("contactez votre revendeur pour l'installer"), typeSante, "", "_self"));
                    }
                    else if (im.WantedVer != null)
                    {
                        // A missing schedule date is normalised to DateTime.MaxValue, which is
                        // then handled as "not scheduled".
                        if (im.ParamMajPolaris.DateWanted == null)
                            im.ParamMajPolaris.DateWanted = DateTime.MaxValue;

                        // DateTime.MinValue together with a wanted version newer than the
                        // installed one means the update is already running, so the row warns not
                        // to switch the machine off.
                        if (im.ParamMajPolaris.DateWanted == DateTime.MinValue && im.WantedVer > LoadPack.ProductVersion)
                        {
                            Infos.Add(new InfoSante(cpt++, LoadPack.Translate("Ne pas éteindre l'ordinateur").ToUpper(), LoadPack.StringFormat("La mise à jour à la version {0} est en cours...", LoadPack.VersionToString(im.WantedVer)), TypeSante.danger, webLink, "_self"));
                        }
                        else if (im.ParamMajPolaris.DateWanted == DateTime.MaxValue)
                        {
                            // Unscheduled: a row is added only when the version to install differs
                            // from the wanted version.
                            if (im.VersionToInstall != im.ParamMajPolaris.VersionWanted)
                                Infos.Add(new InfoSante(cpt++, title, "Polaris version : " + LoadPack.VersionToString(im.WantedVer), typeSante, webLink, "_self"));
                        }
                        else if (im.ParamMajPolaris.DateWanted != DateTime.MaxValue && im.WantedVer > LoadPack.ProductVersion)
                        {
                            webLink = $"Ce que cela change ?|?url=https://updates.example/licence-validation/changelog.php?from={LoadPack.ProductVersion.ToString()}&to={im.WantedVer.ToString()}";

                            // The stored schedule is taken as UTC before comparing with UtcNow;
                            // the message shows it in local time.
                            DateTime WantedUTC = DateTime.SpecifyKind(im.ParamMajPolaris.DateWanted.Value, DateTimeKind.Utc);
                            // Less than 24 hours away, or less than 48 hours when the scheduled
                            // day is a Saturday, counts as imminent. A Saturday slot 36 hours
                            // ahead gives the danger row; a Tuesday slot 36 hours ahead gives the
                            // pending row.
                            if ((WantedUTC - DateTime.UtcNow).TotalHours < 24
                              || (WantedUTC - DateTime.UtcNow).TotalHours < 48 && WantedUTC.DayOfWeek == DayOfWeek.Saturday)
                            {
                                // The message names the planned time, the profile that scheduled
                                // it (looked up by NoProfil) and the target version.
                                Infos.Add(new InfoSante(cpt++, LoadPack.Translate("Ne pas éteindre l'ordinateur").ToUpper(), LoadPack.StringFormat("La mise à jour de Polaris {2} a été planifiée le {0} par {1}", WantedUTC.ToLocalTime().ToString("dd/MM/yyyy à HH:mm"), ContexteMetier.UserParams.SystemCache.Profils.GetByNo(im.ParamMajPolaris.NoProfil, true).Nom, LoadPack.VersionToString(im.WantedVer)), TypeSante.danger, webLink, "_self"));
                            }
                            else
                            {
                                // A more distant schedule is shown as success, since the update is
                                // already planned.
                                Infos.Add(new InfoSante(cpt++, LoadPack.Translate("Mise à jour en attente"), LoadPack.StringFormat("La mise à jour de Polaris {2} a été planifiée le {0} par {1}", WantedUTC.ToLocalTime().ToString("dd/MM/yyyy à HH:mm"), ContexteMetier.UserParams.SystemCache.Profils.GetByNo(im.ParamMajPolaris.NoProfil, true).Nom, LoadPack.VersionToString(im.WantedVer)), TypeSante.success, webLink, "_self"));
                            }
                        }
                        else
                        {
                            // Reached when a schedule date exists but the wanted version is not
                            // newer than the installed one; it falls back to advertising
                            // NextVersion.
                            Infos.Add(new InfoSante(cpt++, title, "Polaris version : " + LoadPack.VersionToString(im.NextVersion), typeSante, webLink, "_self"));
                        }

                    }
                    else
                    {
                        // With no wanted version on record, the row only advertises NextVersion,
                        // using the severity and title chosen above.
                        Infos.Add(new InfoSante(cpt++, title, "Polaris version : " + LoadPack.VersionToString(im.NextVersion), typeSante, webLink, "_self"));
                    }
                }

            }
            catch (Exception ex)
            {
                ContexteMetier.Logs.Error(ex);
            }
            return Infos;
        }
    }
}
