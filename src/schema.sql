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
    planned timestamp NOT NULL DEFAULT now()
);

-- Maintenance accesses opened with a licence server token
CREATE TABLE maintenanceaccess (
    no_maintenanceaccess bigserial PRIMARY KEY,
    utilisateur varchar(100),
    kind varchar(30),
    token text,
    opened timestamp NOT NULL DEFAULT now()
);
