-- Schema of the tables, views and functions the back end's SQL reads and writes (plainest working form).

-- Replication: every instruction sent to the replicator stand-in
CREATE TABLE operations (
    op_id bigserial PRIMARY KEY,
    op_date timestamp NOT NULL DEFAULT now(),
    priority integer NOT NULL,
    jobtype integer NOT NULL,
    instructions text,
    flag integer NOT NULL DEFAULT 0
);

CREATE TABLE profil (
    no_profil bigint PRIMARY KEY,
    nom varchar(100),
    utilisateur varchar(100)
);

-- Metrics collected from the terminal
CREATE TABLE metrics (
    no_metric bigserial PRIMARY KEY,
    code varchar(100),
    value double precision,
    pushed boolean,
    collected timestamp NOT NULL DEFAULT now()
);

-- Paired applications
CREATE TABLE appaccess (
    no_appaccess bigserial PRIMARY KEY,
    guid varchar(64) NOT NULL,
    secret varchar(128),
    sharedkey varchar(128),
    pin varchar(16),
    pindate timestamp,
    pushsubscription text,
    apps text
);

-- Settings by profile (profile 0 holds the defaults)
CREATE TABLE parametres (
    no_profil bigint NOT NULL DEFAULT 0,
    cle varchar(200) NOT NULL,
    valeur text,
    PRIMARY KEY (no_profil, cle)
);

