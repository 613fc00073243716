/*
 * Drives lock-token licensing, lock-server and platform set-up, and database configuration through
 * SystemResourceProvider and PlatSettingProvider. Each effect is checked in ConfigConstString, in
 * the config file reread from disk and in table rows. Every lock-token call here is expected to be
 * refused, so only the refusal and error paths are checked. The singletons are shared by all
 * tests, so each test starts with Db.Reset. Tests that add apps or data sources undo them in a
 * finally block, through Cleanup or by restoring the default source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.AccessGate.Common.SysConfig.ConfigValue;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>Lock-token licence (the stand-in always refuses) and system configuration through SystemResourceProvider.</summary>
    public class LicenceAndConfigTests
    {
        /// <summary>
        /// Short aliases for the static singletons; anything changed through them stays visible to
        /// later tests.
        /// </summary>
        private static SystemResourceProvider P { get { return SystemResourceProvider.Instance; } }
        private static SysConfigManager M { get { return SysConfigManager.Instance; } }
        private const int Id = Db.PlatId;
        /// <summary>
        /// A catalog name used to build data sources whose connection is expected to fail.
        /// </summary>
        private const string NoDb = "accessgate_missing_db";
        private const string Cat = DataBaseConstStr.INITIALCATALOG;

        /// <summary>
        /// Reads the persisted config rather than the in-memory manager, so the tests can tell
        /// written values from cached ones.
        /// </summary>
        private static SysConfig FileConfig()
        {
            return Xml.XmlDeserialize<SysConfig>(File.ReadAllText(Path.Combine(ConfigConstString.ValrelioInstallPath, ConfigConstString.ValrelioConfigFileName)));
        }

        /// <summary>
        /// The catalog test expects 0 for the computer made master and 1 for the computer that held
        /// that role before.
        /// </summary>
        private static int Role(string id)
        {
            return Db.Scalar<int>("SELECT F_SERVER_TYPE FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_ID='" + id + "'");
        }

        /// <summary>
        /// Copies the default data source under a new name and clears ProviderName, so tests can
        /// check that it is filled back in as Npgsql. A null catalog or password keeps the
        /// default's value.
        /// </summary>
        private static DatabaseConfig Config(string name, string catalog, string password = null)
        {
            var d = new DatabaseConfig(M.DataService.Default) { ConfigName = name, ProviderName = null };
            d.InitialCatalog = catalog ?? d.InitialCatalog;
            d.Password = password ?? d.Password;
            return d;
        }

        /// <summary>
        /// Creates a temp app folder with a biz subfolder holding Biz.config, which is a serialized
        /// list with one PostgreSQL source named biz. It then registers the app in M.Apps and
        /// returns that file's path. InstallPath ends with a backslash and BizPath starts with one;
        /// Cleanup trims the trailing one before deleting the folder.
        /// </summary>
        private static string BizApp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lcfg_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "biz"));
            var biz = new DataSource { Name = "biz", DatabaseType = DatabaseType.PostgreSql, ProviderName = "Npgsql" };
            biz.Properties.Add(new Property { Name = DataBaseConstStr.DATASOURCE, Value = "127.0.0.1" });
            biz.Properties.Add(new Property { Name = DataBaseConstStr.PASSWORD, Value = "bizpw" });
            string path = Path.Combine(dir, "biz", "Biz.config");
            File.WriteAllText(path, Xml.SerializeToXmlStr(new List<DataSource> { biz }, true));
            M.Apps.Add(new ValrelioApp { Name = "BizApp", InstallPath = dir + "\\", BizPath = "\\biz", BizConfigPath = "Biz.config" });
            return path;
        }

        /// <summary>
        /// Reverses BizApp and the extra source: it deletes each app folder, empties the app list,
        /// drops sources named extra and calls Db.Reset, so later tests do not see them.
        /// </summary>
        private static void Cleanup()
        {
            M.Apps.ForEach(a => Directory.Delete(a.InstallPath.TrimEnd('\\'), true));
            M.Apps.Clear();
            M.DataService.DataSources.RemoveAll(a => a.Name == "extra");
            Db.Reset();
        }

        [Fact]
        public void LockTokenRefusalsAndCurrentTokenPaths()
        {
            Db.Reset();
            // An empty address yields null. A refused address throws with the address in the
            // message.
            Assert.Null(P.GetLockTokenInfo(""));
            Assert.Contains("127.0.0.1", Assert.Throws<LockTokenConnectException>(() => P.GetLockTokenInfo("127.0.0.1")).Message);
            Assert.Throws<LockNotSetTokenException>(() => P.GetCurrentLockToken());
            // With no lock server set, the per-platform getters return null, but ValidateAccount
            // still throws AccountException.
            Assert.Null(P.GetLockToken(Id));
            Assert.Null(P.GetLockServerIP(Id));
            Assert.Throws<AccountException>(() => P.ValidateAccount(Id, "127.0.0.1", "pw"));

            // Turning SaaS on updates both the static flag and the IsSaasSys setting in the file,
            // after which GetCurrentLockToken throws PlatSaasException. The flag is turned off
            // again before the address checks.
            Assert.True(P.ModifyIsSaaS(Id, true));
            Assert.True(ConfigConstString.IsSaasSys);
            Assert.Equal("True", FileConfig().AppSettings.Single(a => a.Name == "IsSaasSys").Value);
            Assert.Throws<PlatSaasException>(() => P.GetCurrentLockToken());
            P.ModifyIsSaaS(Id, false);
            Assert.False(ConfigConstString.IsSaasSys);

            // The broadcast address fails with an underlying error kept as InnerException.
            // Loopback is refused with no inner exception and with the address in the message.
            M.LockServerAddress = "255.255.255.255";
            Assert.NotNull(Assert.Throws<LockTokenConnectException>(() => P.GetCurrentLockToken()).InnerException);
            M.LockServerAddress = "127.0.0.1";
            var refused = Assert.Throws<LockTokenConnectException>(() => P.GetCurrentLockToken());
            Assert.Null(refused.InnerException);
            Assert.Contains("127.0.0.1", refused.Message);
            // Once an address is set, the per-platform calls throw instead of returning null,
            // while ModifyPassWord reports the refusal as false.
            Assert.Throws<LockTokenConnectException>(() => P.GetLockToken(Id));
            Assert.Throws<LockTokenConnectException>(() => P.GetLockServerIP(Id));
            Assert.Throws<LockTokenConnectException>(() => P.ValidateAccount(Id, "127.0.0.1", "pw"));
            Assert.Throws<LockTokenConnectException>(() => P.CheckLockTokenSupportServerCount(Id));
            Assert.False(P.ModifyPassWord(Id, "old", "new"));
        }

        [Fact]
        public void LockServerSetUpConnectAndLicensed()
        {
            Db.Reset();
            // The address is stored in the static value and in the file even though the connect
            // then throws, so the setting survives the failure.
            Assert.Throws<LockTokenConnectException>(() => P.SetUpLockServer(Id, "127.0.0.1"));
            Assert.Equal("127.0.0.1", ConfigConstString.LockServerIp);
            Assert.Equal("127.0.0.1", FileConfig().LockServerAddress);

            // Returns true for loopback and rejects an empty address. GetProductOrModuleLicensed
            // is true when only the second argument is given and false when only the first is.
            Assert.True(P.ConnectToLockTokenServer(Id, "127.0.0.1"));
            Assert.Throws<ArgumentException>(() => P.ConnectToLockTokenServer(Id, ""));
            Assert.True(P.GetProductOrModuleLicensed(null, 5));
            Assert.False(P.GetProductOrModuleLicensed(3, null));
        }

        [Fact]
        public void SelfGovernedAndSaasPlatformSetUp()
        {
            Db.Reset();
            Db.Computer("m1", "Master", serverType: 0);
            Db.Computer("c2", "Other", serverType: 1);
            ConfigConstString.LocalMachineId = "m1";
            var pp = PlatSettingProvider.Instance;
            // Asking for Slave throws, and LockServerIp is left null.
            Assert.Throws<Exception>(() => pp.SetUpAsSelfGovernedPlatform(Id, "127.0.0.1", ServerType.Slave, null));
            Assert.Null(ConfigConstString.LockServerIp);

            // Naming c2 as master swaps the two server types in the table and stores the
            // lock-server address, even though the final connect throws.
            Assert.Throws<LockTokenConnectException>(() => pp.SetUpAsSelfGovernedPlatform(Id, "127.0.0.1", ServerType.Master, "c2"));
            Assert.Equal(0, Role("c2"));
            Assert.Equal(1, Role("m1"));
            Assert.Equal("127.0.0.1", ConfigConstString.LockServerIp);

            // A missing platform, a platform without the SaaS flag and a SaaS platform each raise
            // PlatNotFoundException, each with its own message text.
            Assert.Contains("没有记录", Assert.Throws<PlatNotFoundException>(() => pp.SetUpAsSaaSPlatform(2, "127.0.0.1")).Message);
            Db.Plat(2, "p2");
            Db.Plat(3, "p3", saas: true);
            Assert.Contains("没有对应的SaaS设置", Assert.Throws<PlatNotFoundException>(() => pp.SetUpAsSaaSPlatform(2, "127.0.0.1")).Message);
            Assert.Contains("暂不能", Assert.Throws<PlatNotFoundException>(() => pp.SetUpAsSaaSPlatform(3, "127.0.0.1")).Message);
        }

        [Fact]
        public void CheckConfigNeedsReachableDefault()
        {
            Db.Reset();
            // When the default source connects, CheckConfig returns the manager itself.
            Assert.Same(M, P.CheckConfig());
            var sources = M.DataService.DataSources;
            var def = M.DataService.Default;
            try
            {
                // The shared default is removed here and restored in finally. Without a default,
                // CheckConfig throws DataBaseNotConfigException; with one whose catalog is NoDb,
                // it throws DataBaseConnectException.
                sources.Remove(def);
                Assert.Throws<DataBaseNotConfigException>(() => P.CheckConfig());
                var bad = new DataSource { Name = "default", DatabaseType = def.DatabaseType, ProviderName = def.ProviderName };
                // Every property of the default is copied except the catalog, which becomes NoDb.
                bad.Properties.AddRange(def.Properties.Select(a => new Property { Name = a.Name, Value = a.Name == Cat ? NoDb : a.Value }));
                sources.Add(bad);
                Assert.Throws<DataBaseConnectException>(() => P.CheckConfig());
            }
            finally
            {
                sources.RemoveAll(a => a.Name == "default");
                sources.Add(def);
            }
        }

        [Fact]
        public void DatabaseConfigsOfProductAndApp()
        {
            Db.Reset();
            try
            {
                BizApp();
                // The app from BizApp is the only local app. The name bizapp also finds BizApp, so
                // app names match regardless of case. An unknown app throws, while an unknown
                // config name returns null. The biz source is found only with the app name, and
                // default only without it.
                Assert.Equal("BizApp", P.GetLocalValrelioApp(Id).Single().Name);
                var def = P.GetDatabaseConfig(Id, "default", null);
                Assert.Equal(FileConfig().DataService.Default.GetPropertyValue(Cat), def.InitialCatalog);
                Assert.Null(P.GetDatabaseConfig(Id, "nope", null));
                Assert.Equal("bizpw", P.GetDatabaseConfigList(Id, "bizapp").Single().Password);
                Assert.Throws<ArgumentException>(() => P.GetDatabaseConfigList(Id, "nope"));
                Assert.Equal("127.0.0.1", P.GetDatabaseConfig(Id, "biz", "BizApp").DataSource);
                Assert.Null(P.GetDatabaseConfig(Id, "default", "BizApp"));

                var good = Config("x", null);
                // A reachable config yields true and has its null ProviderName filled in as
                // Npgsql. NoDb yields false with the catalog name in the message.
                Assert.Equal(new KeyValuePair<bool, string>(true, "成功"), P.GetDatabaseConnectStatus(good));
                Assert.Equal("Npgsql", good.ProviderName);
                var bad = P.GetDatabaseConnectStatus(Config("x", NoDb));
                Assert.False(bad.Key);
                Assert.Contains(NoDb, bad.Value);
            }
            finally
            {
                Cleanup();
            }
        }

        [Fact]
        public void ModifyAndProcessDatabaseConfig()
        {
            Db.Reset();
            try
            {
                string bizPath = BizApp();
                string catalog = M.DataService.Default.GetPropertyValue(Cat);
                // Without an app name, the source goes to the main config file with its provider
                // filled in, and Db.Scalar can query through it at once.
                Assert.True(P.ModifyDatabaseConfig(Id, Config("extra", null), null));
                var written = FileConfig().DataService.DataSources.Single(a => a.Name == "extra");
                Assert.Equal("Npgsql", written.ProviderName);
                Assert.Equal(catalog, written.GetPropertyValue(Cat));
                Assert.Equal(1, Db.Scalar<int>("SELECT 1", "extra"));

                // With an app name, the source is appended to that app's Biz.config, after the
                // existing biz.
                Assert.True(P.ModifyDatabaseConfig(Id, Config("biz2", null), "BizApp"));
                Assert.Equal(new[] { "biz", "biz2" }, new ValrelioAppDataSource(bizPath).DataSourceList.Select(a => a.Name));

                // A source whose catalog cannot be reached throws, and the stored extra source
                // keeps its earlier catalog.
                Assert.Throws<Exception>(() => P.ModifyDatabaseConfig(Id, Config("extra", NoDb), null));
                Assert.Equal(catalog, FileConfig().DataService.DataSources.Single(a => a.Name == "extra").GetPropertyValue(Cat));

                // An empty password is replaced by the stored password of the same-named source,
                // from the main config or from the app. A non-empty password is kept.
                var processed = P.ProcessNewDataBase(Id, Config("default", null, ""), null);
                Assert.Equal("accessgate", processed.Password);
                Assert.Equal("Npgsql", processed.ProviderName);
                Assert.Equal("bizpw", P.ProcessNewDataBase(Id, Config("biz", null, ""), "BizApp").Password);
                Assert.Equal("mine", P.ProcessNewDataBase(Id, Config("default", null, "mine"), null).Password);
            }
            finally
            {
                Cleanup();
            }
        }

        [Fact]
        public void MasterServerConfigFromFileOrMasterConsole()
        {
            Db.Reset();
            // With no computer rows the result is null. With c1 as local, the config is read from
            // the local file. With m1 as local, it is fetched from ConsoleHandler.ashx on the
            // given port, and the test checks the single request path that was sent.
            Assert.Null(P.GetMasterServerValrelioConfig(Id, "127.0.0.1", 1));
            Db.Computer("c1", "Local", serverType: 1);
            Db.Computer("m1", "Master", serverType: 0);
            ConfigConstString.LocalMachineId = "c1";
            var local = P.GetMasterServerValrelioConfig(Id, "127.0.0.1", 1);
            Assert.Equal("Valrelio", local.AppSettings.Single(a => a.Name == "PlatWebsiteName").Value);

            var remote = new SysConfig();
            remote.AppSettings.Add(new Property { Name = "PlatCode", Value = "remote" });
            using (var console = new ConsoleListener { Reply = Xml.SerializeToXmlStr(remote, true) })
            {
                ConfigConstString.LocalMachineId = "m1";
                var master = P.GetMasterServerValrelioConfig(Id, "127.0.0.1", console.Port);
                Assert.Equal("remote", master.AppSettings.Single().Value);
                Assert.Equal("/ConsoleHandler.ashx?OperaterType=GetValrelioConfig&platId=1", Assert.Single(console.Got));
            }
        }
    }
}
