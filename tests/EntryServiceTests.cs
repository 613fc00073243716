/*
 * Tests how EntryServiceProvider turns entry path segments into routing records, builds a service
 * address, lists a tag's services, and keeps cached values until ClearCache. Each test resets the
 * database, seeds platforms, services, deployments and per-network addresses through the Db
 * helpers, and adds tags with the local Tag helper before calling the provider.
 */
using System.Linq;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>Entry routing through EntryServiceProvider.</summary>
    public class EntryServiceTests
    {
        static EntryServiceProvider E => EntryServiceProvider.Instance;

        /// <summary>
        /// Adds a tag named 'Tag {id}' and links each given service id to it. No column list is
        /// given, so values follow the tables' column order.
        /// </summary>
        static void Tag(string tag, params string[] serviceIds)
        {
            Db.Exec(string.Format("INSERT INTO T_TPM_TAGS VALUES ('{0}', 'Tag {0}')", tag));
            foreach (string id in serviceIds) Db.Exec(string.Format("INSERT INTO T_TPM_REL_TAG_SERVICE VALUES ('{0}', '{1}')", tag, id));
        }

        [Fact]
        public void EntryStringsRouteToWebUrlTagAndWs()
        {
            Db.Reset();
            Db.Plat(7, "p7");
            Tag("t1");
            // An empty first segment routes to the web entry. The remaining segments become
            // UrlParams, the web service name is Valrelio, and the net type is kept as its decimal
            // string.
            var web = Assert.IsType<EntryWeb>(E.ProcessEntryServiceStrById(7, new[] { "", "a", "b" }, 2));
            Assert.Equal(7, web.PlatId);
            Assert.Equal("Valrelio", web.WebServiceName);
            Assert.Equal(new[] { "a", "b" }, web.UrlParams);
            Assert.Equal("2", web.NetType);
            // An empty segment array also routes to the web entry.
            Assert.IsType<EntryWeb>(E.ProcessEntryServiceStrById(7, new string[0], null));

            // When looking up by platform code, the first segment picks the type regardless of
            // case, the second names the target service, and the rest become parameters.
            var url = Assert.IsType<EntryUrl>(E.ProcessEntryServiceStrByCode("p7", new[] { "url", "Svc1", "x" }, 1));
            Assert.Equal(7, url.PlatId);
            Assert.Equal("Svc1", url.RedirectServiceName);
            Assert.Equal(new[] { "x" }, url.UrlParams);
            Assert.Equal("1", url.NetType);

            // T1 is found although the tag was stored as t1, and the label keeps the caller's
            // casing. A null net type becomes an empty string.
            var tag = Assert.IsType<EntryTag>(E.ProcessEntryServiceStrByCode("p7", new[] { "Tag", "T1" }, null));
            Assert.Equal(7, tag.PlatId);
            Assert.Equal("T1", tag.Tag);
            Assert.Equal("", tag.NetType);
            Assert.Equal("3", Assert.IsType<EntryWs>(E.ProcessEntryServiceStrById(7, new[] { "ws" }, 3)).NetType);

            // The type names come back in this fixed order. IsEntryRequestTag ignores case but
            // rejects names outside the list, including None.
            Assert.Equal(new[] { "Web", "Url", "Tag", "Ws" }, E.EntryRequestTypeStrList());
            Assert.True(E.IsEntryRequestTag("tag"));
            Assert.False(E.IsEntryRequestTag("None"));
            Assert.False(E.IsEntryRequestTag("x"));
        }

        [Fact]
        public void EntryStringErrors()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            // Platform 5 exists only in T_TPM_PLAT_SETTING, not in T_TPM_SAAS_PLAT_SETTING, and
            // the lookup by id reports it as not found.
            Db.Exec("INSERT INTO T_TPM_PLAT_SETTING (F_PLAT_CODE, F_PLAT_ID, F_PLAT_NAME, F_IS_SAAS, F_DATA_SOURCE_KEY, F_DEPLOY_TYPE) VALUES ('p5', 5, 'Plat 5', 0, 'default', 0)");
            Tag("t1");
            Assert.Throws<PlatNotFoundException>(() => E.ProcessEntryServiceStrById(5, new[] { "Web" }, null));
            // These are argument errors: a Url or Tag entry without its second segment, and a tag
            // label with no tag row. An unknown type name is reported as not supported.
            Assert.Throws<EntryArgumentException>(() => E.ProcessEntryServiceStrById(1, new[] { "Url" }, null));
            Assert.Throws<EntryArgumentException>(() => E.ProcessEntryServiceStrByCode("p1", new[] { "Tag" }, null));
            Assert.Throws<EntryArgumentException>(() => E.ProcessEntryServiceStrById(1, new[] { "Tag", "t2" }, null));
            Assert.Throws<EntryNotSupportedException>(() => E.ProcessEntryServiceStrById(1, new[] { "Foo", "x" }, null));
        }

        [Fact]
        public void ServiceUrlIsAddressOrAddressAndPort()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            Db.Service("sa", "A"); Db.Rel("ra", "sa", "c1", 8001); Db.RelNet("ra", 1, "a.host");
            Db.Service("sb", "B"); Db.Rel("rb", "sb", "c1"); Db.RelNet("rb", 1, "b.host", 8443);
            Db.Service("sc", "C", needPort: true); Db.Rel("rc", "sc", "c1", 8080); Db.RelNet("rc", 1, "c.host");
            Db.Service("sd", "D"); Db.Rel("rd", "sd", "c1");
            Db.Service("se", "E");
            // A does not need a port and its network row has none, so listen port 8001 is left
            // out.
            Assert.Equal("a.host", E.ProsessServiceNameForServiceUrl(1, "A", 1));
            // B's network row carries port 8443, which is appended even though no net type was
            // given.
            Assert.Equal("b.host:8443", E.ProsessServiceNameForServiceUrl(1, "B", null));
            // C needs a port and its network row has none, so the deployment's listen port 8080 is
            // used.
            Assert.Equal("c.host:8080", E.ProsessServiceNameForServiceUrl(1, "C", 1));
            // D is deployed without a network address, E is not deployed, and Nope does not exist,
            // so all three are not found.
            foreach (string name in new[] { "D", "E", "Nope" })
            {
                Assert.Throws<ServiceNotFoundException>(() => E.ProsessServiceNameForServiceUrl(1, name, null));
            }
        }

        [Fact]
        public void TagServiceListsPlatformUpdateServerAndOpenServices()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            Db.Service("up", "ClientUpdate", needPort: true); Db.Rel("rup", "up", "c1"); Db.RelNet("rup", 1, "upd.host", 8800);
            Db.Service("s1", "S1", needPort: true); Db.Rel("r1", "s1", "c1", 9001); Db.RelNet("r1", 1, "s1.host");
            Db.Service("s2", "S2"); Db.Rel("r2", "s2", "c1", 9002); Db.RelNet("r2", 1, "s2.host", 9012);
            Db.Service("s3", "S3"); Db.Rel("r3", "s3", "c1", open: false); Db.RelNet("r3", 1, "s3.host");
            Db.Service("s4", "S4");
            Db.Service("s5", "S5"); Db.Rel("r5", "s5", "c1"); Db.RelNet("r5", 2, "s5.host");
            Tag("t1", "s1", "s2", "s3", "s4", "s5");

            // S1 needs a port, so it reports listen port 9001. S2 does not need one, so its port
            // is empty despite the network row's 9012. S3's deployment is closed, S4 is not
            // deployed and S5 has an address only on network 2, so none of these three is listed.
            var info = E.ProsessTagService(1, "T1", 1);
            // Deploy type 0 reads as Local. The two versions are the values Db.Plat writes.
            Assert.Equal(new object[] { 1, "Plat p1", "1.0", "2.0", "Local" }, new object[] { info.CustomId, info.Name, info.PlatVer, info.ConfigVer, info.Deploy });
            // The untagged ClientUpdate service supplies the update server's address and its
            // network row's port.
            Assert.Equal(new[] { "Service ClientUpdate", "upd.host", "8800" }, new[] { info.UpdateServer.Name, info.UpdateServer.Address, info.UpdateServer.Port });
            Assert.Equal(new[] { "S1|Service S1|s1.host|9001", "S2|Service S2|s2.host|" },
                info.Services.Select(s => string.Join("|", s.Code, s.Name, s.Address, s.Port)).OrderBy(x => x));

            // After the switch to deploy type 3 and removing the update server's deployment, the
            // test expects no services and a null update address. It does not separate which
            // change causes which result.
            Db.Exec("UPDATE T_TPM_PLAT_SETTING SET F_DEPLOY_TYPE = 3; DELETE FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_REL_ID = 'rup'");
            // ClearCache runs before the second call so that call reads the changed rows.
            E.ClearCache();
            info = E.ProsessTagService(1, "T1", 1);
            Assert.Equal("Nodo", info.Deploy);
            Assert.Null(info.UpdateServer.Address);
            Assert.Empty(info.Services);
        }

        [Fact]
        public void SetupFillsCachesAndClearCacheReadsAnew()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            Db.NetType(1, "Lan", "lan.host");
            Db.Computer("c1", "srv1");
            Db.Service("s1", "S1"); Db.Rel("r1", "s1", "c1"); Db.RelNet("r1", 1, "s1.host");
            Tag("t1", "s1");
            // SetupAccessGateCache loads the platform's rows into the caches. The updates that
            // follow change only the tables.
            E.SetupAccessGateCache(1);
            Db.Exec("UPDATE T_TPM_SERVICE_STORE SET F_SERVICE_NAME = 'New'; UPDATE T_TPM_TAGS SET F_TAG_NAME = 'New'; " +
                "UPDATE T_TPM_SERVICE_COMPUTER SET F_SERVER_NAME = 'New'; UPDATE T_TPM_PLAT_SETTING SET F_PLAT_NAME = 'New'");
            var p = PlatSettingProvider.Instance;
            System.Func<string> read = () => string.Join(",", p.GetServiceStoreByCode(1, "S1", 1).ServiceName, p.GetServiceStore(1, "s1", 1).ServiceName,
                p.GetTagService(1, "t1").TagName, p.GetServiceComputer(1, "c1").ServerName, p.GetPlatSetting(1, 1).PlatName);
            // Until ClearCache runs, every lookup still returns the values read at setup,
            // including both ways of reading the service store.
            Assert.Equal("Service S1,Service S1,Tag t1,srv1,Plat p1", read());
            E.ClearCache();
            Assert.Equal("New,New,New,New,New", read());
        }
    }
}