-- catalog (web-shop catalogue: models, variants, articles, sizes, reference lists, hierarchy, brands)
CREATE TABLE modele (
    no_modele bigint PRIMARY KEY,
    quarantaine integer NOT NULL DEFAULT 0,
    coderef varchar(20),
    code_modele varchar(50),
    libelle varchar(255),
    zonage varchar(50),
    no_marque bigint,
    no_classification bigint,
    no_categorie1 bigint,
    no_categorie2 bigint,
    no_categorie3 bigint,
    no_categorie4 bigint,
    no_grille_taille bigint,
    no_pays bigint,
    no_groupe_taxe bigint,
    codedouane varchar(20),
    encombrement integer NOT NULL DEFAULT 0,
    poids integer NOT NULL DEFAULT 0,
    volume integer[],
    ecotaxeht numeric(12,2) NOT NULL DEFAULT 0,
    flag integer NOT NULL DEFAULT 0,
    no_saison bigint,
    no_couleur bigint,
    no_gabar bigint,
    no_moyen bigint,
    no_taille bigint,
    no_genre bigint,
    t_lastmodif timestamp NOT NULL DEFAULT now(),
    propriete1 varchar(255),
    propriete2 varchar(255),
    propriete3 varchar(255),
    propriete4 varchar(255),
    propriete5 varchar(255),
    propriete6 varchar(255),
    propriete7 varchar(255),
    propriete8 varchar(255),
    propriete9 varchar(255),
    propriete10 varchar(255),
    propriete11 varchar(255),
    propriete12 varchar(255),
    propriete13 varchar(255),
    propriete14 varchar(255),
    propriete15 varchar(255),
    propriete16 varchar(255),
    propriete17 varchar(255),
    propriete18 varchar(255),
    propriete19 varchar(255),
    propriete20 varchar(255),
    propriete21 varchar(255),
    propriete22 varchar(255),
    propriete23 varchar(255),
    propriete24 varchar(255),
    propriete25 varchar(255),
    propriete26 varchar(255),
    propriete27 varchar(255),
    propriete28 varchar(255),
    propriete29 varchar(255),
    propriete30 varchar(255),
    propriete31 varchar(255),
    propriete32 varchar(255),
    propriete33 varchar(255),
    propriete34 varchar(255),
    propriete35 varchar(255),
    propriete36 varchar(255),
    propriete37 varchar(255),
    propriete38 varchar(255),
    propriete39 varchar(255),
    propriete40 varchar(255),
    propriete41 varchar(255),
    propriete42 varchar(255),
    propriete43 varchar(255),
    propriete44 varchar(255),
    propriete45 varchar(255),
    propriete46 varchar(255),
    propriete47 varchar(255),
    propriete48 varchar(255),
    propriete49 varchar(255),
    propriete50 varchar(255),
    propriete51 varchar(255),
    propriete52 varchar(255),
    propriete53 varchar(255),
    propriete54 varchar(255),
    propriete55 varchar(255),
    propriete56 varchar(255),
    propriete57 varchar(255),
    propriete58 varchar(255),
    propriete59 varchar(255),
    propriete60 varchar(255)
);
CREATE TABLE critmod (
    no_critmod bigint PRIMARY KEY,
    no_modele bigint,
    quarantaine integer NOT NULL DEFAULT 0,
    coderef varchar(20),
    t_n_artenstock integer NOT NULL DEFAULT 0,
    no_sequencephoto bigint,
    no_collection bigint,
    no_saison bigint,
    no_niveau1 bigint,
    no_niveau2 bigint,
    no_niveau3 bigint,
    no_niveau4 bigint,
    libelle varchar(255),
    zonage varchar(50),
    premiere_date_liv date,
    t_lastmaj timestamp NOT NULL DEFAULT now(),
    t_lastmodif timestamp NOT NULL DEFAULT now(),
    propriete1 varchar(255),
    propriete2 varchar(255),
    propriete3 varchar(255),
    propriete4 varchar(255),
    propriete5 varchar(255),
    propriete6 varchar(255),
    propriete7 varchar(255),
    propriete8 varchar(255),
    propriete9 varchar(255),
    propriete10 varchar(255),
    propriete11 varchar(255),
    propriete12 varchar(255),
    propriete13 varchar(255),
    propriete14 varchar(255),
    propriete15 varchar(255),
    propriete16 varchar(255),
    propriete17 varchar(255),
    propriete18 varchar(255),
    propriete19 varchar(255),
    propriete20 varchar(255),
    propriete21 varchar(255),
    propriete22 varchar(255),
    propriete23 varchar(255),
    propriete24 varchar(255),
    propriete25 varchar(255),
    propriete26 varchar(255),
    propriete27 varchar(255),
    propriete28 varchar(255),
    propriete29 varchar(255),
    propriete30 varchar(255),
    propriete31 varchar(255),
    propriete32 varchar(255),
    propriete33 varchar(255),
    propriete34 varchar(255),
    propriete35 varchar(255),
    propriete36 varchar(255),
    propriete37 varchar(255),
    propriete38 varchar(255),
    propriete39 varchar(255),
    propriete40 varchar(255)
);
CREATE TABLE si_critmod (
    no_critmod bigint NOT NULL,
    no_si_site bigint NOT NULL,
    published integer NOT NULL DEFAULT 0,
    libelle varchar(255),
    summary text,
    description text,
    new_until date,
    t_lastmodif timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (no_critmod, no_si_site)
);
CREATE TABLE si_modele (
    no_modele bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255),
    summary text,
    description text,
    t_lastmodif timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (no_modele, no_si_site)
);
CREATE TABLE dispotaille (
    no_dispotaille bigint PRIMARY KEY,
    libellefour varchar(50),
    zonage varchar(50),
    coderef integer
);
CREATE TABLE article (
    no_article bigint PRIMARY KEY,
    no_critmod bigint NOT NULL,
    no_magasin bigint NOT NULL,
    no_libtaille bigint,
    no_dispotaille bigint,
    stock integer NOT NULL DEFAULT 0,
    qrev integer NOT NULL DEFAULT 0,
    qtrarep integer NOT NULL DEFAULT 0,
    cde integer NOT NULL DEFAULT 0,
    pva numeric(12,2) NOT NULL DEFAULT 0,
    pa numeric(12,2) NOT NULL DEFAULT 0,
    pa_hc numeric(12,2) NOT NULL DEFAULT 0,
    pamp numeric(12,2) NOT NULL DEFAULT 0,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE libtaille (
    no_libtaille bigint PRIMARY KEY,
    libelle varchar(50),
    ordre integer NOT NULL DEFAULT 0,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE grille_taille (
    no_grille_taille bigint PRIMARY KEY,
    libelle varchar(100)
);
CREATE TABLE code (
    no_code bigint PRIMARY KEY,
    code varchar(50) NOT NULL,
    type integer NOT NULL DEFAULT 0
);
CREATE TABLE critcode (
    no_code bigint NOT NULL,
    no_critmod bigint NOT NULL,
    no_libtaille bigint
);
CREATE TABLE re_critmod (
    no_critmod bigint NOT NULL,
    champ varchar(100)
);
CREATE TABLE classification (
    no_classification bigint PRIMARY KEY,
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    hscode varchar(20),
    t_coderef varchar(50) NOT NULL DEFAULT '',
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_classification (
    no_classification bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255)
);
CREATE TABLE marque (
    no_marque bigint PRIMARY KEY,
    code varchar(50),
    nom varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_marque (
    no_si_marque bigserial PRIMARY KEY,
    no_marque bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255)
);
CREATE TABLE niveau1 (
    no_niveau1 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_niveau1 (
    no_niveau1 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255),
    generic_name varchar(255)
);
CREATE TABLE niveau2 (
    no_niveau2 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_niveau2 (
    no_niveau2 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255),
    generic_name varchar(255)
);
CREATE TABLE niveau3 (
    no_niveau3 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_niveau3 (
    no_niveau3 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255),
    generic_name varchar(255)
);
CREATE TABLE niveau4 (
    no_niveau4 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_niveau4 (
    no_niveau4 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255),
    generic_name varchar(255)
);
CREATE TABLE categorie1 (
    no_categorie1 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_categorie1 (
    no_categorie1 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255)
);
CREATE TABLE categorie2 (
    no_categorie2 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_categorie2 (
    no_categorie2 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255)
);
CREATE TABLE categorie3 (
    no_categorie3 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_categorie3 (
    no_categorie3 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255)
);
CREATE TABLE categorie4 (
    no_categorie4 bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_categorie4 (
    no_categorie4 bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255)
);
CREATE TABLE collection (
    no_collection bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE saison (
    no_saison bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    defaut boolean NOT NULL DEFAULT false,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE groupetheme (
    no_groupetheme bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE theme (
    no_theme bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    no_groupetheme bigint,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE si_theme (
    no_theme bigint NOT NULL,
    no_si_site bigint NOT NULL,
    libelle varchar(255)
);
CREATE TABLE thememodele (
    no_theme bigint NOT NULL,
    no_modele bigint NOT NULL
);
CREATE TABLE couleur (
    no_couleur bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE gabaritmodele (
    no_gabar bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE genre (
    no_genre bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE moyenne (
    no_moyen bigint PRIMARY KEY,
    code varchar(50),
    libelle varchar(255),
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);
CREATE TABLE pays (
    no_pays bigint PRIMARY KEY,
    libelle varchar(100),
    iso_3166a2 char(2),
    iso_3166a3 char(3)
);
CREATE TABLE monnaies (
    no_monnaies bigint PRIMARY KEY,
    code_int_a char(3)
);
CREATE TABLE urlproduit (
    no_critmod bigint NOT NULL,
    no_magasin bigint,
    url text,
    index integer NOT NULL DEFAULT 0,
    typeurl integer NOT NULL DEFAULT 0
);
-- Reference code of a variant: the model's code followed by the variant's.
CREATE FUNCTION coderef(m text, c text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT COALESCE(TRIM(m), '') || COALESCE(TRIM(c), '') $$;
CREATE FUNCTION coderefint(m text, c text) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT COALESCE(NULLIF(regexp_replace(coderef(m, c), '[^0-9]', '', 'g'), '')::bigint, 0) $$;
-- A 12-digit code completed with its EAN-13 check digit; other codes unchanged.
CREATE FUNCTION calcodage(s text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN s ~ '^[0-9]{12}$' THEN s || ((10 - (SELECT sum(substr(s, i, 1)::int * CASE WHEN i % 2 = 0 THEN 3 ELSE 1 END) FROM generate_series(1, 12) i) % 10) % 10)::text ELSE s END $$;
CREATE AGGREGATE array_accum(anycompatible) (SFUNC = array_append, STYPE = anycompatiblearray, INITCOND = '{}');
-- smsmeta: photos (store shared with imports/catalog), SMS gateway stand-in
CREATE TABLE photo (
    no_photo bigserial PRIMARY KEY,
    size bigint NOT NULL DEFAULT 0,
    format varchar(10),
    typemedia integer,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmaj timestamp NOT NULL DEFAULT now()
);

CREATE TABLE sequencephoto (
    no_sequencephoto bigserial PRIMARY KEY,
    nom varchar(200)
);

CREATE TABLE listesequencephoto (
    no_sequencephoto bigint NOT NULL,
    no_photo bigint NOT NULL,
    index integer NOT NULL DEFAULT 0,
    PRIMARY KEY (no_sequencephoto, no_photo)
);

-- lists
-- Shops and companies (Magasins cache, health check, shop lists)
CREATE TABLE societe (
    no_societe bigint PRIMARY KEY,
    nom varchar(100),
    siret varchar(20),
    adresse varchar(200),
    ville varchar(100),
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE magasin (
    no_magasin bigint PRIMARY KEY,
    code_magasin integer,
    nom varchar(100),
    ville varchar(100),
    email varchar(200) NOT NULL DEFAULT '',
    ordermagasin integer NOT NULL DEFAULT 0,
    no_societe bigint,
    quarantaine integer NOT NULL DEFAULT 0,
    no_pays bigint,
    no_monnaies bigint,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

-- List options by profile (no_profil NULL: the default ones)
CREATE TABLE userguid (
    no_profil bigint,
    guid varchar(100) NOT NULL,
    option text,
    UNIQUE NULLS NOT DISTINCT (no_profil, guid)
);

-- User definitions (XML): category 128 lists, 256 search categories, 512 mini-sheets
CREATE TABLE definitions (
    no_definitions bigserial PRIMARY KEY,
    def text NOT NULL,
    category integer NOT NULL,
    no_profil bigint,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

-- Service data (last backup, update state)
CREATE TABLE internaldatas (
    data_name varchar(100) PRIMARY KEY,
    data_value text
);

-- Models to prepare
CREATE TABLE tableprepare (
    no_tableprepare bigint PRIMARY KEY,
    tag varchar(64),
    code varchar(100),
    nbcolis integer,
    transporteur varchar(100),
    no_fournisseur bigint,
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE tablepreparecritmod (
    no_tableprepare bigint NOT NULL,
    no_critmod bigint NOT NULL,
    PRIMARY KEY (no_tableprepare, no_critmod)
);
-- imports (model-import drafts, supplier orders, receipts, transfers and shop orders, preparation tables, tasks)
-- Columns the catalogue tables above lack and this area's SQL reads.
ALTER TABLE collection ADD COLUMN IF NOT EXISTS date_debut date;
ALTER TABLE marque ADD COLUMN IF NOT EXISTS coef_pa numeric(12,4);
ALTER TABLE libtaille ADD COLUMN IF NOT EXISTS no_grille_taille bigint;
ALTER TABLE dispotaille ADD COLUMN IF NOT EXISTS no_critmod bigint;
ALTER TABLE dispotaille ADD COLUMN IF NOT EXISTS no_libtaille bigint;
ALTER TABLE critcode ADD COLUMN IF NOT EXISTS no_dispotaille bigint;
ALTER TABLE critmod ADD COLUMN IF NOT EXISTS pm boolean NOT NULL DEFAULT true;
-- Report definitions (category 1024 page layout, 2048 custom report) are named by nom or uid
ALTER TABLE definitions ADD COLUMN IF NOT EXISTS nom varchar(200);
ALTER TABLE definitions ADD COLUMN IF NOT EXISTS uid varchar(100);

CREATE TABLE fournisseur (
    no_fournisseur bigserial PRIMARY KEY,
    nom varchar(255) NOT NULL DEFAULT '',
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE lienfourmarque (
    no_fournisseur bigint NOT NULL,
    no_marque bigint NOT NULL,
    PRIMARY KEY (no_fournisseur, no_marque)
);

-- Model-import drafts: modele holds the StructureModele JSON
CREATE TABLE tmpmodele (
    no_tmpmodele bigserial PRIMARY KEY,
    modele jsonb,
    datemodification timestamp,
    datemodele timestamp,
    no_fournisseur bigint,
    no_classification bigint,
    no_collection bigint,
    no_marque bigint,
    no_modele bigint,
    no_critmod bigint,
    auto_importation boolean NOT NULL DEFAULT false,
    iscde boolean NOT NULL DEFAULT false,
    groupinsert varchar(100),
    dateinsert timestamp NOT NULL DEFAULT now(),
    erreur text NOT NULL DEFAULT '',
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE tmpmodelecde (
    no_entcde bigint NOT NULL,
    no_tmpmodele bigint NOT NULL,
    PRIMARY KEY (no_entcde, no_tmpmodele)
);

-- Preparation tables: what the received-parcel SQL reads besides the lists' columns
ALTER TABLE tableprepare ADD COLUMN IF NOT EXISTS nomtable varchar(100);
ALTER TABLE tableprepare ADD COLUMN IF NOT EXISTS dateinsert timestamp NOT NULL DEFAULT now();
ALTER TABLE tableprepare ADD COLUMN IF NOT EXISTS annuler boolean NOT NULL DEFAULT false;
ALTER TABLE tableprepare ADD COLUMN IF NOT EXISTS t_lastmodif timestamp NOT NULL DEFAULT now();

-- Supplier orders: one header per shop, the headers of one order share entmulti
CREATE SEQUENCE entcde_entmulti_seq;
CREATE TABLE entcde (
    no_entcde bigserial PRIMARY KEY,
    code_ent bigint,
    entmulti bigint NOT NULL,
    no_magasin bigint NOT NULL,
    no_fournisseur bigint,
    no_collection bigint,
    coef_pa numeric(12,4) NOT NULL DEFAULT 1,
    libelle varchar(255),
    flagtype integer NOT NULL DEFAULT 0,
    t_qt_cde integer NOT NULL DEFAULT 0,
    annulation boolean NOT NULL DEFAULT false,
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE ligcde (
    no_ligcde bigserial PRIMARY KEY,
    no_entcde bigint NOT NULL,
    no_critmod bigint NOT NULL,
    dateprev date
);

CREATE TABLE detcde (
    no_detcde bigserial PRIMARY KEY,
    no_ligcde bigint NOT NULL,
    no_libtaille bigint,
    no_article bigint,
    pcf numeric(12,2) NOT NULL DEFAULT 0,
    pa numeric(12,2) NOT NULL DEFAULT 0,
    pv numeric(12,2) NOT NULL DEFAULT 0,
    qt_cde integer NOT NULL DEFAULT 0,
    qt_liv integer NOT NULL DEFAULT 0,
    qt_annulee integer NOT NULL DEFAULT 0
);

-- Receipts of supplier goods (tag = the preparation table's)
CREATE TABLE entmvt (
    no_entmvt bigserial PRIMARY KEY,
    tag varchar(50),
    no_collection bigint,
    annulation boolean NOT NULL DEFAULT false,
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE ligmvt (
    no_ligmvt bigserial PRIMARY KEY,
    no_entmvt bigint NOT NULL
);

CREATE TABLE detmvt (
    no_detmvt bigserial PRIMARY KEY,
    no_ligmvt bigint NOT NULL,
    no_article bigint,
    qt_liv integer NOT NULL DEFAULT 0,
    t_flag_type integer NOT NULL DEFAULT 0
);

-- Transfers and shop orders (typeent 32): a header, one row per shop, lines, details
CREATE TABLE mvtent (
    no_mvtent bigserial PRIMARY KEY,
    no_collection bigint,
    libelle varchar(255),
    typeent integer NOT NULL DEFAULT 0,
    tag varchar(100),
    datemvt date,
    coef_pa numeric(12,4) NOT NULL DEFAULT 1,
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE mvtmagasin (
    no_mvtmagasin bigserial PRIMARY KEY,
    no_mvtent bigint,
    code_ent bigint,
    no_magasin bigint,
    no_magasinlien bigint,
    tag varchar(100),
    typeent integer NOT NULL DEFAULT 0,
    annulation boolean NOT NULL DEFAULT false,
    quarantaine integer NOT NULL DEFAULT 0,
    t_qt_cde integer NOT NULL DEFAULT 0,
    t_qt_mvtcde integer NOT NULL DEFAULT 0,
    t_qt_a integer NOT NULL DEFAULT 0,
    datevalidation timestamp
);

CREATE TABLE mvtlig (
    no_mvtlig bigserial PRIMARY KEY,
    no_mvtmagasin bigint NOT NULL,
    no_critmod bigint
);

CREATE TABLE mvtdet (
    no_mvtdet bigserial PRIMARY KEY,
    no_mvtlig bigint NOT NULL,
    no_article bigint,
    no_libtaille bigint,
    qt_cde integer NOT NULL DEFAULT 0
);

-- Markdown prices per article and markdown plan (pvs1..pvs5: the steps)
CREATE TABLE soldeprix (
    no_article bigint NOT NULL,
    no_dispotaille bigint,
    no_soldemagasin bigint NOT NULL,
    pvs1 numeric(12,2), pvs2 numeric(12,2), pvs3 numeric(12,2), pvs4 numeric(12,2), pvs5 numeric(12,2)
);

CREATE TABLE task (
    no_task bigserial PRIMARY KEY,
    libelle varchar(255),
    traite boolean NOT NULL DEFAULT false,
    traite2 boolean NOT NULL DEFAULT false,
    datemodif timestamp,
    quarantaine integer NOT NULL DEFAULT 0
);
