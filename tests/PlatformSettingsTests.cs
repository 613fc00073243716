/*
 * Covers the install steps and lookups of SaasPlatSettingProvider, platform and computer reads in
 * PlatSettingProvider, and the Utility helpers for data-source keys, local machine id, registry
 * sub-key names and ping. Rows are seeded through Db and checked with SQL, in one test also inside
 * a second database named saas1 that is registered through SysConfigManager. Some reads go through
 * caches, so tests reset them or assert which value a cached read returns.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>Platform settings, SaaS settings, install steps and Utility.</summary>
    public class PlatformSettingsTests
    {
        private static SaasPlatSettingProvider Saas => SaasPlatSettingProvider.Instance;

        [Fact]
        public void InstallAndIntPlatIdMovesDefaultRowsRelationsAndGroups()
        {
            Db.Reset();
            Db.Plat(0, "default");
            Db.Plat(3, "other");
            Db.Rel("r1", "s1", "c1", platId: 0);
            Db.Exec("INSERT INTO T_TPM_SERVER_GROUP (F_GROUP_ID, F_PLAT_ID, F_GROUP_NAME) VALUES ('g1', 0, 'G')");

            // Rows of platform 0 in the plat and SaaS settings, relations and server groups move
            // to id 7, while platform 3 stays as it was. Id 0 itself is refused.
            Saas.InstallAndIntPlatId(7);

            Assert.Equal(7, Db.Scalar<int>("SELECT F_PLAT_ID FROM T_TPM_SAAS_PLAT_SETTING WHERE F_PLAT_CODE='default'"));
            Assert.Equal(7, Db.Scalar<int>("SELECT F_PLAT_ID FROM T_TPM_PLAT_SETTING WHERE F_PLAT_CODE='default'"));
            Assert.Equal(3, Db.Scalar<int>("SELECT F_PLAT_ID FROM T_TPM_PLAT_SETTING WHERE F_PLAT_CODE='other'"));
            Assert.Equal(7, Db.Scalar<int>("SELECT F_PLAT_ID FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_REL_ID='r1'"));
            Assert.Equal(7, Db.Scalar<int>("SELECT F_PLAT_ID FROM T_TPM_SERVER_GROUP WHERE F_GROUP_ID='g1'"));
            Assert.Equal("default", Saas.GetPlatSetting(7).PlatCode);
            Assert.Throws<ArgumentOutOfRangeException>(() => Saas.InstallAndIntPlatId(0));
        }

        [Fact]
        public void InstallAndIntLoclServerIpSetsThePlatformsLockServer()
        {
            Db.Reset();
            Db.Plat(7, "p7");
            Db.Plat(8, "p8");

            // Only platform 7's lock-server IP is written; platform 8 keeps null.
            Saas.InstallAndIntLoclServerIp(7, "10.1.2.3");

            Assert.Equal("10.1.2.3", Db.Scalar<string>("SELECT F_LOCK_SERVER_IP FROM T_TPM_PLAT_SETTING WHERE F_PLAT_ID=7"));
            Assert.Null(Db.Scalar<string>("SELECT F_LOCK_SERVER_IP FROM T_TPM_PLAT_SETTING WHERE F_PLAT_ID=8"));
        }

        [Fact]
        public void SaasSettingsAreReadByIdNameCodeAndListed()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            Db.Plat(2, "p2", saas: true, dataSourceKey: "saas1", deployType: 1);
            // Names in T_TPM_PLAT_SETTING are overwritten, so the later PlatName checks show that
            // the values come from the SaaS setting table.
            Db.Exec("UPDATE T_TPM_PLAT_SETTING SET F_PLAT_NAME='not saas'");

            var byId = Saas.GetPlatSetting(2);
            Assert.Equal("p2", byId.PlatCode);
            Assert.Equal("Plat p2", byId.PlatName);
            Assert.True(byId.IsSaasPlat);
            Assert.Equal("saas1", byId.DataSourceKey);
            Assert.Equal((DeployType)1, byId.DeployType);
            Assert.Equal("1.0", byId.PlatVersion);
            Assert.Equal("2.0", byId.ConfigVersion);
            Assert.Equal(1, Saas.GetPlatSettingByName("Plat p1").CustomId);
            Assert.Equal(2, Saas.GetPlatSettingByCode("p2").CustomId);
            // A second argument of 0 still finds p1. Unknown names or codes return null, while
            // empty or null ones throw ArgumentException.
            Assert.Equal(1, Saas.GetPlatSettingByCode("p1", 0).CustomId);
            Assert.Equal(new[] { "p1", "p2" }, Saas.ListPlatSetting().Select(a => a.PlatCode).OrderBy(a => a));

            Assert.Null(Saas.GetPlatSetting(9));
            Assert.Null(Saas.GetPlatSettingByName("none"));
            Assert.Null(Saas.GetPlatSettingByCode("none"));
            Assert.Null(Saas.GetPlatSettingByCode("none", null));
            Assert.Throws<ArgumentException>(() => Saas.GetPlatSettingByName(""));
            Assert.Throws<ArgumentException>(() => Saas.GetPlatSettingByCode(null));
            Assert.Throws<ArgumentException>(() => Saas.GetPlatSettingByCode("", 1));
        }

        [Fact]
        public void CachedPlatSettingByCodeRefillsItselfWhenItsEntryIsRemoved()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            // The second read still returns the first name, so the value is cached.
            Assert.Equal("Plat p1", Saas.GetPlatSettingByCode("p1").PlatName);
            Db.Exec("UPDATE T_TPM_SAAS_PLAT_SETTING SET F_PLAT_NAME='second'");
            Assert.Equal("Plat p1", Saas.GetPlatSettingByCode("p1").PlatName);

            EntryServiceProvider.Instance.ClearCache();
            Db.Exec("UPDATE T_TPM_SAAS_PLAT_SETTING SET F_PLAT_NAME='third'");

            // The test expects second: the value the table held when the cache was cleared, not
            // the one written after the clear.
            Assert.Equal("second", Saas.GetPlatSettingByCode("p1").PlatName);
        }

        [Fact]
        public void PlatSettingCarriesThePlatformsServiceRelationsForTheNetType()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            Db.Rel("r1", "s1", "c1", listenPort: 80, runStatus: 1);
            // r2 belongs to platform 2, so only r1 is carried.
            Db.Rel("r2", "s2", "c1", platId: 2);
            Db.RelNet("r1", 0, "10.0.0.1", 81);
            Db.RelNet("r1", 1, "1.2.3.4", 82);

            // With net type 1, only r1's type 1 address is kept. Without a net type, both
            // addresses come back, and an unknown platform gives null.
            var plat = PlatSettingProvider.Instance.GetPlatSetting(1, 1);

            Assert.Equal("p1", plat.PlatCode);
            var rel = Assert.Single(plat.RelComputerService);
            Assert.Equal("r1", rel.RelId);
            Assert.Equal(80, rel.ListenPort);
            Assert.True(rel.IsOpen);
            Assert.Equal((RunProcessedStatus)1, rel.RunStatus);
            var net = Assert.Single(rel.RelServiceNetType);
            Assert.Equal("1.2.3.4", net.InstanceAddress);
            Assert.Equal(82, net.InstancePort);
            Assert.Equal(2, PlatSettingProvider.Instance.GetPlatSetting(1).RelComputerService[0].RelServiceNetType.Count);
            Assert.Null(PlatSettingProvider.Instance.GetPlatSetting(5, null));
        }

        [Fact]
        public void DataSourceKeyOfASaasPlatformRoutesTheDaosToItsDatabase()
        {
            Db.Reset();
            var main = SysConfigManager.Instance.DataService.Default;
            // Registers a PostgreSQL source named saas1 whose catalog is the main catalog with
            // _saas appended, so rows written with the saas1 key go to a separate database.
            var saasSource = new DataSource { Name = "saas1", DatabaseType = DatabaseType.PostgreSql, ProviderName = main.ProviderName };
            saasSource.Properties.Add(new Property { Name = "DataSource", Value = "127.0.0.1" });
            saasSource.Properties.Add(new Property { Name = "InitialCatalog", Value = main.GetPropertyValue("InitialCatalog") + "_saas" });
            saasSource.Properties.Add(new Property { Name = "UserID", Value = "accessgate" });
            saasSource.Properties.Add(new Property { Name = "Password", Value = "accessgate" });
            SysConfigManager.Instance.ModifyDataBase(saasSource);
            Db.Reset();
            Db.Plat(1, "p1");
            Db.Plat(2, "p2", saas: true, dataSourceKey: "saas1");
            Db.Plat(3, "p3", dataSourceKey: "saas1");
            // p2 and computer c1 are also written into saas1's database, so reads for platform 2
            // can be told apart from reads of the main database.
            Db.Plat(2, "p2", saas: true, dataSourceKey: "saas1", dataSourceName: "saas1");
            Db.Exec("UPDATE T_TPM_PLAT_SETTING SET F_PLAT_NAME='in saas db'", "saas1");
            Db.Computer("c1", "saas server", dataSourceName: "saas1");

            // Only platform 2, which is SaaS and has a key, maps to saas1. Null, 0, the non-SaaS
            // platform 3 that has a key, and the unknown id 9 all map to default.
            Assert.Equal("default", Utility.GetDataSourceKey(null));
            Assert.Equal("default", Utility.GetDataSourceKey(0));
            Assert.Equal("default", Utility.GetDataSourceKey(1));
            Assert.Equal("default", Utility.GetDataSourceKey(3));
            Assert.Equal("default", Utility.GetDataSourceKey(9));
            Assert.Equal("saas1", Utility.GetDataSourceKey(2));
            // Platform 2 reads its computer and name from saas1, while platform 1 finds no c1 in
            // the main database.
            Assert.Equal("saas server", PlatSettingProvider.Instance.GetServiceComputer(2, "c1").ServerName);
            Assert.Equal("in saas db", PlatSettingProvider.Instance.GetPlatSetting(2).PlatName);
            Assert.Null(PlatSettingProvider.Instance.GetServiceComputer(1, "c1"));
        }

        [Fact]
        public void LocalMachineIdComesFromTheSettingElseFromTheLocalComputerRow()
        {
            Db.Reset();
            Db.Computer("c1", "other");
            // With no computer named ConfigConstString.LocalName the id is empty. Once such a row
            // exists, its id is returned and also stored in LocalMachineId.
            Assert.True(string.IsNullOrEmpty(Utility.GetLocalMachineId(1)));

            Db.Computer("c2", ConfigConstString.LocalName);
            CacheManager<object>.Reset();
            Assert.Equal("c2", Utility.GetLocalMachineId(1));
            Assert.Equal("c2", ConfigConstString.LocalMachineId);

            // After the row is deleted and the cache reset, the id is still c2. Setting the
            // LocalMachineId app setting then changes the result to m9.
            Db.Exec("DELETE FROM T_TPM_SERVICE_COMPUTER");
            CacheManager<object>.Reset();
            Assert.Equal("c2", Utility.GetLocalMachineId(1));

            SysConfigManager.Instance.AppSetting("LocalMachineId", "m9");
            Assert.Equal("m9", Utility.GetLocalMachineId(1));
        }

        [Fact]
        public void RegistrySubKeyNameFollowsTheSaasSetting()
        {
            Db.Reset();
            Db.Plat(2, "p2", saas: true);
            const string root = @"SOFTWARE\VALRELIO\AccessGate\1.0";
            // Without IsSaasSys, platform 2 maps to the default sub-key. With it on, null and 0
            // still do, a SaaS platform uses its code and an unknown id throws.
            Assert.Equal(root + @"\default", Utility.GetRegistrySubKeyName(2));

            SysConfigManager.Instance.AppSetting("IsSaasSys", "True");
            Assert.Equal(root + @"\default", Utility.GetRegistrySubKeyName(null));
            Assert.Equal(root + @"\default", Utility.GetRegistrySubKeyName(0));
            Assert.Equal(root + @"\p2", Utility.GetRegistrySubKeyName(2));
            Assert.Throws<PlatNotFoundException>(() => Utility.GetRegistrySubKeyName(9));
        }

        [Fact]
        public void PingReachesLoopbackAndRefusesAnEmptyHost()
        {
            // Loopback answers with Success, and an empty host throws.
            Assert.Equal(IPStatus.Success, Utility.Ping("127.0.0.1"));
            Assert.Throws<Exception>(() => Utility.Ping(""));
        }
    }
}
