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
