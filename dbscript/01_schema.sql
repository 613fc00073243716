-- AccessGate schema for PostgreSQL 15: every table and column the DAOs under src/ read or write.
-- Plainest form: unquoted (lower-cased) identifiers, primary keys only, no foreign keys,
-- no other indexes, no defaults, no triggers. Only keys are NOT NULL.

-- Platform settings (PlatSettingDao, SaasPlatSettingDao).
-- F_PLAT_ID is not a key: SaasPlatSettingDao.InstallAndIntPlatId updates it.
CREATE TABLE T_TPM_PLAT_SETTING (
    F_PLAT_CODE        varchar(50)  NOT NULL PRIMARY KEY,
    F_PLAT_ID          integer,
    F_PLAT_NAME        varchar(100),
    F_IS_SAAS          integer,
    F_SAAS_PATH        varchar(255),
    F_PLAT_VERSION     varchar(50),
    F_CONFIG_VERSION   varchar(50),
    F_DATA_SOURCE_KEY  varchar(50),
    F_DEPLOY_TYPE      integer,
    F_LOCK_SERVER_IP   varchar(50)
);

CREATE TABLE T_TPM_SAAS_PLAT_SETTING (
    F_PLAT_CODE        varchar(50)  NOT NULL PRIMARY KEY,
    F_PLAT_ID          integer,
    F_PLAT_NAME        varchar(100),
    F_IS_SAAS          integer,
    F_SAAS_PATH        varchar(255),
    F_PLAT_VERSION     varchar(50),
    F_CONFIG_VERSION   varchar(50),
    F_DATA_SOURCE_KEY  varchar(50),
    F_DEPLOY_TYPE      integer
);

-- Servers (ServiceComputerDao, ServerGroupDao, ServerRoomDao).
CREATE TABLE T_TPM_SERVICE_COMPUTER (
    F_COMPUTER_ID             varchar(50)  NOT NULL PRIMARY KEY,
    F_ROOM_ID                 varchar(50),
    F_GROUP_ID                varchar(50),
    F_PARENT_ID               varchar(50),
    F_SERVER_TYPE             integer,
    F_IS_CLUSTER              integer,
    F_SERVER_NAME             varchar(100),
    F_SERVER_ALIAS            varchar(100),
    F_LOCAL_IP                varchar(50),
    F_INTERNET_IP             varchar(50),
    F_CONSOL_PORT             integer,
    F_SERVER_STATUS           integer,
    F_COMPUTER_CONFIG_STATUS  integer,
    F_POSITION                varchar(200),
    F_DESCRIPTION             varchar(500),
    F_ADD_TIME                timestamp,
    F_MODIFY_TIME             timestamp
);

CREATE TABLE T_TPM_SERVER_GROUP (
    F_GROUP_ID     varchar(50)  NOT NULL PRIMARY KEY,
    F_PLAT_ID      integer,
    F_GROUP_NAME   varchar(100),
    F_DESCRIPTION  varchar(500)
);

CREATE TABLE T_TPM_SERVER_ROOM (
    F_ROOM_ID    varchar(50)  NOT NULL PRIMARY KEY,
    F_ROOM_NAME  varchar(100),
    F_RACK       varchar(200)
);

-- Network types (NetTypeDao).
CREATE TABLE T_TPM_NETTYPE (
    F_NETTYPE_ID        integer      NOT NULL PRIMARY KEY,
    F_NETTYPE_NAME      varchar(100),
    F_ACCESS_GATE_HOST  varchar(255)
);

-- Service catalogue (ServiceStoreDao, TagsDao).
CREATE TABLE T_TPM_SERVICE_STORE (
    F_SERVICE_ID               varchar(50)  NOT NULL PRIMARY KEY,
    F_SERVICE_TYPE             integer,
    F_POWER_DEPEND_SERVICE_ID  varchar(50),
    F_PARENT_SERVICE_ID        varchar(50),
    F_SERVICE_CODE             varchar(100),
    F_SERVICE_NAME             varchar(100),
    F_IS_NEED_PORT             integer,
    F_BLANCE_TYPE              integer,
    F_RELY_TYPE                integer,
    F_DISTRIBUTE_FLAG          integer,
    F_DESCRIPTION              varchar(500),
    F_ADD_TIME                 timestamp,
    F_MODIFY_TIME              timestamp,
    F_LICENSE_PRODUCT_ID       integer,
    F_LICENSE_MODULE_ID        integer
);

