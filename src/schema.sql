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

-- Minimal catalogue / customer tables the till reads (owned by catalog and customers; reconcile at merge)
CREATE TABLE code (
    no_code bigserial PRIMARY KEY,
    code varchar(50) NOT NULL,
    type integer NOT NULL DEFAULT 0
);

CREATE TABLE critcode (
    no_code bigint NOT NULL,
    no_critmod bigint NOT NULL,
    no_libtaille bigint
);

CREATE TABLE critmod (
    no_critmod bigint PRIMARY KEY,
    libelle varchar(200)
);

CREATE TABLE libtaille (
    no_libtaille bigint PRIMARY KEY,
    libelle varchar(50)
);

CREATE TABLE article (
    no_article bigserial PRIMARY KEY,
    no_critmod bigint NOT NULL,
    no_magasin bigint NOT NULL,
    no_libtaille bigint,
    stock numeric(14,3) NOT NULL DEFAULT 0,
    pva numeric(14,2)
);

CREATE TABLE carteclient (
    no_carte bigint PRIMARY KEY,
    no_membre bigint,
    code varchar(50),
    no_magasin bigint,
    points numeric(14,2) NOT NULL DEFAULT 0,
    date_fin date
);

CREATE TABLE bon (
    no_bon bigint PRIMARY KEY,
    code varchar(50) NOT NULL,
    montant numeric(14,2) NOT NULL,
    utilise boolean NOT NULL DEFAULT false
);
