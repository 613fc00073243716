/*
 * Seeds and resets the PostgreSQL test data for the service tests through LiteDB. Reset empties
 * the default and saas1 data sources, restores the shipped settings and clears the shared cache.
 * Each other helper inserts one row, filling the columns the tests never vary with fixed values.
 */
using System;
using System.IO;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.GSqlWraper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceImp.Tests
{
    /// <summary>
    /// Test rows and settings: every test starts from empty tables, empty caches and the shipped settings.
    /// </summary>
    internal static class Db
    {
        public const int PlatId = 1;

        public static void Reset()
        {
            // Only data sources present in the current settings are truncated, so saas1 is skipped
            // when it is not configured.
            foreach (string source in new[] { "default", "saas1" }.Where(s => SysConfigManager.Instance.DataService.DataSources.Any(d => d.Name == s)))
            {
                // The DO block loops over every table in the public schema and truncates each one,
                // so rows from one test never reach the next.
                LiteDB.ExecuteNonQuery("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP EXECUTE 'TRUNCATE ' || t; END LOOP; END $$;",
                    dataSourceName: source);
            }
            var shipped = Xml.XmlDeserialize<SysConfig>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shipped", "Valrelio.config")));
            // LocalMachineId is cleared first so that it stays empty unless the shipped file sets
            // it.
            SysConfigManager.Instance.AppSetting("LocalMachineId", "");
            shipped.AppSettings.ForEach(a => SysConfigManager.Instance.AppSetting(a.Name, a.Value));
            shipped.DataService.DataSources.ForEach(SysConfigManager.Instance.ModifyDataBase);
            SysConfigManager.Instance.LockServerAddress = null;
            // Drops cached lookups so that reads after Reset come from the emptied tables.
            CacheManager<object>.Reset();
        }

        public static int Exec(string sql, string dataSourceName = null)
        {
            return LiteDB.ExecuteNonQuery(sql, dataSourceName: dataSourceName);
        }

        public static void Plat(int platId, string code, bool saas = false, string dataSourceKey = "default", int deployType = 0, string dataSourceName = null)
        {
            // The same platform row goes into both the SaaS settings table and the plain settings
            // table, named 'Plat {code}', with platform version 1.0 and config version 2.0.
            foreach (string table in new[] { "T_TPM_SAAS_PLAT_SETTING", "T_TPM_PLAT_SETTING" })
            {
                Exec(string.Format("INSERT INTO {0} (F_PLAT_CODE, F_PLAT_ID, F_PLAT_NAME, F_IS_SAAS, F_DATA_SOURCE_KEY, F_DEPLOY_TYPE, F_PLAT_VERSION, F_CONFIG_VERSION) " +
                    "VALUES ('{1}', {2}, 'Plat {1}', {3}, '{4}', {5}, '1.0', '2.0')", table, code, platId, saas ? 1 : 0, dataSourceKey, deployType), dataSourceName);
            }
        }

        public static void Computer(string id, string name, int serverType = 1, string ip = "127.0.0.1", string parentId = null, bool cluster = false,
            string groupId = null, string roomId = null, int? consolPort = null, int configStatus = 0, string dataSourceName = null)
        {
            // The alias repeats the name and the internet IP repeats the local IP. Server status
            // is 1, and null ids or a null console port become SQL NULL.
            Exec(string.Format("INSERT INTO T_TPM_SERVICE_COMPUTER (F_COMPUTER_ID, F_ROOM_ID, F_GROUP_ID, F_PARENT_ID, F_SERVER_TYPE, F_IS_CLUSTER, F_SERVER_NAME, F_SERVER_ALIAS, " +
                "F_LOCAL_IP, F_INTERNET_IP, F_CONSOL_PORT, F_SERVER_STATUS, F_COMPUTER_CONFIG_STATUS, F_ADD_TIME, F_MODIFY_TIME) VALUES ('{0}', {1}, {2}, {3}, {4}, {5}, '{6}', '{6}', " +
                "'{7}', '{7}', {8}, 1, {9}, now(), now())", id, Quote(roomId), Quote(groupId), Quote(parentId), serverType, cluster ? 1 : 0, name, ip,
                consolPort.HasValue ? consolPort.ToString() : "NULL", configStatus), dataSourceName);
        }

        public static void Service(string id, string code, int relyType = 3, bool needPort = false, int blanceType = 0, int? licenseProductId = null,
            string parentServiceId = null, string powerDependServiceId = null)
        {
            // The service is named 'Service {code}', with type 0 and distribute flag 0. Unlike
            // Plat and Computer, this helper and the later ones pass no data source name to Exec.
            Exec(string.Format("INSERT INTO T_TPM_SERVICE_STORE (F_SERVICE_ID, F_SERVICE_TYPE, F_POWER_DEPEND_SERVICE_ID, F_PARENT_SERVICE_ID, F_SERVICE_CODE, F_SERVICE_NAME, " +
                "F_IS_NEED_PORT, F_BLANCE_TYPE, F_RELY_TYPE, F_DISTRIBUTE_FLAG, F_ADD_TIME, F_MODIFY_TIME, F_LICENSE_PRODUCT_ID) VALUES ('{0}', 0, {1}, {2}, '{3}', 'Service {3}', " +
                "{4}, {5}, {6}, 0, now(), now(), {7})", id, Quote(powerDependServiceId), Quote(parentServiceId), code, needPort ? 1 : 0, blanceType, relyType,
                licenseProductId.HasValue ? licenseProductId.ToString() : "NULL"));
        }

        public static void Rel(string relId, string serviceId, string computerId, int listenPort = 0, bool open = true, int runStatus = 0, int platId = PlatId)
        {
            Exec(string.Format("INSERT INTO T_TPM_REL_COMPUTER_SERVICE (F_REL_ID, F_PLAT_ID, F_SERVICE_ID, F_COMPUTER_ID, F_LISTEN_PORT, F_IS_OPEN, F_RUNSTATUS) " +
                "VALUES ('{0}', {1}, '{2}', '{3}', {4}, {5}, {6})", relId, platId, serviceId, computerId, listenPort, open ? 1 : 0, runStatus));
        }

        public static void RelNet(string relId, int netTypeId, string address, int? port = null, bool enabled = true)
        {
            // The row id is relId and netTypeId joined by an underscore, for example ra_1. A
            // missing port becomes NULL.
            Exec(string.Format("INSERT INTO T_TPM_RELSERVICE_NETTYPE (F_REL_TYPEID, F_REL_ID, F_NETTYPE_ID, F_INSTANCE_ADDRESS, F_INSTANCE_PORT, F_ENABLED, F_ADD_TIME, F_MODIFY_TIME) " +
                "VALUES ('{0}_{1}', '{0}', {1}, '{2}', {3}, {4}, now(), now())", relId, netTypeId, address, port.HasValue ? port.ToString() : "NULL", enabled ? 1 : 0));
        }

        public static void NetType(int id, string name, string host)
        {
            Exec(string.Format("INSERT INTO T_TPM_NETTYPE (F_NETTYPE_ID, F_NETTYPE_NAME, F_ACCESS_GATE_HOST) VALUES ({0}, '{1}', '{2}')", id, name, host));
        }

        private static string Quote(string value)
        {
            // Null becomes the SQL keyword NULL. Any other value is wrapped in single quotes
            // exactly as given.
            return value == null ? "NULL" : "'" + value + "'";
        }

        public static T Scalar<T>(string sql, string dataSourceName = null)
        {
            return LiteDB.ExecuteScalar<T>(sql, dataSourceName: dataSourceName);
        }
    }
}