-- Service deployed on a server (RelComputerServiceDao); F_COMPUTER_ID may be empty.
CREATE TABLE T_TPM_REL_COMPUTER_SERVICE (
    F_REL_ID       varchar(50)  NOT NULL PRIMARY KEY,
    F_PLAT_ID      integer,
    F_SERVICE_ID   varchar(50),
    F_COMPUTER_ID  varchar(50),
    F_LISTEN_PORT  integer,
    F_IS_OPEN      integer,
    F_RUNSTATUS    integer
);

-- Address of a deployed service per network type (RelServiceNetTypeDao).
CREATE TABLE T_TPM_RELSERVICE_NETTYPE (
    F_REL_TYPEID        varchar(50)  NOT NULL PRIMARY KEY,
    F_REL_ID            varchar(50),
    F_NETTYPE_ID        integer,
    F_INSTANCE_ADDRESS  varchar(255),
    F_INSTANCE_PORT     integer,
    F_ENABLED           integer,
    F_ADD_TIME          timestamp,
    F_MODIFY_TIME       timestamp
);

-- Start/stop queue (ServiceControlPoolDao).
CREATE TABLE T_TPM_SERVICE_CONTROL_POOL (
    F_POOLID          varchar(50)  NOT NULL PRIMARY KEY,
    F_REL_ID          varchar(50),
    F_TIMETICK_BATCH  bigint,
    F_OPERATE_FLAG    integer,
    F_STATUS          integer,
    F_ADD_TIME        timestamp,
    F_DONE_TIME       timestamp,
    F_OPERATE_NOTE    varchar(1000)
);

-- Tags (TagsDao).
CREATE TABLE T_TPM_TAGS (
    F_TAG       varchar(100)  NOT NULL PRIMARY KEY,
    F_TAG_NAME  varchar(100)
);

CREATE TABLE T_TPM_REL_TAG_SERVICE (
    F_TAG         varchar(100)  NOT NULL,
    F_SERVICE_ID  varchar(50)   NOT NULL,
    PRIMARY KEY (F_TAG, F_SERVICE_ID)
);

-- Storage nodes (FileStoreDao).
CREATE TABLE T_TPM_FILE_STORE (
    F_STORE_ID     varchar(50)  NOT NULL PRIMARY KEY,
    F_STORE_ALIAS  varchar(100),
    F_STORE_PATH   varchar(500),
    F_STORE_INDEX  integer,
    F_STATUS       integer,
    F_ADD_TIME     timestamp,
    F_MODIFY_TIME  timestamp
);

-- File storages and the apps stored in them (FileStorageDao).
CREATE TABLE T_FS_STORAGE (
    F_STORAGE_ID     varchar(50)  NOT NULL PRIMARY KEY,
    F_STORAGE_PATH   varchar(500),
    F_STORAGE_TITLE  varchar(100),
    F_STATUS         integer,
    F_ADD_TIME       timestamp,
    F_MODIFY_TIME    timestamp
);

CREATE TABLE T_FS_STORAGE_APP (
    F_APP_NAMESPACE  varchar(200)  NOT NULL PRIMARY KEY,
    F_APP_TITLE      varchar(100),
    F_STORAGE_ID     varchar(50)
);

-- Products and their updates (ProductDao).
CREATE TABLE T_TPM_PRODUCT (
    F_CODE     varchar(50)  NOT NULL PRIMARY KEY,
    F_VERSION  varchar(50)
);

CREATE TABLE T_TPM_PRODUCT_UPDATES (
    F_PRODUCT_CODE    varchar(50),
    F_UPDATE_VERSION  varchar(50),
    F_UPDATE_TIME     timestamp
);
