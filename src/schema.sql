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
    titre varchar(200),
    api boolean NOT NULL DEFAULT false,
    url varchar(500),
    no_rep_replicateur bigint,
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
    quarantaine integer NOT NULL DEFAULT 0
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

-- catalog (web-shop catalogue: models, variants, articles, sizes, reference lists, hierarchy, brands)
CREATE TABLE modele (
    no_modele bigint PRIMARY KEY,
    quarantaine integer NOT NULL DEFAULT 0,
    coderef bigint,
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
    no_categori bigint,
    garantielegale varchar(255),
    garantiedure varchar(255),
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
    coderef integer,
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
    typeurl integer NOT NULL DEFAULT 0,
    PRIMARY KEY (no_critmod, no_magasin, typeurl, index)
);
-- Reference code of a variant: the model's code followed by the variant's on three digits.
CREATE FUNCTION coderef(m bigint, c integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT COALESCE(m::text, '') || COALESCE(lpad(c::text, 3, '0'), '') $$;
CREATE FUNCTION coderefint(m bigint, c integer) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT COALESCE(NULLIF(regexp_replace(coderef(m, c), '[^0-9]', '', 'g'), '')::bigint, 0) $$;
-- A 12-digit code completed with its EAN-13 check digit (other codes unchanged).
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

-- SMS gateway stand-in (Zalvaren.PolarisMailing): accounts, campaigns (status: 0 draft, 1 canceled,
-- 2 completed, 3 ready, 4 sending, 5 running, 6 error) and their messages
CREATE TABLE smsaccount (
    code varchar(50) PRIMARY KEY,
    apikey varchar(64) NOT NULL,
    sendername varchar(11),
    credits integer NOT NULL DEFAULT 0
);

CREATE TABLE smscampaign (
    id bigserial PRIMARY KEY,
    accountcode varchar(50) NOT NULL,
    name varchar(200),
    message text,
    creationdate timestamp NOT NULL DEFAULT now(),
    planneddate timestamp,
    senddate timestamp,
    isadvertising boolean NOT NULL DEFAULT false,
    status integer NOT NULL DEFAULT 0,
    creditused integer NOT NULL DEFAULT 0
);

CREATE TABLE smsmessage (
    id bigserial PRIMARY KEY,
    idcampaign bigint NOT NULL,
    address varchar(30) NOT NULL,
    status varchar(30) NOT NULL,
    statusdate timestamp
);

-- Stores and currencies (tables of catalog) as the dashboard reads them; sales and payments are till's tables
ALTER TABLE monnaies ADD COLUMN code_int integer, ADD COLUMN nom varchar(50), ADD COLUMN symbole varchar(5);
ALTER TABLE magasin ADD COLUMN ordre integer NOT NULL DEFAULT 0;

-- Footfall counters (sens 0 in, 1 both, 2 out) and sales targets
CREATE TABLE compterpassage (
    no_compterpassage bigserial PRIMARY KEY,
    no_magasin bigint NOT NULL,
    date date NOT NULL,
    heure time NOT NULL,
    passage integer NOT NULL DEFAULT 0,
    sens integer NOT NULL DEFAULT 0,
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE objectif (
    no_objectif bigserial PRIMARY KEY,
    no_magasin bigint NOT NULL,
    date_vte date NOT NULL,
    ca_prev numeric(12,2),
    quarantaine integer NOT NULL DEFAULT 0
);

-- customers
-- Customer accounts (members); quarantaine 1 = marked for deletion (anonymised)
CREATE TABLE membre (
    no_membre bigserial PRIMARY KEY,
    civilite varchar(20),
    nom varchar(100),
    prenom varchar(100),
    email varchar(200),
    telephone varchar(50),
    mobile varchar(50),
    adresse varchar(300),
    code_postal varchar(20),
    ville varchar(100),
    pays varchar(100),
    date_naissance date,
    no_magasin bigint,
    optin_mail boolean,
    optin_sms boolean,
    quarantaine integer NOT NULL DEFAULT 0,
    date_creation timestamp NOT NULL DEFAULT now(),
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

-- External references of a customer, per connector prefix ("Dorrilix", a web shop's prefix)
CREATE TABLE membre_refext (
    prefix varchar(50) NOT NULL,
    refext varchar(100) NOT NULL,
    no_membre bigint NOT NULL,
    PRIMARY KEY (prefix, refext)
);

-- Vouchers: type 0 credit note (avoir), 1 gift cheque, 2 purchase voucher
CREATE TABLE bon (
    no_bon bigserial PRIMARY KEY,
    code varchar(50) NOT NULL UNIQUE,
    type integer NOT NULL DEFAULT 0,
    montant numeric(12,2) NOT NULL DEFAULT 0,
    solde numeric(12,2) NOT NULL DEFAULT 0,
    no_membre bigint,
    no_magasin bigint,
    date_emission timestamp NOT NULL DEFAULT now(),
    date_validite date,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

-- Dorrilix consignment items; date_vente/pv_vente are set when the item is sold
CREATE TABLE dorrilix (
    no_dorrilix bigserial PRIMARY KEY,
    code varchar(50) NOT NULL UNIQUE,
    libelle varchar(200),
    pvttc numeric(12,2),
    montantch numeric(12,2),
    exclient varchar(300),
    email varchar(200),
    no_membre bigint,
    no_classification bigint,
    no_magasin bigint,
    quarantaine integer NOT NULL DEFAULT 0,
    date_creation timestamp NOT NULL DEFAULT now(),
    date_vente timestamp,
    pv_vente numeric(12,2),
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

-- app (pairing, push, maintenance)
-- Pushes the web-push stand-in was asked to send
CREATE TABLE webpush (
    no_webpush bigserial PRIMARY KEY,
    no_appaccess bigint,
    endpoint text,
    message text,
    sent timestamp NOT NULL DEFAULT now()
);

-- Photo repairs planned (RepDaemon.PlanPhotoRepair)
CREATE TABLE photorepair (
    no_photorepair bigserial PRIMARY KEY,
    size varchar(20),
    backupserviceurl text,
    force boolean,
    planned timestamp NOT NULL DEFAULT now(),
    missing integer,
    done timestamp
);

-- Maintenance accesses opened with a licence server token
CREATE TABLE maintenanceaccess (
    no_maintenanceaccess bigserial PRIMARY KEY,
    utilisateur varchar(100),
    kind varchar(30),
    token text,
    opened timestamp NOT NULL DEFAULT now()
);

-- Loyalty cards of customers (points); no_magasin null = every store
CREATE TABLE carteclient (
    no_carte bigserial PRIMARY KEY,
    no_membre bigint,
    code varchar(50) UNIQUE,
    no_magasin bigint,
    points numeric(12,2) NOT NULL DEFAULT 0,
    date_fin date,
    date_debut date,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

-- Prepaid cards
CREATE TABLE cpcarte (
    no_cpcarte bigserial PRIMARY KEY,
    code varchar(50) NOT NULL UNIQUE,
    montant numeric(12,2) NOT NULL DEFAULT 0,
    solde numeric(12,2) NOT NULL DEFAULT 0,
    no_membre bigint,
    no_magasin bigint,
    date_emission timestamp NOT NULL DEFAULT now(),
    date_validite date,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

-- Customer mailing lists and their members
CREATE TABLE clidiffusion (
    no_diffusion bigserial PRIMARY KEY,
    libelle varchar(200),
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE membre_diffusion (
    no_diffusion bigint NOT NULL,
    no_membre bigint NOT NULL,
    PRIMARY KEY (no_diffusion, no_membre)
);

-- Reservations (click and collect) of a web channel (prefix): etat 0 open, 1 prepaid, 9 cancelled
CREATE TABLE cdeclient (
    no_cdeclient bigserial PRIMARY KEY,
    code varchar(30) NOT NULL UNIQUE,
    prefix varchar(50) NOT NULL DEFAULT '',
    refext varchar(100),
    no_membre bigint,
    no_magasin bigint NOT NULL,
    etat integer NOT NULL DEFAULT 0,
    date_creation timestamp NOT NULL DEFAULT now(),
    date_retrait date,
    montant numeric(12,2) NOT NULL DEFAULT 0,
    acompte numeric(12,2) NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

CREATE TABLE detcdeclient (
    no_detcdeclient bigserial PRIMARY KEY,
    no_cdeclient bigint NOT NULL,
    no_article bigint,
    code_barre varchar(50) NOT NULL,
    libelle varchar(200),
    qte integer NOT NULL,
    pu numeric(12,2) NOT NULL DEFAULT 0
);

CREATE TABLE reglcdeclient (
    no_reglcdeclient bigserial PRIMARY KEY,
    no_cdeclient bigint NOT NULL,
    type varchar(20) NOT NULL,
    montant numeric(12,2) NOT NULL,
    reference varchar(100),
    date timestamp NOT NULL DEFAULT now()
);

-- Web sales cancelled through their channel (the cancelling ticket is a ticket of its own)
CREATE TABLE ligvte_annulee (
    no_ligvte bigint PRIMARY KEY,
    date_annulation timestamp NOT NULL DEFAULT now()
);

-- till
-- Sales days, tickets (ligvte.signature: version, time, signature, previous signature, tab-separated), lines, payments
CREATE TABLE entvte (
    no_entvte bigserial PRIMARY KEY,
    no_magasin bigint NOT NULL,
    date_vte date NOT NULL DEFAULT CURRENT_DATE,
    libelle varchar(100),
    cloture boolean NOT NULL DEFAULT false,
    protege boolean NOT NULL DEFAULT false,
    mode_ecole boolean NOT NULL DEFAULT false,
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE ligvte (
    no_ligvte bigserial PRIMARY KEY,
    no_entvte bigint NOT NULL,
    ndebit bigint NOT NULL,
    heure timestamp NOT NULL DEFAULT now(),
    no_caissier bigint,
    no_carte bigint,
    no_membre bigint,
    montant numeric(14,2) NOT NULL DEFAULT 0,
    typevente integer NOT NULL DEFAULT 0,
    annulation boolean NOT NULL DEFAULT false,
    nom_logiciel varchar(50),
    tag varchar(100),
    impression_email boolean NOT NULL DEFAULT false,
    impression_demande boolean NOT NULL DEFAULT false,
    signature text
);

CREATE TABLE detvte (
    no_detvte bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL,
    no_article bigint,
    code_barre varchar(50),
    libelle varchar(200),
    qt_vte integer NOT NULL DEFAULT 1,
    pvt numeric(14,2) NOT NULL DEFAULT 0,
    pvtttc numeric(14,2) NOT NULL DEFAULT 0,
    statut integer NOT NULL DEFAULT 0,
    defectueux boolean NOT NULL DEFAULT false
);

-- Payment types (type_reg: "ESP", "CB", "BON", ...; taux: rate of the type's currency)
CREATE TABLE reglement (
    no_reglement bigint PRIMARY KEY,
    type_reg varchar(20) NOT NULL,
    libelle varchar(100),
    taux numeric(14,6) NOT NULL DEFAULT 1
);

CREATE TABLE modreg (
    no_modreg bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL,
    no_reglement bigint,
    no_bon bigint,
    rg numeric(14,2) NOT NULL DEFAULT 0,
    rg_devise numeric(14,2),
    quarantaine integer NOT NULL DEFAULT 0
);

-- NF525 audit log: each line signed with the line before it
CREATE TABLE nf525_audit (
    id integer NOT NULL,
    terminal varchar(20) NOT NULL,
    operation integer NOT NULL,
    descriptif varchar(200),
    horodatage timestamp NOT NULL,
    informations text,
    notes text,
    utilisateur varchar(100),
    derniere_signature text,
    signature text NOT NULL,
    PRIMARY KEY (terminal, id)
);

-- Printer stand-in: each print or e-mail of a document
CREATE TABLE impression (
    no_impression bigserial PRIMARY KEY,
    date timestamp NOT NULL DEFAULT now(),
    imprimante varchar(100),
    document varchar(200),
    raison text,
    email varchar(200),
    fichier text
);

-- Catalogue tables (code, critcode, critmod, libtaille, article) are catalog's; carteclient and bon are customers'


-- catalog: the stores' country and currency (table magasin of lists), the taxes of the web-shop feed
ALTER TABLE magasin ADD COLUMN no_pays bigint, ADD COLUMN no_monnaies bigint, ADD COLUMN t_lastmodif timestamp NOT NULL DEFAULT now();
CREATE TABLE taxe (
    no_taxe bigint PRIMARY KEY,
    no_groupe_taxe bigint,
    no_pays bigint
);
CREATE TABLE tauxtaxe (
    no_taxe bigint NOT NULL,
    taux numeric(6,3) NOT NULL,
    date_debut timestamp NOT NULL,
    date_fin timestamp NOT NULL
);
-- rfid (movements by barcode/GTIN, stock and price feed, markdowns, RFID serials, parcels)
-- Columns the movement and scan SQL reads on catalog's tables (size -> variant and size label, code -> size)
ALTER TABLE dispotaille ADD COLUMN no_critmod bigint, ADD COLUMN no_libtaille bigint;
ALTER TABLE critcode ADD COLUMN no_dispotaille bigint;
CREATE TABLE fournisseur (no_fournisseur bigint PRIMARY KEY, nom varchar(100));

-- Markdown (solde) and promotion plans: steps 1..6 start at dateN with pN % off and price pvsN, until date_fin
CREATE TABLE soldeentete (no_soldeentete bigint PRIMARY KEY, libelle varchar(100), code varchar(50) NOT NULL DEFAULT '',
    magasin boolean NOT NULL DEFAULT true, internet boolean NOT NULL DEFAULT false, promotion boolean NOT NULL DEFAULT false,
    quarantaine integer NOT NULL DEFAULT 0, t_lastmodif timestamp NOT NULL DEFAULT now());
CREATE TABLE soldemagasin (no_soldemagasin bigint PRIMARY KEY, no_soldeentete bigint, no_magasin bigint,
    date1 date, date2 date, date3 date, date4 date, date5 date, date6 date, date_fin date,
    quarantaine integer NOT NULL DEFAULT 0, t_lastmodif timestamp NOT NULL DEFAULT now());
CREATE TABLE soldeprix (no_soldeprix bigserial PRIMARY KEY, no_soldemagasin bigint, no_article bigint,
    p1 numeric(6,2) NOT NULL DEFAULT 0, p2 numeric(6,2) NOT NULL DEFAULT 0, p3 numeric(6,2) NOT NULL DEFAULT 0,
    p4 numeric(6,2) NOT NULL DEFAULT 0, p5 numeric(6,2) NOT NULL DEFAULT 0, p6 numeric(6,2) NOT NULL DEFAULT 0,
    pvs1 numeric(12,2) NOT NULL DEFAULT 0, pvs2 numeric(12,2) NOT NULL DEFAULT 0, pvs3 numeric(12,2) NOT NULL DEFAULT 0,
    pvs4 numeric(12,2) NOT NULL DEFAULT 0, pvs5 numeric(12,2) NOT NULL DEFAULT 0, pvs6 numeric(12,2) NOT NULL DEFAULT 0,
    quarantaine integer NOT NULL DEFAULT 0, t_lastmodif timestamp NOT NULL DEFAULT now());

-- Price of the step of a price row running on a date (0 when none)
CREATE FUNCTION soldeprix_pvs(sp soldeprix, sm soldemagasin, d date) RETURNS numeric LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN d < sm.date1 OR d > sm.date_fin THEN 0
        WHEN sm.date6 IS NOT NULL AND d >= sm.date6 THEN sp.pvs6 WHEN sm.date5 IS NOT NULL AND d >= sm.date5 THEN sp.pvs5
        WHEN sm.date4 IS NOT NULL AND d >= sm.date4 THEN sp.pvs4 WHEN sm.date3 IS NOT NULL AND d >= sm.date3 THEN sp.pvs3
        WHEN sm.date2 IS NOT NULL AND d >= sm.date2 THEN sp.pvs2 ELSE sp.pvs1 END $$;

-- Best markdown or promotion price of an article on a date among the plans asked for (0 when none)
CREATE FUNCTION returnsolde(bigint, varchar, boolean, boolean, boolean, boolean, varchar) RETURNS numeric LANGUAGE sql STABLE AS $$
    SELECT COALESCE(MIN(p), 0) FROM (
        SELECT soldeprix_pvs(sp, sm, $2::date) AS p FROM soldeprix sp
        JOIN soldemagasin sm ON sm.no_soldemagasin = sp.no_soldemagasin JOIN soldeentete se ON se.no_soldeentete = sm.no_soldeentete
        WHERE sp.no_article = $1 AND sp.quarantaine = 0 AND sm.quarantaine = 0 AND se.quarantaine = 0
          AND ((se.promotion AND $4) OR (NOT se.promotion AND $3)) AND ((se.internet AND $5) OR (se.magasin AND $6))
          AND ($7 = '' OR se.code = $7)) AS t WHERE p > 0 $$;

-- Purchase orders
CREATE TABLE entcde (no_entcde bigint PRIMARY KEY, code_ent bigint, no_collection bigint, no_fournisseur bigint, no_magasin bigint, coef_pa numeric(8,4),
    entmulti boolean NOT NULL DEFAULT false, tag varchar(100), annulation boolean NOT NULL DEFAULT false, quarantaine integer NOT NULL DEFAULT 0,
    maj integer NOT NULL DEFAULT 2, qt_cde integer NOT NULL DEFAULT 0, qt_liv integer NOT NULL DEFAULT 0, qt_ann integer NOT NULL DEFAULT 0);
CREATE TABLE ligcde (no_ligcde bigint PRIMARY KEY, no_entcde bigint, no_critmod bigint);
CREATE TABLE detcde (no_detcde bigserial PRIMARY KEY, no_ligcde bigint, no_article bigint, qt_cde integer NOT NULL DEFAULT 0,
    qt_liv integer NOT NULL DEFAULT 0, qt_ann integer NOT NULL DEFAULT 0, date_liv timestamp, t_lastmodif timestamp NOT NULL DEFAULT now());

-- Stock movements: ids are (sequence << 14) | NUR; code_ent likewise (printed as NUR-sequence)
CREATE SEQUENCE mvt_seq;
CREATE TABLE mvtent (no_mvtent bigint PRIMARY KEY, no_collection bigint);
CREATE TABLE mvtmagasin (no_mvtmagasin bigint PRIMARY KEY, no_mvtent bigint, code_ent bigint, typeent integer NOT NULL, soustypemvt integer NOT NULL DEFAULT 0,
    no_magasin bigint, no_magasinlien bigint, lien bigint, tag varchar(100), libelle varchar(200), no_collection bigint, no_barreent bigint,
    date_mvt timestamp NOT NULL DEFAULT now(), datecreate timestamp NOT NULL DEFAULT now(), isnotmaj boolean NOT NULL DEFAULT false,
    annulation boolean NOT NULL DEFAULT false, quarantaine integer NOT NULL DEFAULT 0, maj integer NOT NULL DEFAULT 2,
    t_qt_cde integer NOT NULL DEFAULT 0, t_qt_mvtcde integer NOT NULL DEFAULT 0, t_qt_a integer NOT NULL DEFAULT 0, t_lastmodif timestamp NOT NULL DEFAULT now());
CREATE TABLE mvtmagasindet (no_mvtmagasindet bigserial PRIMARY KEY, no_mvtmagasin bigint, no_article bigint, qte integer NOT NULL DEFAULT 0,
    qte_cde integer NOT NULL DEFAULT 0, pva numeric(12,2), t_lastmodif timestamp NOT NULL DEFAULT now());
CREATE VIEW _view_mouvement AS
    SELECT e.no_mvtmagasin AS keytlr, e.lien, e.code_ent, e.date_mvt, e.typeent AS typemvt, e.soustypemvt, e.no_magasin, m.code_magasin,
        e.no_magasinlien, ml.code_magasin AS code_magasinlien, e.datecreate, e.isnotmaj, e.tag, e.libelle, e.annulation,
        (e.t_qt_cde - e.t_qt_mvtcde - e.t_qt_a) > 0 AS reste, e.t_qt_cde, e.t_qt_mvtcde, e.maj, e.t_lastmodif
    FROM mvtmagasin e LEFT JOIN magasin m ON m.no_magasin = e.no_magasin LEFT JOIN magasin ml ON ml.no_magasin = e.no_magasinlien
    WHERE e.quarantaine = 0;
CREATE VIEW _view_mouvementdet AS
    SELECT d.no_mvtmagasindet, e.no_mvtmagasin AS keytlr, e.lien, e.typeent AS typemvt, d.qte_cde > d.qte AS reste, e.no_magasin, e.no_magasinlien,
        d.no_article, d.qte, d.qte_cde, d.pva, GREATEST(d.t_lastmodif, e.t_lastmodif) AS t_lastmodif
    FROM mvtmagasindet d JOIN mvtmagasin e ON e.no_mvtmagasin = d.no_mvtmagasin WHERE e.quarantaine = 0;

-- Movement entry by barcode: a header, its links (orders or movements) and its scanned codes
CREATE TABLE barreent (no_barreent bigserial PRIMARY KEY, typeent integer NOT NULL, libelle varchar(200), no_magasin bigint, no_magasinlien bigint,
    no_membre bigint, no_invent bigint, no_profil bigint, coefpa numeric(8,4), notask bigint, tag varchar(100), lienauto boolean NOT NULL DEFAULT false,
    politique integer, option text, cloture boolean NOT NULL DEFAULT false, datecreate timestamp NOT NULL DEFAULT now(), t_lastmodif timestamp NOT NULL DEFAULT now());
CREATE TABLE barrelien (no_barreent bigint NOT NULL, no_lien bigint NOT NULL);
CREATE TABLE barrecode (no_barrecode bigserial PRIMARY KEY, no_barreent bigint NOT NULL, code varchar(50), qte integer NOT NULL DEFAULT 1,
    no_dispotaille bigint, no_critmod bigint, datescan timestamp NOT NULL DEFAULT now());

-- Bulk edits queued by scan (price change chgpv), applied at close
CREATE TABLE scanjob (no_scanjob bigserial PRIMARY KEY, session varchar(64), commande varchar(20), code varchar(50), info varchar(100),
    no_dispotaille bigint, datescan timestamp NOT NULL DEFAULT now());

-- RFID serials printed per GTIN, NUR and store (serialrfid = (sequence << 14) | NUR)
CREATE TABLE serialrfid (gtin varchar(14), serialrfid bigint, nur integer, no_magasin bigint, no_dispotaille bigint, t_lastmodif timestamp NOT NULL DEFAULT now());

-- Parcels on the preparation tables and the variants they hold
-- (tableprepare, tablepreparecritmod: lists' tables, with the columns rfid reads added at the catalog merge)
ALTER TABLE tableprepare ADD COLUMN nomtable varchar(50), ADD COLUMN dateinsert timestamp NOT NULL DEFAULT now(), ADD COLUMN annuler boolean NOT NULL DEFAULT false, ADD COLUMN t_lastmodif timestamp NOT NULL DEFAULT now();

-- Central exchange (Meta): a last-change date on the reference tables it sends
ALTER TABLE fournisseur ADD COLUMN IF NOT EXISTS t_lastmodif timestamp NOT NULL DEFAULT now();
ALTER TABLE grille_taille ADD COLUMN IF NOT EXISTS t_lastmodif timestamp NOT NULL DEFAULT now();
ALTER TABLE clidiffusion ADD COLUMN IF NOT EXISTS t_lastmodif timestamp NOT NULL DEFAULT now();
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

CREATE TABLE task (
    no_task bigserial PRIMARY KEY,
    libelle varchar(255),
    traite boolean NOT NULL DEFAULT false,
    traite2 boolean NOT NULL DEFAULT false,
    datemodif timestamp,
    quarantaine integer NOT NULL DEFAULT 0
);

-- Supplier orders (rfid's entcde/ligcde/detcde): the shop headers of one order share the number entmulti
CREATE SEQUENCE entcde_entmulti_seq;
ALTER TABLE entcde ALTER COLUMN entmulti DROP NOT NULL, ALTER COLUMN entmulti DROP DEFAULT, ALTER COLUMN entmulti TYPE bigint USING NULL;
ALTER TABLE entcde ADD COLUMN IF NOT EXISTS libelle varchar(255), ADD COLUMN IF NOT EXISTS flagtype integer NOT NULL DEFAULT 0;
ALTER TABLE ligcde ADD COLUMN IF NOT EXISTS dateprev date;
ALTER TABLE detcde ADD COLUMN IF NOT EXISTS no_libtaille bigint, ADD COLUMN IF NOT EXISTS pcf numeric(12,2) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS pa numeric(12,2) NOT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS pv numeric(12,2) NOT NULL DEFAULT 0;

-- Transfers and shop orders (rfid's mvtent/mvtmagasin; typeent 32): lines and details per shop row
ALTER TABLE mvtent ADD COLUMN IF NOT EXISTS libelle varchar(255), ADD COLUMN IF NOT EXISTS typeent integer NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS tag varchar(100), ADD COLUMN IF NOT EXISTS datemvt date, ADD COLUMN IF NOT EXISTS coef_pa numeric(12,4) NOT NULL DEFAULT 1;
ALTER TABLE mvtmagasin ADD COLUMN IF NOT EXISTS datevalidation timestamp;
ALTER TABLE soldeprix ADD COLUMN IF NOT EXISTS no_dispotaille bigint;
