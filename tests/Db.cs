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
            foreach (string source in new[] { "default", "saas1" }.Where(s => SysConfigManager.Instance.DataService.DataSources.Any(d => d.Name == s)))
            {
                LiteDB.ExecuteNonQuery("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP EXECUTE 'TRUNCATE ' || t; END LOOP; END $$;",
                    dataSourceName: source);
            }
            var shipped = Xml.XmlDeserialize<SysConfig>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shipped", "Valrelio.config")));
            SysConfigManager.Instance.AppSetting("LocalMachineId", "");
            shipped.AppSettings.ForEach(a => SysConfigManager.Instance.AppSetting(a.Name, a.Value));
            shipped.DataService.DataSources.ForEach(SysConfigManager.Instance.ModifyDataBase);
            SysConfigManager.Instance.LockServerAddress = null;
            CacheManager<object>.Reset();
        }

        public static int Exec(string sql, string dataSourceName = null)
        {
            return LiteDB.ExecuteNonQuery(sql, dataSourceName: dataSourceName);
        }

        public static T Scalar<T>(string sql, string dataSourceName = null)
        {
            return LiteDB.ExecuteScalar<T>(sql, dataSourceName: dataSourceName);
        }
    }
}
