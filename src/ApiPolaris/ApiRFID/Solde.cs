/*
 * Serves read-only, paged markdown (solde) data. GetSoldeInfos builds AND-joined conditions from a
 * base rule, an optional store filter, the session's configured stores and an optional change
 * date. It joins sale price rows to article, model, store and sale tables, and maps up to six
 * markdown steps per row into DemarqueInfo entries. GetSoldeInfoEntetes lists sale headers with an
 * optional change date. Both get the session config through GetCfg and run through PagedQuery,
 * sorted by DerniereModification unless the caller sets a pager.
 */
using ApiPolaris.ApiRFID.Models;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionSQL.AutoSql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;

namespace ApiPolaris.ApiRFID
{
    [RestApiDoc("Prise en change de l'impression des étiquettes de solde")]
    public class Solde : ApiRFID, IRestAPI
    {

        [RestApi, RestApiDoc("Obtient les informations de solde ou des prochaines soldes pour un GTIN.\n" +
            "Les démarques passées sont présentes dans les données pendant 7 jours au maximum")]
        [return: RestApiDoc("List<SoldeInfo>")]
        public async Task<PagedResult<SoldeInfo>> GetSoldeInfos(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si, précisé, ne renvoie que les soldes correspondants au filtrage")] FiltreSolde FiltreSolde = null,
            [RestApiDoc("Si, précisé, ne renvoie que les soldes ayant changé depuis cette date")] DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            ApiRFIDConfig cfg = GetCfg(session);

            List<string> conditions = new List<string>();
            // The base condition keeps only non-quarantined headers and prices whose sale has not
            // yet ended.
            conditions.Add("se.quarantaine = 0 and sp.quarantaine = 0 and now()::date <= sm.date_fin and se.magasin");
            StringBuilder strb = new StringBuilder();
            // A null filter is replaced with an empty one, so the checks below do not need their
            // own null tests.
            if (FiltreSolde == null)
            {
                FiltreSolde = new FiltreSolde();
            }
            // Store numbers take precedence over store codes. For example, NoMagasins [3,7] adds
            // "m.no_magasin IN (3, 7)".
            if (FiltreSolde.NoMagasins != null && FiltreSolde.NoMagasins.Length != 0)
            {
                conditions.Add($"m.no_magasin IN ({string.Join(", ", FiltreSolde.NoMagasins)})");
            }
            else if (FiltreSolde.CodeMagasins != null && FiltreSolde.CodeMagasins.Length != 0)
            {
                conditions.Add($"m.code_magasin IN ({string.Join(", ", FiltreSolde.CodeMagasins)})");
            }

            // Whatever the request filter says, sm.no_magasin is also limited to the configured
            // stores, or to all non-quarantined stores when that list is empty. Since both
            // conditions are ANDed, a caller's filter can only narrow the configured scope.
            strb.Append("sm.no_magasin IN(");
            strb.Append(cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? string.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");
            strb.Append(")");
            conditions.Add(strb.ToString());

            if (derniereModification != null)
            {
                // Format "u" gives the universal sortable form "yyyy-MM-dd HH:mm:ssZ". It is
                // compared with the later of the price and store modification stamps.
                conditions.Add(string.Format("greatest(sp.t_lastmodif, sm.t_lastmodif) >= '{0}'", derniereModification.Value.ToString("u")));
            }

            // The column list starts at date_fin, followed by four columns per step: percent,
            // price, start date and the next step's start date. The sixth step's end column is
            // null. The reader below walks these columns by position, so the list and the loop
            // must stay in the same order.
            AutoSqlQuery<SoldeInfo> autoSql = new AutoSqlQuery<SoldeInfo>(
@"soldeprix as sp 
LEFT JOIN article as a USING(no_article)
LEFT JOIN critmod as cm USING(no_critmod)
LEFT JOIN modele as mo USING(no_modele)
LEFT JOIN magasin as m USING(no_magasin)
LEFT JOIN soldemagasin as sm USING(no_soldemagasin)
LEFT JOIN soldeentete as se USING(no_soldeentete)",
string.Join(" AND ", conditions), null, null, "", "",
"sm.date_fin, p1, pvs1, date1, date2, p2, pvs2, date2, date3, p3, pvs3, date3, date4, p4, pvs4, date4, date5, p5, pvs5, date5, date6, p6, pvs6, date6, null",
(SoldeInfo obj, IDataReader result) =>
{
    // Reading begins at the date_fin column and moves one ordinal per value.
    int i = result.GetOrdinal("date_fin");
    DateTime FinSolde = result.GetDateTime(i++);

    for (int j = 0; j < 6; j++)
    {
        decimal P100 = result.GetDecimal(i++);
        decimal PVS = result.GetDecimal(i++);
        DateTime? dateDebut = null;
        if (!result.IsDBNull(i++))
        {
            // The index was already advanced by the null test, so i - 1 points back to the start
            // column.
            dateDebut = result.GetDateTime(i - 1);
        }
        // A step ends on the sale's end date, unless the next step has a start date, in which case
        // it ends the day before. For example, a date2 of the 10th makes step 1 end on the 9th.
        // Step 6 reads the null column, so it always ends with the sale.
        DateTime dateFin = FinSolde;
        if (!result.IsDBNull(i++))
        {
            dateFin = result.GetDateTime(i - 1).AddDays(-1);
        }

        // A step is kept only if its price is non-zero, it has a start date and it has not ended
        // before today. Demarque is numbered from 1 to 6.
        if (PVS != 0m && dateDebut.HasValue && dateFin >= DateTime.Now.Date)
        {
            obj.Demarques.Add(new DemarqueInfo
            {
                Demarque = j + 1,
                P100 = P100,
                PVS = PVS,
                DateDebut = dateDebut.Value,
                DateFin = dateFin
            });
        }
    }
});

            return await PagedQuery<SoldeInfo>.RunAsync(ctx, autoSql, Stocks.AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);

        }

        [RestApi, RestApiDoc("Entêtes désactivées")]
        [return: RestApiDoc("List<SoldeInfoEntete>")]
        public async Task<PagedResult<SoldeInfoEntete>> GetSoldeInfoEntetes(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si, précisé, ne renvoie que les soldes ayant changé depuis cette date")] DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            ApiRFIDConfig cfg = GetCfg(session);
            List<string> conditions = new List<string>();
            conditions.Add("se.magasin");
            if (derniereModification != null)
            {
                // Here the change filter uses the header's own modification stamp, with the same
                // "u" format as above.
                conditions.Add(string.Format("se.t_lastmodif >= '{0}'", derniereModification.Value.ToString("u")));
            }

            AutoSqlQuery<SoldeInfoEntete> autoSql = new AutoSqlQuery<SoldeInfoEntete>(
@"soldeentete as se",
string.Join(" AND ", conditions), null, null, "", ""
);

            return await PagedQuery<SoldeInfoEntete>.RunAsync(ctx, autoSql, Stocks.AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }



        /// <summary>
        /// Filtre sur les soldes possible en cours ou dans le future
        /// </summary>
        [Description("Filtre sur les soldes possible en cours ou dans le future")]
        public class FiltreSolde
        {
            /// <summary>
            /// Filtre sur les magasins spécifiés
            /// </summary>
            [Description("Filtre sur les magasins spécifiés")]
            public long[] NoMagasins;
            /// <summary>
            /// Filtre sur les magasins spécifiés
            /// </summary>
            [Description("Filtre sur les magasins spécifiés")]
            public int[] CodeMagasins;
        }
    }

}
