-- Schema of the tables, views and functions the back end's SQL reads and writes (plainest working form).

-- Replication: every instruction sent to the replicator stand-in
CREATE TABLE operations (
    op_id bigserial PRIMARY KEY,
    op_date timestamp NOT NULL DEFAULT now(),
    priority integer NOT NULL,
    jobtype integer NOT NULL,
    instructions text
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

-- Stores, currencies and payment modes (PolarisPlus; magasin is owned by lists, the sale tables by till:
-- defined here as the dashboard reads them)
CREATE TABLE monnaies (
    no_monnaies bigint PRIMARY KEY,
    code_int integer,
    code_int_a varchar(3),
    nom varchar(50),
    symbole varchar(5)
);

CREATE TABLE magasin (
    no_magasin bigint PRIMARY KEY,
    code_magasin integer NOT NULL,
    nom varchar(100),
    ville varchar(100),
    ordre integer NOT NULL DEFAULT 0,
    no_monnaies bigint,
    no_site bigint,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

CREATE TABLE reglement (
    no_reglement bigint PRIMARY KEY,
    type_reg varchar(10) NOT NULL,
    libelle varchar(100),
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE entvte (
    no_entvte bigserial PRIMARY KEY,
    no_magasin bigint NOT NULL,
    date_vte date NOT NULL,
    libelle varchar(100),
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE ligvte (
    no_ligvte bigserial PRIMARY KEY,
    no_entvte bigint NOT NULL,
    heure time NOT NULL DEFAULT now(),
    annulation boolean NOT NULL DEFAULT false,
    typevente integer NOT NULL DEFAULT 0
);

CREATE TABLE detvte (
    no_detvte bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL,
    no_article bigint,
    pvtttc numeric(12,2),
    qt_vte numeric(12,3)
);

CREATE TABLE modreg (
    no_modreg bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL,
    no_reglement bigint NOT NULL,
    rg numeric(12,2),
    quarantaine integer NOT NULL DEFAULT 0
);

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
