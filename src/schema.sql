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

-- Owned by catalog (classification) and lists (magasin): same columns, for the Dorrilix jobs
CREATE TABLE classification (
    no_classification bigserial PRIMARY KEY,
    libelle varchar(200),
    quarantaine integer NOT NULL DEFAULT 0,
    hscode varchar(20),
    t_coderef varchar(50) NOT NULL DEFAULT '',
    t_lastmodif timestamp NOT NULL DEFAULT now()
);

CREATE TABLE magasin (
    no_magasin bigint PRIMARY KEY,
    code_magasin integer,
    nom varchar(100),
    no_pays bigint,
    no_monnaies bigint,
    quarantaine integer NOT NULL DEFAULT 0
);
