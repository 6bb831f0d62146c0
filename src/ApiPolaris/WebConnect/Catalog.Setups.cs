using System;
using System.Threading.Tasks;

using ApiCatalog.Model;

using RepCommon;
using RepDaemon.WebService2;

using RepGestionBase;

using WebServiceCore.RestApi;
using WebServiceCore.SQL;

using piu_GestionStock.Metier.BaseSetup;
using piu_GestionStock.Metier.BaseSetup.MetierCategorie;
using piu_GestionStock.Metier.BaseSetup.MetierCouleur;
using piu_GestionStock.Metier.BaseSetup.MetierGabaritModele;
using piu_GestionStock.Metier.BaseSetup.MetierGenre;
using piu_GestionStock.Metier.BaseSetup.MetierMarque;
using piu_GestionStock.Metier.BaseSetup.MetierModele;
using piu_GestionStock.Metier.BaseSetup.MetierMoyenne;
using piu_GestionStock.Metier.BaseSetup.MetierNiveau;
using piu_GestionStock.Metier.BaseSetup.MetierSaison;
using piu_GestionStock.Metier.BaseSetup.MetierTaille;

namespace ApiPolaris.WebConnect
{
    /// <summary>
    /// Les API de Catalog permettent d'interroger le catalogue de produits gérés.
    /// </summary>
    [RestApiDoc("Les API de Catalog permettent d'interroger le catalogue de produits gérés.")]
    public partial class Catalog : WebConnect, IRestAPI
    {
        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectCategorieComplete"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="modelUrl">Une URL de model valide</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="cr">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , { No: 142, libelle: "Parfumerie", codeFamille: "R", famille: "Parfumerie", himie: [] , ... } }</example>
        /// <returns>Liste des Categories</returns>
        [Url("/api/v1/setups/categories")]
        [RestApiResult(200, typeof(WebConnectCategorieComplete), "Liste des catégories du catalogue")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetCategories(string modelUrl, DateTime? derniereModification, [FromQuery] PagerConfig cr, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // This endpoint receives only a model URL, so the web service session is rebuilt from
            // it on top of the current session. The handlers that take session and ctx as
            // parameters skip this step and get both from the caller.
            WebServiceSession session = modelUrl.ToModelUrl(this.ws.Session);
            // The replicator context is built from the session derived from the model URL, not
            // from this.ws.Session directly. The filter query and the load below must both use
            // this context.
            ContexteReplicateur ctx = GetContexteReplicateur(session: session);

            // Configuration is read per session, so the site number and filter settings follow the
            // model URL of this call.
            WebConnectConfig cfg = GetCfg(session);
            // The column named here is the key the product filter is matched against, so it must
            // be the column that links a product model to a category; pass another list's column
            // and the filter would narrow the categories on the wrong key.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categori", filtreProduit);

            // Categories are loaded with null as the second argument, where the level handlers
            // pass 1 to 4. The pager always goes through AssureDefaultPager first, so LoadAsync
            // never receives the raw query pager. ConfigureAwait(false) lets the rest of the
            // method resume off the captured context.
            return await WebConnectCategorieComplete.LoadAsync(ctx, null, cfg.NoSite, critmod, derniereModification, cr = AssureDefaultPager(cr)).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveau"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux1")]
        [RestApiResult(200, typeof(WebConnectNiveau), "Liste des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveau>> GetNiveaux(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Here the session and replicator context come in ready made, so nothing is derived
            // from a model URL before the configuration is read.
            WebConnectConfig cfg = GetCfg(session);
            // Level 1 filters on critmod.no_niveau1, not on a modele column like the other lists.
            // The level lists are keyed through critmod.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau1", filtreProduit);

            // The level number passed to LoadAsync must agree with the niveau column used for the
            // filter above (1 with critmod.no_niveau1). If the two drift apart, the list of one
            // level is narrowed by another level's ids.
            return await WebConnectNiveau.LoadAsync(ctx, 1, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveauComplete"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux1/complete")]
        [RestApiResult(200, typeof(WebConnectNiveauComplete), "Liste complète des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveauComplete>> GetNiveaux1Complete(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // The complete variant reads the same configuration as the plain level-1 list. Only
            // the loaded type differs.
            WebConnectConfig cfg = GetCfg(session);
            // The filter column must stay the same as in GetNiveaux, so the plain and complete
            // level-1 lists are narrowed alike.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau1", filtreProduit);

            // Level 1 here, with the same default sort on DerniereModification as the plain list,
            // so paging through both endpoints gives the same order.
            return await WebConnectNiveauComplete.LoadAsync(ctx, 1, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveau"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux2")]
        [RestApiResult(200, typeof(WebConnectNiveau), "Liste des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveau>> GetNiveaux2(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Level 2 follows the same pattern as level 1. Only the column and the level number
            // change.
            WebConnectConfig cfg = GetCfg(session);
            // Level 2 is matched on critmod.no_niveau2. This must pair with the 2 passed to
            // LoadAsync below.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau2", filtreProduit);

            // The level number 2 selects the second grouping level, and the default sort is the
            // modification date.
            return await WebConnectNiveau.LoadAsync(ctx, 2, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveauComplete"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux2/complete")]
        [RestApiResult(200, typeof(WebConnectNiveauComplete), "Liste complète des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveauComplete>> GetNiveaux2Complete(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Configuration is read per session, so NoSite follows the caller's session.
            WebConnectConfig cfg = GetCfg(session);
            // Same column as GetNiveaux2, so the plain and complete level-2 lists are filtered
            // alike.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau2", filtreProduit);

            // Level 2 complete. The level number must match no_niveau2 above.
            return await WebConnectNiveauComplete.LoadAsync(ctx, 2, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveau"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux3")]
        [RestApiResult(200, typeof(WebConnectNiveau), "Liste des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveau>> GetNiveaux3(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Level 3 uses the same session-based configuration as the other level lists.
            WebConnectConfig cfg = GetCfg(session);
            // Level 3 is matched on critmod.no_niveau3. This pairs with the 3 passed to LoadAsync.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau3", filtreProduit);

            // Level 3, sorted by DerniereModification unless the pager already carries a sort.
            return await WebConnectNiveau.LoadAsync(ctx, 3, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveauComplete"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux3/complete")]
        [RestApiResult(200, typeof(WebConnectNiveauComplete), "Liste complète des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveauComplete>> GetNiveaux3Complete(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Configuration for the complete level-3 list comes from the same session as the plain
            // one.
            WebConnectConfig cfg = GetCfg(session);
            // Keep this column identical to GetNiveaux3 so both level-3 endpoints narrow the same
            // way.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau3", filtreProduit);

            // Level 3 complete. The 3 must match no_niveau3 above.
            return await WebConnectNiveauComplete.LoadAsync(ctx, 3, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveau"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux4")]
        [RestApiResult(200, typeof(WebConnectNiveau), "Liste des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveau>> GetNiveaux4(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Level 4 is the last grouping level served. It follows the same pattern.
            WebConnectConfig cfg = GetCfg(session);
            // Level 4 is matched on critmod.no_niveau4. This pairs with the 4 below.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau4", filtreProduit);

            // Level 4, with the modification date as the default sort.
            return await WebConnectNiveau.LoadAsync(ctx, 4, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectNiveauComplete"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeNiv: "TY08", no: 137, libelle: "CONFORT", himies: [] , ...}, ... }</example>
        /// <returns>Liste des Niveaux</returns>
        [Url("/api/v1/setups/niveaux4/complete")]
        [RestApiResult(200, typeof(WebConnectNiveauComplete), "Liste complète des niveaux du catalogue")]
        public async Task<PagedResult<WebConnectNiveauComplete>> GetNiveaux4Complete(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Configuration for the complete level-4 list is read the same way as for the plain
            // list.
            WebConnectConfig cfg = GetCfg(session);
            // Same column as GetNiveaux4, so both level-4 lists are filtered identically.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_niveau4", filtreProduit);

            // Level 4 complete. The 4 must match no_niveau4 above.
            return await WebConnectNiveauComplete.LoadAsync(ctx, 4, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectSaison"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , { no: 1, code: "1", libelle: "Hiver 20/21", defaut: true } , ... }</example>
        /// <returns>Liste des Saisons</returns>
        [Url("/api/v1/setups/saisons")]
        [RestApiResult(200, typeof(WebConnectSaison), "Liste des saisons du catalogue")]
        public async Task<PagedResult<WebConnectSaison>> GetSaisons(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            WebConnectConfig cfg = GetCfg(session);
            // Seasons are matched on modele.no_saison, so the filter keeps only seasons used by
            // the filtered models.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_saison", filtreProduit);

            // Seasons are the one list whose default sort is "Defaut DESC" rather than the
            // modification date, so the season flagged as default comes first when the caller
            // gives no sort.
            return await WebConnectSaison.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "Defaut DESC")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectCouleur"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="modelUrl">Une URL de model valide</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="cr">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {CodeCouleur: "00", libelle: "Inconnu"} , ... }</example>
        /// <returns>Liste des Couleurs</returns>
        [Url("/api/v1/setups/couleurs")]
        [RestApiResult(200, typeof(WebConnectCouleur), "Liste des couleurs du catalogue")]
        public async Task<PagedResult<WebConnectCouleur>> GetCouleurs(string modelUrl, DateTime? derniereModification, [FromQuery] PagerConfig cr, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Colours are reached by model URL, so the session is derived here rather than passed
            // in.
            WebServiceSession session = modelUrl.ToModelUrl(this.ws.Session);
            // The context must come from the derived session so the filter and the load read the
            // same data.
            ContexteReplicateur ctx = GetContexteReplicateur(session: session);

            WebConnectConfig cfg = GetCfg(session);
            // Colours are matched on modele.no_couleur.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_couleur", filtreProduit);

            // Without a sort argument, AssureDefaultPager applies its own default order, unlike
            // the level lists, which pin DerniereModification.
            return await WebConnectCouleur.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, cr = AssureDefaultPager(cr)).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectGabaritModele"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="modelUrl">Une URL de model valide</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="cr">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , { no: 1, libelle: "Chaussures", ... } , ... }</example>
        /// <returns>Liste des Gabarits</returns>
        [Url("/api/v1/setups/gabaritsmodeles")]
        [RestApiResult(200, typeof(WebConnectGabaritModele), "Liste des gabarits du catalogue")]
        public async Task<PagedResult<WebConnectGabaritModele>> GetGabaritsModeles(string modelUrl, DateTime? derniereModification, [FromQuery] PagerConfig cr, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Templates are reached by model URL, so the session is derived from it.
            WebServiceSession session = modelUrl.ToModelUrl(this.ws.Session);
            ContexteReplicateur ctx = GetContexteReplicateur(session: session);

            WebConnectConfig cfg = GetCfg(session);
            // Templates are matched on modele.no_gabar.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_gabar", filtreProduit);

            // The pager is defaulted before loading, with no explicit sort column.
            return await WebConnectGabaritModele.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, cr = AssureDefaultPager(cr)).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectGenre"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="modelUrl">Une URL de model valide</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="cr">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , { no: 106, genre: "Bébé Garçon", codeStyle: "BB", type: "BB", sexe: "M", codeSousGenre: "OD", sousGenre: "Garçon" , ...} , ... }</example>
        /// <returns>Liste des Genres</returns>
        [Url("/api/v1/setups/genres")]
        [RestApiResult(200, typeof(WebConnectGenre), "Liste des genres du catalogue")]
        public async Task<PagedResult<WebConnectGenre>> GetGenres(string modelUrl, DateTime? derniereModification, [FromQuery] PagerConfig cr, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Genres are reached by model URL, so the session is derived from it.
            WebServiceSession session = modelUrl.ToModelUrl(this.ws.Session);
            ContexteReplicateur ctx = GetContexteReplicateur(session: session);

            WebConnectConfig cfg = GetCfg(session);
            // Genres are matched on modele.no_genre.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_genre", filtreProduit);

            // The pager is defaulted before loading, with no explicit sort column.
            return await WebConnectGenre.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, cr = AssureDefaultPager(cr)).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectMarqueComplete"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="session">Session du service web</param>
        /// <param name="ctx">Contexte du réplicateur</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="pager">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , { no: 871, code: "871", libelle: "MARQUE EXEMPLE", himies: [] , ...} , ... }</example>
        /// <returns>Liste des Marques</returns>
        [Url("/api/v1/setups/marques")]
        [RestApiResult(200, typeof(WebConnectMarqueComplete), "Liste complète des marques du catalogue")]
        public async Task<PagedResult<WebConnectMarqueComplete>> GetMarques(WebServiceSession session, ContexteReplicateur ctx, DateTime? derniereModification, [FromQuery] PagerConfig pager, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Brands take session and ctx directly, like the level lists, and share their
            // DerniereModification default sort.
            WebConnectConfig cfg = GetCfg(session);
            // Brands are matched on modele.no_marque.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_marque", filtreProduit);

            // Brands always come back in the complete form, and the pager defaults to sorting by
            // modification date.
            return await WebConnectMarqueComplete.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectModele"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="modelUrl">Une URL de model valide</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="cr">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {no: 2976 , codeModele: "7816J79", noGamme: 4137,  codeGamme: "47023", nomGamme: "Mod7816", noFamille: 144, codeFamille: "S", nomFamille: "Chaussures" , himies: [] , ...}, ... }</example>
        /// <returns>Liste des Modèles</returns>
        [Url("/api/v1/setups/modeles")]
        [RestApiResult(200, typeof(WebConnectModele), "Liste des modèles du catalogue")]
        public async Task<PagedResult<WebConnectModele>> GetModeles(string modelUrl, DateTime? derniereModification, [FromQuery] PagerConfig cr, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Models are reached by model URL, so the session is derived from it.
            WebServiceSession session = modelUrl.ToModelUrl(this.ws.Session);
            ContexteReplicateur ctx = GetContexteReplicateur(session: session);

            WebConnectConfig cfg = GetCfg(session);
            // Models are filtered on their own key, modele.no_modele, so the product filter
            // selects the models directly.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_modele", filtreProduit);

            // The pager is defaulted before loading, with no explicit sort column.
            return await WebConnectModele.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, cr = AssureDefaultPager(cr)).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectMoyenne"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="modelUrl">Une URL de model valide</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="cr">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = { ... , {no: 283, codeMoyenne: "SM1819", tailleMin: 2.5, tailleMax: 4, ... }, ... }</example>
        /// <returns>Liste des Moyennes</returns>
        [Url("/api/v1/setups/moyennes")]
        [RestApiResult(200, typeof(WebConnectMoyenne), "Liste des moyennes du catalogue")]
        
        public async Task<PagedResult<WebConnectMoyenne>> GetMoyennes(string modelUrl, DateTime? derniereModification, [FromQuery] PagerConfig cr, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Size ranges are reached by model URL, so the session is derived from it.
            WebServiceSession session = modelUrl.ToModelUrl(this.ws.Session);
            ContexteReplicateur ctx = GetContexteReplicateur(session: session);

            WebConnectConfig cfg = GetCfg(session);
            // Size ranges are matched on modele.no_moyen.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_moyen", filtreProduit);

            // The pager is defaulted before loading, with no explicit sort column.
            return await WebConnectMoyenne.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, cr = AssureDefaultPager(cr)).ConfigureAwait(false);
        }

        /// <summary>
        /// Renvoi une liste de type <see cref="WebConnectTaille"/>.<br />
        /// [En attente de documentation - Dates alimentées par le catalogue]
        /// </summary>
        /// <param name="modelUrl">Une URL de model valide</param>
        /// <param name="derniereModification">Date de recherche de dernière modification</param>
        /// <param name="cr">Possibilités de renseigner les paramètres 'SqlOffset' et 'SqlLimit' pour pagination de la sortie</param>
        /// <param name="filtreProduit">Filtre produits sur pièces (<see cref="FiltreProduit"/>)</param>
        /// <example>liste = {... , { no: 991, codeNo: "2009991", intitule: "Taille 9.991" } , ... } </example>
        /// <returns>Liste des Tailles</returns>
        [Url("/api/v1/setups/tailles")]
        [RestApiResult(200, typeof(WebConnectTaille), "Liste des tailles du catalogue")]
        public async Task<PagedResult<WebConnectTaille>> GetTailles(string modelUrl, DateTime? derniereModification, [FromQuery] PagerConfig cr, [FromQuery] FiltreProduit filtreProduit = null)
        {
            // Sizes are reached by model URL, so the session is derived from it.
            WebServiceSession session = modelUrl.ToModelUrl(this.ws.Session);
            ContexteReplicateur ctx = GetContexteReplicateur(session: session);

            WebConnectConfig cfg = GetCfg(session);
            // Sizes are matched on modele.no_taille.
            string critmod = GetCritmodQueryFromFilter(ctx, cfg, "modele.no_taille", filtreProduit);

            // The pager is defaulted before loading, and results are limited to the configured
            // site.
            return await WebConnectTaille.LoadAsync(ctx, cfg.NoSite, critmod, derniereModification, cr = AssureDefaultPager(cr)).ConfigureAwait(false);
        }
    }
}
