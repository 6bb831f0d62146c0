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
