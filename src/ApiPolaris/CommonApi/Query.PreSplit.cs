/*
 * Computes how stock received on preparation tables ("tableprepare") is pre-split across shops,
 * and handles related order endpoints. PostPreEclatement first creates a tmpmodele for each
 * critmod on the requested tables that lacks one and sends these to the replicator as one batch.
 * It then reads every live tmpmodele of those critmods, from oldest to newest. For each one it
 * deducts quantities already ordered in earlier preparations, shares the remaining delivered stock
 * among the chosen shops one unit at a time, and writes the recomputed model JSON back through the
 * replicator. The stock counters and the earlier-order counters live outside the row callback, so
 * all models in one call draw from the same pools. PostModelePreEclatement creates a single
 * tmpmodele and returns its number, and the last two endpoints pass order cancellation and
 * completion checks to the stock movement layer.
 */
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using ApiPolaris.CommonApi.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TemplateObjet;
using TemplateObjet.SystemCaches;
using WebServiceCore.RestApi;
using static piu_Referencier.Importateur.IModeleNew;
using RepCommon.Constantes;

namespace ApiPolaris.CommonApi
{
    public partial class Query : IRestAPI 
    {
        /// <summary>
        /// Returns the collected messages, which are empty unless a stored model could not be
        /// parsed. Failures roll back the context and are rethrown.
        /// </summary>
        [RestApi]
        [RestApiDoc("Calculez l'éclatement sur réceptions")]
        [return: RestApiDoc("Erreur")]
        public string PostPreEclatement(
            ContexteReplicateur ctx,
            WebServiceSession session,
            [RestApiParam(Location = ParamLocation.JsonBody)]
            [RestApiDoc("StucturrCde de référence")]
            StructureCde structureCde,
            [RestApiDoc("Numéro de référence, 0 = commande, 1 = éclatement")]
            int type = 0)
        {
            // Remaining stock per article key, shared by every tmpmodele row of the call. Each key
            // is seeded once from stockcol and lowered as units are handed out, so models read
            // earlier take stock before later ones.
            Dictionary<string, int> dicstockmax = new Dictionary<string, int>();
            // Quantities already ordered in earlier preparations, keyed "shopcode-size-critmod".
            // Each QtePreDejaEcla taken from it is subtracted, so several tmpmodeles of one
            // critmod share a single pool.
            Dictionary<string, int> dicEclat = new Dictionary<string, int>();
            // This store is used to load critmods and to limit the stock query to its articles.
            // The first entry of NoMagasins, when present, replaces the context's store.
            long noMagasin = Convert.ToInt64(ctx.RepNoMagasin);
            if (structureCde != null && structureCde.NoMagasins != null && structureCde.NoMagasins.Length > 0)
                noMagasin = structureCde.NoMagasins[0];
            // Only the fallback for an unreadable model JSON writes here on the normal path, so
            // the result is usually an empty string.
            StringBuilder sb = new StringBuilder();
            try
            {
                // With no structure or no tableprepare numbers, nothing is read or sent and the
                // method returns an empty string.
                if (structureCde != null && structureCde.NoTablePrepares != null && structureCde.NoTablePrepares.Length > 0)
                {
                    List<long> noCritmods = new List<long>();
                    // Critmods that have no pending tmpmodele yet for the table's period. Only
                    // these get a new one.
                    List<infoEclatement> listcritsansEclatement = new List<infoEclatement>();
                    List<infoEclatement> listcrit = new List<infoEclatement>();
                    // Critmods whose FullEclat choice has already been fixed during this call. The
                    // set is shared across the rows of the second query and read together with
                    // each row's rank.
                    HashSet<long> noCritmodSet = new HashSet<long>();
                    // One row per tableprepare and critmod. It carries the supplier (the lowest
                    // supplier number linked to the model's brand), the tag, and the table's
                    // collection. Column 2 is the earliest non-quarantined tmpmodele of the
                    // critmod whose collection starts no earlier than the table's collection. Null
                    // there means the critmod has no pending split for that period yet. Column 3
                    // is a constant and is not read.
                    ctx.SQLReader($@"SELECT distinct t.no_tableprepare as no, e.no_critmod, (
                                SELECT tm.no_critmod FROM tmpmodele As tm LEFT JOIN collection as tco USING(no_collection) WHERE e.no_critmod = tm.no_critmod and tm.quarantaine = 0 and  tco.date_debut  >= co.date_debut 
                                ORDER BY  tco.date_debut LIMIT 1
                                ) , 0, f.nom, f.no_fournisseur, t.tag, co.libelle, co.no_collection
                                FROM tableprepare as t
                                LEFT JOIN entmvt as em USING(tag)
                                LEFT JOIN collection AS co USING(no_collection)
                                LEFT JOIN tablepreparecritmod AS e USING(no_tableprepare)
								LEFT JOIN critmod as c USING(no_critmod)
                                LEFT JOIN modele AS m USING(no_modele)
                                LEFT JOIN fournisseur AS f on(f.no_fournisseur = (SELECT no_fournisseur FROM lienfourmarque as fm WHERE fm.no_marque = m.no_marque ORDER BY no_fournisseur limit 1))
                                WHERE  no_tableprepare IN({StringSQL.GenerationIN(structureCde.NoTablePrepares)}) and t.quarantaine = 0",
                        (data) =>
                        {
                            long no_critmod = data.DataReader.GetInt64(1);
                            long? NoNouveauCritmod = null;
                            if (!data.DataReader.IsDBNull(2))
                                NoNouveauCritmod = data.DataReader.GetInt64(2);
                            long noCollection = data.DataReader.GetInt64(8);
                            infoEclatement a = new infoEclatement()
                            {
                                NoCritmod = no_critmod,
                                NoMagasin = noMagasin,
                                Tag = data.DataReader.GetString(6),
                                Fournisseur = new GroupRef() { LibelleFourn = data.DataReader.GetString(4), LibellePolaris = data.DataReader.GetString(4), No = data.DataReader.GetInt64(5) },
                                Collection = new GroupRef() { LibelleFourn = data.DataReader.GetString(7), LibellePolaris = data.DataReader.GetString(7), No = data.DataReader.GetInt64(8) },
                            };
                            // Only critmods without a tmpmodele are queued for creation. Every
                            // critmod, with or without one, still goes into noCritmods so the
                            // second query covers both new and existing tmpmodeles.
                            if (!NoNouveauCritmod.HasValue)
                                listcritsansEclatement.Add(a);
                            listcrit.Add(a);
                            noCritmods.Add(no_critmod);
                        });
                    // Creation instructions are collected and sent to the replicator in one
                    // high-priority batch before the stock pass starts. The batch is sent even
                    // when no critmod needed a new tmpmodele.
                    Instructions i = new Instructions();
                    foreach (infoEclatement info in listcritsansEclatement)
                    {
                        // A critmod or store number of 0 is skipped, and no tmpmodele is built for
                        // it.
                        if (info.NoCritmod != 0 && info.NoMagasin != 0)
                        {
                            // The critmod is loaded for the chosen store, and the table's
                            // collection replaces the loaded one. The supplier and the current
                            // user name go into the insert instruction.
                            StructureModele a = piu_Referencier.Importateur.IModeleNew.LoadCritmod(ctx, info.NoCritmod, info.NoMagasin);
                            a.Collection = info.Collection;
                            i.Add(piu_Referencier.Importateur.IModeleNew.InstTmpModele(ctx, a, info.Fournisseur, ctx.UserParams.Username));
                        }
                    }
                    //Envoi au réplicateur
                    ctx.SendToReplicateur(100, i, Constantes.RepPriorities.HIGH, Constantes.JobTypes.MODIF);

                    //infomodeles
                    using (ContexteMetier ctxw = ctx.GetNewConnexion())
                    {
                        //1er requete, on calcul la quantité max
                        ctxw.SQLReader($@"SELECT distinct
                        t.no_tmpmodele as no,

                        (SELECT
                        json_agg(json_build_object('stock', greatest(
                        COALESCE((SELECT SUM(d.qt_liv) FROM detmvt as d 
                                  LEFT JOIN ligmvt as l USING(no_ligmvt) 
                                  LEFT JOIN entmvt as _et USING(no_entmvt) 
                                  LEFT JOIN tableprepare as _tp ON(_tp.tag = _et.tag) 
                                  WHERE _et.annulation = false and _et.quarantaine = 0 and d.no_article = a.no_article and d.t_flag_type < 255 and _tp.no_tableprepare IN({StringSQL.GenerationIN(structureCde.NoTablePrepares)})), 0)     
                        , 0), 
                        
                        'stockcol', greatest(
                        COALESCE((SELECT SUM(d.qt_liv) FROM detmvt as d 
								  LEFT JOIN ligmvt as l USING(no_ligmvt) 
								  LEFT JOIN entmvt as _et USING(no_entmvt) 
								  LEFT JOIN tableprepare as _tp ON(_tp.tag = _et.tag) 
								  WHERE _et.no_collection = t.no_collection and _et.annulation = false and _et.quarantaine = 0 and d.no_article = a.no_article and d.t_flag_type < 255 and _tp.no_tableprepare IN({StringSQL.GenerationIN(structureCde.NoTablePrepares)})), 0)     
                        , 0),

                        'nbcol', 
                        COALESCE((SELECT count(distinct _et.no_collection) FROM detmvt as d 
                                  LEFT JOIN ligmvt as l USING(no_ligmvt) 
                                  LEFT JOIN entmvt as _et USING(no_entmvt) 
                                  LEFT JOIN tableprepare as _tp ON(_tp.tag = _et.tag) 
                                  WHERE _et.annulation = false and _et.quarantaine = 0 and d.no_article = a.no_article and d.t_flag_type < 255 and _tp.no_tableprepare IN({StringSQL.GenerationIN(structureCde.NoTablePrepares)})), 0)     
                        , 

                        'libelle', lt.libelle, 'no_article', a.no_article, 'no_critmod', a.no_critmod
                        ))::varchar

                        FROM critmod as c1
                        LEFT JOIN article as a USING(no_critmod)
                        LEFT JOIN libtaille as lt USING(no_libtaille)
                        WHERE no_magasin IN({noMagasin}) and c1.no_critmod = c.no_critmod
                        ) as stocks,

                        t.modele as modelejson,
                        t.no_critmod, col.no_collection,
                        col.date_debut, jsonmodele.dateprecde,
                        RANK() OVER (
                            PARTITION BY c.no_critmod
                            ORDER BY col.date_debut desc, jsonmodele.dateprecde desc
                        ) as rank

                        FROM tmpmodele as t
                        LEFT JOIN LATERAL jsonb_to_record(t.modele) AS jsonmodele(dateprecde text) ON true
                        LEFT JOIN collection as col USING(no_collection)
                        LEFT JOIN critmod as c USING (no_critmod)

                        WHERE t.no_critmod IN({StringSQL.GenerationIN(noCritmods)}) and t.quarantaine = 0 ORDER BY col.date_debut, jsonmodele.dateprecde",
                            (data) =>
                            {
                                // Each row is one live tmpmodele of the collected critmods. Column
                                // 1 is a JSON array with one entry per article of the critmod in
                                // the chosen store. In it, stock sums delivered qt_liv on
                                // non-cancelled, non-quarantined movements tagged by the requested
                                // tables (floored at 0), stockcol applies the same sum to the
                                // tmpmodele's collection only, and nbcol counts the distinct
                                // collections seen. Rank 1 marks, per critmod, the latest
                                // collection start, then the latest dateprecde. A null array, when
                                // no article row exists for that store, skips the row.
                                if (data.DataReader.IsDBNull(1)) return;
                                long no_tmpmodele = data.DataReader.GetInt64(0);
                                string strStocks = data.DataReader.GetString(1);
                                string json = data.DataReader.GetString(2);
                                long no_critmod = data.DataReader.GetInt64(3);
                                long no_collection = data.DataReader.GetInt64(4);
                                long rank = data.DataReader.GetInt64(7);
                                StructureModele structureres = null;
                                // If the stored JSON cannot be read, the tmpmodele number is
                                // logged and the model is rebuilt from the critmod for the
                                // context's store. The tmpmodele number is restored so the final
                                // update still targets the same row.
                                try
                                {
                                    structureres = SerializableJSON<StructureModele>.LoadFromJSON(json);
                                }
                                catch
                                {
                                    sb.AppendLine("Format de la structure modèle incompréhensibles : " + no_tmpmodele);
                                    structureres = piu_Referencier.Importateur.IModeleNew.LoadCritmod(ctx, no_critmod, Convert.ToInt64(ctx.RepNoMagasin), new StructureModele());
                                    structureres.NoTmpModele = no_tmpmodele;
                                }
                                // Recupération des tailles à éclater
                                StructStock[] stocks = SerializableJSON<StructStock[]>.LoadFromJSON(strStocks);
                                // Stock entries merged by exact size label. The first entry object
                                // is kept, and later entries with the same label add their
                                // counters to it.
                                Dictionary<string, StructStock> dicTaille = new Dictionary<string, StructStock>();
                                // Lower-cased model size labels, keeping the first size on
                                // duplicates. It is used only to spot stock sizes that the model
                                // lacks.
                                Dictionary<string, structureTaille> dicTailleStructure = new Dictionary<string, structureTaille>();
                                // Sizes found in stock but missing from the model. At 210 they are
                                // placed ahead of the model's own sizes.
                                List<structureTaille> lstStructureTaille = new List<structureTaille>();
                                foreach (structureTaille taille in structureres.Tailles)
                                {
                                    if (!dicTailleStructure.ContainsKey(taille.Taille.ToLower()))
                                        dicTailleStructure.Add(taille.Taille.ToLower(), taille);
                                }
                                foreach (StructStock stock in stocks)
                                {
                                    // With nbcol at 0 or 1, the article was seen in at most one
                                    // collection, so the full stock is used as collection stock.
                                    // For example, stock 10 with stockcol 0 becomes stockcol 10.
                                    if (stock.nbcol <= 1)
                                    {
                                        stock.stockcol = stock.stock;
                                    }
                                    // For example, two articles both labelled "M" with stockcol 4
                                    // and 3 leave the "M" entry with stockcol 7.
                                    if (dicTaille.ContainsKey(stock.libelle))
                                    {
                                        dicTaille[stock.libelle].stockcol += stock.stockcol;
                                        dicTaille[stock.libelle].stock += stock.stock;
                                    }
                                    else
                                    {
                                        dicTaille.Add(stock.libelle, stock);
                                    }
                                    // A stock size missing from the model, compared
                                    // case-insensitively, becomes a new size. Its label comes from
                                    // the article and its supplier label from dispotaille. If the
                                    // lookup returns several rows the last one wins, and if it
                                    // returns none the fields stay unset.
                                    if (!dicTailleStructure.ContainsKey(stock.libelle.ToLower()))
                                    {
                                        structureTaille nouvelleTaille = new structureTaille();
                                        ctx.SQLReader($@"SELECT
                                        lt.libelle, dt.libellefour as dispotaille
                                        FROM article as a 
                                        LEFT JOIN libtaille as lt USING(no_libtaille)
                                        LEFT JOIN dispotaille as dt USING(no_libtaille)
                                        
                                        WHERE a.no_article = {stock.no_article}", (data2) =>
                                        {
                                            nouvelleTaille.Taille = data2.DataReader.GetString(0);
                                            nouvelleTaille.TailleFour = data2.DataReader.GetString(1);
                                        });
                                        lstStructureTaille.Add(nouvelleTaille);
                                    }
                                }
                                lstStructureTaille.AddRange(structureres.Tailles);
                                // The model's size array now holds the new sizes first, then the
                                // original ones.
                                structureres.Tailles = lstStructureTaille.ToArray();
                                //préparation de l'éclatement par différents daimant
                                bool enable_eclat_encours = true;
                                foreach (structureTaille taille in structureres.Tailles)
                                {
                                    // The match here is case-sensitive, so only sizes whose label
                                    // exactly equals a stock label are split. Other sizes keep
                                    // their shop quantities unchanged.
                                    if (dicTaille.ContainsKey(taille.Taille))
                                    {
                                        var a = dicTaille[taille.Taille].no_article ?? 0;
                                        // Example: article 512 seen in two collections, with
                                        // collection 7, gives the key "512-7". When nbcol is 0, the
                                        // key is "512".
                                        string tailleclef = a.ToString() + (dicTaille[taille.Taille].nbcol < 1 ? "" : "-" + no_collection.ToString());
                                        // The key is seeded only the first time it is seen in this
                                        // call, so a later tmpmodele of the same article continues
                                        // from whatever stock is left.
                                        if (!dicstockmax.ContainsKey(tailleclef))
                                        {
                                            dicstockmax.Add(tailleclef, dicTaille[taille.Taille].stockcol);
                                        }
                                        Dictionary<int, int> res = new Dictionary<int, int>();
                                        // Sums qt_cde per shop code on type-32 movements for any
                                        // article sharing this article's critmod and size. The
                                        // source tables must contain this critmod, be numbered
                                        // below every requested table, and share a collection with
                                        // the requested tables.
                                        ctx.SQLReader($@"SELECT m.code_magasin, SUM(d.qt_cde)::int
                                                    FROM mvtdet as d 
                                                    LEFT JOIN article as a USING(no_article) 
                                                    LEFT JOIN mvtlig as l USING(no_mvtlig) 
                                                    LEFT JOIN mvtmagasin as _et USING(no_mvtmagasin) 
                                                    LEFT JOIN magasin as m ON (m.no_magasin = _et.no_magasinlien) 
                                                    LEFT JOIN tableprepare as _tp ON(_tp.tag = _et.tag) 
                                                    WHERE _et.annulation = false and _et.quarantaine = 0 and (a.no_critmod, a.no_libtaille) IN(SELECT a1.no_critmod, a1.no_libtaille FROM article as a1 WHERE a1.no_article = {dicTaille[taille.Taille].no_article}) and _et.typeent = 32 
                                                        and _tp.no_tableprepare IN(
                                                        SELECT no_tableprepare FROM tableprepare as tp LEFT JOIN tablepreparecritmod as tpc USING(no_tableprepare)
                                                        LEFT JOIN entmvt as e1 ON(e1.tag = tp.tag)
                                                        WHERE tpc.no_critmod = {dicTaille[taille.Taille].no_critmod} and tp.no_tableprepare < ALL(ARRAY[{StringSQL.GenerationIN(structureCde.NoTablePrepares)}]) and e1.no_collection IN( 
                                                        SELECT e.no_collection FROM tableprepare as tp LEFT JOIN entmvt as e ON(e.tag = tp.tag) WHERE tp.no_tableprepare IN({StringSQL.GenerationIN(structureCde.NoTablePrepares)}) and e.annulation = false and e.quarantaine = 0     
                                                        )
                                                    ) GROUP BY m.code_magasin",
                                                    (data2) =>
                                                    {
                                                        int codeMagasin = data2.DataReader.GetInt32(0);
                                                        string key = $"{codeMagasin}-{taille.Taille}-{no_critmod}";
                                                        // A shop's earlier lines are summed by the query. The
                                                        // key is seeded once, so later rows keep what is left.
                                                        if (!dicEclat.ContainsKey(key))
                                                            dicEclat.Add(key, data2.DataReader.GetInt32(1));
                                                    });
                                        // Units handed out so far per shop code for this size.
                                        // QtePreEcla mirrors it as it grows, and it is rebuilt for
                                        // each size.
                                        Dictionary<int, int> stockdejaencours = new Dictionary<int, int>();
                                        bool no_eclatencours = false;
                                        List<CdeMagasin> cdemagasins = new List<CdeMagasin>();
                                        // The list is new but holds the same CdeMagasin objects,
                                        // so every change lands in the model. Sorting it does not
                                        // reorder the model's own list.
                                        cdemagasins.AddRange(taille.CdeMagasins);
                                        foreach (CdeMagasin cdemagasin in cdemagasins)
                                        {
                                            Magasin magcahce = ctx.UserParams.SystemCache.Magasins.GetByCode(cdemagasin.CodeMagasin);
                                            if (magcahce != null)
                                            {
                                                // An order of -1 means the shop has none, so it gets
                                                // its store order plus 1000 (store order 3 gives
                                                // 1003). This places it after shops whose explicit
                                                // order is lower, while keeping store order among
                                                // such shops.
                                                if (cdemagasin.OrderEclatement == -1)
                                                {
                                                    cdemagasin.OrderEclatement = magcahce.OrdreMagasin + 1000; // On met une valeur max pour ceux qui n'ont pas d'ordre
                                                }
                                            }
                                        }
                                        // Shops missing from the cache keep their order value, and
                                        // every later loop skips them.
                                        cdemagasins.Sort((x, y) => x.OrderEclatement.CompareTo(y.OrderEclatement));
                                        foreach (CdeMagasin cdemagasin in cdemagasins)
                                        {
                                            Magasin magcahce = ctx.UserParams.SystemCache.Magasins.GetByCode(cdemagasin.CodeMagasin);
                                            if (magcahce != null)
                                            {
                                                string keyori = $"{cdemagasin.CodeMagasin}-{taille.Taille}-{no_critmod}";
                                                // Quantité déjà en attente
                                                if (dicEclat.ContainsKey(keyori))
                                                {
                                                    // For example, 5 already ordered for the key and
                                                    // QteEcla 3 give QtePreDejaEcla 3, leaving 2 for the
                                                    // next tmpmodele of the same critmod. A null QteEcla
                                                    // counts as 0.
                                                    int res2 = Math.Min(dicEclat[keyori], cdemagasin.QteEcla ?? 0);
                                                    cdemagasin.QtePreDejaEcla = res2;
                                                    dicEclat[keyori] -= res2;
                                                }
                                                else
                                                {
                                                    cdemagasin.QtePreDejaEcla = 0;
                                                }
                                                // Eclatement par magasin
                                                if (structureCde.NoMagasinsEclat.Contains(magcahce.No))
                                                {
                                                    // A quantity found in res for the shop counts as
                                                    // already pre-split. It is taken from the shared
                                                    // stock and seeds stockdejaencours, so the
                                                    // distribution loop only adds what is still missing.
                                                    if (res.ContainsKey(cdemagasin.CodeMagasin))
                                                    {
                                                        cdemagasin.Existe = true;
                                                        cdemagasin.QtePreEcla = res[cdemagasin.CodeMagasin];
                                                        dicstockmax[tailleclef] -= cdemagasin.QtePreEcla;
                                                        if (!stockdejaencours.ContainsKey(cdemagasin.CodeMagasin))
                                                        {
                                                            stockdejaencours.Add(cdemagasin.CodeMagasin, cdemagasin.QtePreEcla);
                                                        }
                                                        //Existe deja dans la précommande
                                                    }
                                                    else
                                                    {
                                                        cdemagasin.Existe = false;
                                                        cdemagasin.QtePreEcla = 0;
                                                        //N'existe pas dans la pré commande
                                                    }
                                                }
                                                else
                                                {
                                                    // si le magasin n'est pas dans la liste des magasins à éclater mais qu'une quantité est déjà en pré commande
                                                    // il faut la déranger sur les magasins où l'on éclate
                                                    if (res.ContainsKey(cdemagasin.CodeMagasin))
                                                    {
                                                        cdemagasin.Existe = true;
                                                        cdemagasin.QtePreEcla = 0;
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        cdemagasin.Existe = false;
                                                        cdemagasin.QtePreEcla = 0;
                                                    }
                                                }
                                            }
                                        }
                                        // Any known shop whose QteEcla still exceeds
                                        // QtePreDejaEcla clears the flag. The flag therefore
                                        // survives only when earlier orders cover every shop of
                                        // every matched size.
                                        foreach (CdeMagasin cdemagasin in cdemagasins)
                                        {
                                            if (ctx.UserParams.SystemCache.Magasins.GetByCode(cdemagasin.CodeMagasin) == null) continue;
                                            if (Math.Max((cdemagasin.QteEcla ?? 0) - cdemagasin.QtePreDejaEcla, 0) > 0)
                                            {
                                                enable_eclat_encours = false;
                                                break;
                                            }
                                        }
                                        // A size with one shop or none never counts as fully
                                        // split.
                                        if (cdemagasins.Count <= 1)
                                            enable_eclat_encours = false;
                                        // Hands out stock round-robin, one unit per eligible shop
                                        // per pass, until a pass hands out nothing or the stock
                                        // runs out. For example, with stock 5 and shop A needing 4
                                        // then B needing 2: pass 1 gives A1 B1, pass 2 gives A2
                                        // B2, and pass 3 gives A3, leaving stock 0, so A gets 3
                                        // and B gets 2.
                                        do
                                        {
                                            no_eclatencours = false;
                                            foreach (CdeMagasin cdemagasin in cdemagasins)
                                            {
                                                Magasin magcahce = ctx.UserParams.SystemCache.Magasins.GetByCode(cdemagasin.CodeMagasin);
                                                if (magcahce != null)
                                                {
                                                    if (structureCde.NoMagasinsEclat.Contains(magcahce.No))
                                                    {
                                                        if (!stockdejaencours.ContainsKey(cdemagasin.CodeMagasin))
                                                        {
                                                            stockdejaencours.Add(cdemagasin.CodeMagasin, 0);
                                                        }
                                                        // A shop's need is QteEcla minus QtePreDejaEcla,
                                                        // floored at 0. A shop takes a unit only while its
                                                        // allotment is below that need and the shared stock
                                                        // for the key is still positive.
                                                        if (Math.Max((cdemagasin.QteEcla ?? 0) - cdemagasin.QtePreDejaEcla, 0) - stockdejaencours[cdemagasin.CodeMagasin] > 0 && dicstockmax[tailleclef] > 0)
                                                        {
                                                            no_eclatencours = true;
                                                            stockdejaencours[cdemagasin.CodeMagasin]++;
                                                            cdemagasin.QtePreEcla = stockdejaencours[cdemagasin.CodeMagasin];
                                                            dicstockmax[tailleclef]--;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        while (no_eclatencours && dicstockmax[tailleclef] > 0);
                                    }
                                }
                                // A critmod whose model is not fully split is recorded, so a later
                                // rank-1 row of the same critmod keeps its own flag.
                                if (!enable_eclat_encours && !noCritmodSet.Contains(structureres.No_CritMod ?? 0))
                                {
                                    noCritmodSet.Add(structureres.No_CritMod ?? 0);
                                }
                                // Rows arrive oldest first, so a critmod's rank-1 row normally
                                // comes after its other rows. A fully split rank-1 row is turned
                                // off when no earlier model of its critmod was recorded. So with a
                                // single tmpmodele, FullEclat always ends false, and the critmod
                                // is recorded either way.
                                if (rank == 1 && !noCritmodSet.Contains(structureres.No_CritMod ?? 0) && enable_eclat_encours)
                                { 
                                    enable_eclat_encours = false;
                                    noCritmodSet.Add(structureres.No_CritMod ?? 0);
                                }
                                // CalculCde runs after FullEclat and all shop quantities are set,
                                // so its computation sees the final split.
                                structureres.FullEclat = enable_eclat_encours;
                                // Each tmpmodele is written back on its own, as a high-priority
                                // replicator job carrying the new JSON and the current time.
                                structureres.CalculCde();
                                // On push le résultat du calcul avec le débordement
                                ctx.SendToReplicateur(new InsUpdateMagic("tmpmodele", new Field[] { new Field("modele", structureres.ToJSON()), new Field("dateModification", StringSQL.FormatSQLDateTime(DateTime.Now)) }, no_tmpmodele), Constantes.RepPriorities.HIGH, Constantes.JobTypes.MODIF);
                            });

                    }
                }
            }
            catch (Exception ex)
            {
                // The context is rolled back and the messages are appended, but the exception is
                // rethrown, so the caller gets the exception rather than the text.
                ctx.RollBack();
                sb.AppendLine("Erreur lors de l'importation");
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.Source);
                throw ex;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates a pending split (tmpmodele) for the given critmods and applies an optional
        /// property to the model or to the critmod. Returns the number of the new tmpmodele, empty
        /// when none is created.
        /// </summary>
        [RestApi]
        [RestApiDoc("Ajoute un modèle à l'éclatement")]
        [return: RestApiDoc("numéro de tableprepare")]
        public string PostModelePreEclatement(
                ContexteReplicateur ctx,
                WebServiceSession session,
                [RestApiParam(Location = ParamLocation.JsonBody)]
                [RestApiDoc("Critmods à ajouter")]
                StructureCritmod structureCritmod)
        {
            // Uses the same store rule as PostPreEclatement: the first listed store replaces the
            // context's store.
            long noMagasin = Convert.ToInt64(ctx.RepNoMagasin);
            if (structureCritmod.NoMagasins != null && structureCritmod.NoMagasins.Length > 0)
                noMagasin = structureCritmod.NoMagasins[0];
            // Stays null unless the replicator returns exactly one generated value.
            long? noTmpModele = null ;
            StringBuilder sb = new StringBuilder();
            try
            {
                List<infoEclatement> listcritsansEclatement = new List<infoEclatement>();
                // ORDER BY no_fournisseur with LIMIT 1 keeps at most one row, so only the critmod
                // with the lowest supplier number is considered. In PostgreSQL's ascending order,
                // null suppliers come last.
                ctx.SQLReader($@"SELECT distinct c.no_critmod, tm.no_critmod, f.nom, f.no_fournisseur
                                FROM critmod as c
                                LEFT JOIN modele AS m USING(no_modele)
                                LEFT JOIN fournisseur AS f on(f.no_fournisseur = (SELECT no_fournisseur FROM lienfourmarque as fm WHERE fm.no_marque = m.no_marque ORDER BY no_fournisseur limit 1))
                                LEFT JOIN tmpmodele As tm ON(tm.no_critmod = c.no_critmod and tm.quarantaine = 0)  
                                WHERE c.no_critmod IN({StringSQL.GenerationIN(structureCritmod.NoCritmods)}) ORDER BY no_fournisseur LIMIT 1",
                    (data) =>
                    {
                        long no_critmod = data.DataReader.GetInt64(0);
                        long? NoNouveauCritmod = null;
                        // A critmod that already has a tmpmodele is not added again.
                        if (!data.DataReader.IsDBNull(1))
                            NoNouveauCritmod = data.DataReader.GetInt64(1);
                        infoEclatement a = new infoEclatement()
                        {
                            NoCritmod = no_critmod,
                            NoMagasin = noMagasin,
                            Fournisseur = new GroupRef() { LibelleFourn = data.DataReader.GetString(2), LibellePolaris = data.DataReader.GetString(2), No = data.DataReader.GetInt64(3) },
                        };
                        if (!NoNouveauCritmod.HasValue)
                            listcritsansEclatement.Add(a);
                    });
                // A null isModele applies no property. True writes to ProprieteModele and false
                // writes to ProprieteCritmod at the 0-based index.
                bool? isModele = null;
                int index = 0;
                if (structureCritmod.ProprieteListe != null && structureCritmod.ProprieteListe != "")
                {
                    try
                    {
                        // Takes the part after the first '-'. Its second character picks the
                        // target and the digits from the third character give a 1-based index. For
                        // example, "p-xm2" gives part "xm2", which is a model property at index 1.
                        // Any parse failure resets isModele to null.
                        string proprietedata = structureCritmod.ProprieteListe.Split('-')[1];
                        if (proprietedata[1] == 'c')
                        {
                            isModele = false;
                            index = Convert.ToInt32(proprietedata.Substring(2)) - 1;
                        }
                        else if (proprietedata[1] == 'm')
                        {
                            isModele = true;
                            index = Convert.ToInt32(proprietedata.Substring(2)) - 1;
                        }
                    }
                    catch { isModele = null; }
                }
                // Only the first critmod with non-zero numbers is handled. Both exits from this
                // branch break out of the loop.
                foreach (infoEclatement info in listcritsansEclatement)
                {
                    if (info.NoCritmod != 0 && info.NoMagasin != 0)
                    {
                        StructureModele a = piu_Referencier.Importateur.IModeleNew.LoadCritmod(ctx, info.NoCritmod, info.NoMagasin);
                        // The request's collection replaces the loaded one only when it carries a
                        // number.
                        if (structureCritmod.Collection != null && structureCritmod.Collection.No != null)
                        {
                            a.Collection = structureCritmod.Collection;
                        }
                        // The index is not checked against the array length here. An index outside
                        // it throws and reaches the outer catch, which rolls back.
                        if (isModele == true)
                            a.ProprieteModele[index] = structureCritmod.Propriete;
                        else if (isModele == false)
                            a.ProprieteCritmod[index] = structureCritmod.Propriete;
                        Instruction send = piu_Referencier.Importateur.IModeleNew.InstTmpModele(ctx, a, info.Fournisseur, ctx.UserParams.Username);
                        //Envoi au réplicateur
                        NoReturns rep = ctx.SendToReplicateur(send, Constantes.RepPriorities.HIGH, Constantes.JobTypes.MODIF);
                        // Unless the reply holds exactly one generated value, the loop stops and
                        // no number is returned. That value is parsed as the new tmpmodele number.
                        if (rep == null || rep.ListMagic.Count != 1) break;
                        noTmpModele = Convert.ToInt64(rep.ListMagic[0].Valeur);
                        break;
                    }
                }
                
            }
            catch (Exception ex)
            {
                // The context is rolled back, and the original error is rethrown as the inner
                // exception of one with the message "RollBack".
                ctx.RollBack();
                sb.AppendLine("Erreur lors de l'importation");
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.Source);
                throw new Exception("RollBack", ex);
            }
            // Returns the new tmpmodele number as text, or the message text when none was created.
            return noTmpModele?.ToString() ?? sb.ToString();
        }

        /// <summary>
        /// Cancels the ordered quantities of one command by loading it as an entry movement and
        /// calling its cancellation. The id is passed on as a string.
        /// </summary>
        [RestApi]
        [RestApiDoc("Annuler les quantités de commandes sur un bon")]
        [return: RestApiDoc("")]
        public void PutMvtAnnuleeCde(
                ContexteReplicateur ctx,
                WebServiceSession session,
                [RestApiParam(Location = ParamLocation.JsonBody)]
                [RestApiDoc("Numéro de commande à annuler")]
                long idCde,
                [RestApiDoc("")]
                string options = ""
        )
        {
            // A null options value becomes an empty string before it reaches AnnuleCde.
            if (options == null)
                options = "";
            var metierMvt = piu_GestionStock.Metier.Mouvement.MetierEntrer.LoadCommand(ctx, idCde);
            metierMvt.AnnuleCde(ctx, session, idCde.ToString(), options);
        }


        /// <summary>
        /// Returns the static movement check for idMvt as is. Only the movement number is passed
        /// on.
        /// </summary>
        [RestApi]
        [RestApiDoc("Vérifie si le travail sur un mouvement est terminé.")]
        [return: RestApiDoc("Retourne vraie, si la clôture n'est pas ou plus en cours")]
        public bool GetMvtTravailleCdeTermine(
            ContexteReplicateur ctx,
            WebServiceSession session,
            [RestApiDoc("Numéro d'entête encours de traitement")]
            long idMvt)
        {
            return piu_GestionStock.Metier.Mouvement.MetierEntrer.MvtTravailleCdeTermine(idMvt);
        }
    }
}
