/*
 * Checks PlatSettingProvider's service catalogue. It covers reading service stores with their
 * computer relations, net-type rows and tags, and saving relations with cluster propagation. It
 * also covers picking one relation for a caller and updating listen ports and run statuses. Most
 * tests start from Rows, which builds platform 1 with two servers, two services and three
 * relations, r3 being on platform 2. Several assertions therefore show that rows from another
 * platform are filtered out. Results are compared after sorting, and writes are checked with
 * direct SQL counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>Service catalogue and deployment relations through PlatSettingProvider.</summary>
    public class ServiceCatalogTests
    {
        static PlatSettingProvider P => PlatSettingProvider.Instance;

        static void Rows()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            Db.Computer("c1", "srv1"); Db.Computer("c2", "srv2");
            Db.Service("s1", "Svc1", needPort: true); Db.Service("s2", "Svc2");
            Db.Rel("r1", "s1", "c1", 8001); Db.RelNet("r1", 1, "10.0.0.1"); Db.RelNet("r1", 2, "wan1", 9001);
            Db.Rel("r2", "s1", "c2", 8002); Db.RelNet("r2", 1, "10.0.0.2");
            Db.Rel("r3", "s2", "c2", platId: 2);
            Db.Exec("INSERT INTO T_TPM_TAGS VALUES ('t1', 'Tag One'); INSERT INTO T_TPM_REL_TAG_SERVICE VALUES ('t1', 's1'), ('t1', 's2')");
        }

        static int Count(string from) => Db.Scalar<int>("SELECT COUNT(*) FROM " + from);

        /// <summary>
        /// Builds a one-item relation list with a single type-1 net entry, used for both valid and
        /// invalid save requests.
        /// </summary>
        static List<RelComputerService> One(string serviceId, string computerId, string address) => new List<RelComputerService>
        {
            new RelComputerService { ServiceId = serviceId, ComputerId = computerId, RelServiceNetType = { new RelServiceNetType { NetTypeId = 1, InstanceAddress = address } } }
        };

        [Fact]
        public void CatalogueReadsStoresWithRelationsNetTypesAndTags()
        {
            Rows();
            // The third argument filters net types: r1 keeps only its type-2 row. r2, which has
            // none, stays in the list with an empty net-type list rather than being dropped.
            var s1 = P.GetServiceStore(1, "s1", 2);
            Assert.Equal("Svc1", s1.ServiceCode);
            Assert.True(s1.IsNeedPort);
            Assert.Equal(new[] { "r1", "r2" }, s1.RelComputerService.Select(r => r.RelId).OrderBy(x => x));
            Assert.Equal("wan1", s1.RelComputerService.Single(r => r.RelId == "r1").RelServiceNetType.Single().InstanceAddress);
            Assert.Empty(s1.RelComputerService.Single(r => r.RelId == "r2").RelServiceNetType);
            // s2's only relation is on platform 2, so on platform 1 its list is empty.
            Assert.Empty(P.GetServiceStore(1, "s2").RelComputerService);

            var byCode = P.GetServiceStoreByCode(1, "Svc1", 1);
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, byCode.RelComputerService.Select(r => r.RelServiceNetType.Single().InstanceAddress).OrderBy(x => x));
            Assert.Empty(P.GetServiceStoreByCode(1, "Svc2", null).RelComputerService);
            // An unknown code gives null here, whereas GetRelComputerService throws
            // ServiceNotFoundException for one.
            Assert.Null(P.GetServiceStoreByCode(1, "Nope", null));

            Assert.Equal(new[] { "Svc1", "Svc2" }, P.ListServiceStoreList(1).Select(s => s.ServiceCode).OrderBy(x => x));
            var list = P.GetServiceStoreList(1);
            Assert.Equal(new[] { "r1", "r2" }, list.Single(s => s.ServiceId == "s1").RelComputerService.Select(r => r.RelId).OrderBy(x => x));
            Assert.Empty(list.Single(s => s.ServiceId == "s2").RelComputerService);
            Assert.All(list, s => Assert.Equal("Tag One", s.Tags.Single().TagName));

            // c2 hosts r2 and r3, but r3 is on platform 2, so one service with one relation comes
            // back.
            var onC2 = P.GetServiceStoreListByComputerId(1, "c2");
            Assert.Equal("r2", onC2.Single().RelComputerService.Single().RelId);

            // Looking up "T1" finds tag t1, so the tag id match ignores case. t1 also covers s2,
            // but only s1 is returned.
            var tag = P.GetTagService(1, "T1");
            Assert.Equal("Tag One", tag.TagName);
            Assert.Equal("s1", tag.Services.Single().ServiceId);
        }

        [Fact]
        public void RelationsReadByPlatformServiceRelAndCode()
        {
            Rows();
            var all = P.ListRelComputerService(1, 1);
            Assert.Equal(new[] { "r1", "r2" }, all.Select(r => r.RelId).OrderBy(x => x));
            Assert.All(all, r => Assert.Equal(1, r.RelServiceNetType.Single().NetTypeId));
            // Without a net-type filter each relation carries all its rows: 2 for r1 and 1 for r2.
            Assert.Equal(new[] { 2, 1 }, P.GetRelComputerServiceByServiceId(1, "s1").OrderBy(r => r.RelId).Select(r => r.RelServiceNetType.Count));
            Assert.Equal(2, P.GetRelServiceNetTypeByServiceRelId(1, "r1", null).Count);
            var wan = P.GetRelServiceNetTypeByServiceRelId(1, "r1", 2).Single();
            Assert.Equal("wan1", wan.InstanceAddress);
            Assert.Equal(9001, wan.InstancePort);

            var rel = P.GetRelComputerServiceById(1, "r1");
            Assert.Equal(8001, rel.ListenPort);
            Assert.Equal(2, rel.RelServiceNetType.Count);
            // A relation read by id also carries its server object.
            Assert.Equal("srv1", rel.ServiceComputer.ServerName);

            // Only r1 has a type-2 row, so it is the relation returned for Svc1 with net type 2.
            Assert.Equal("r1", P.GetRelComputerService(1, "Svc1", 2).RelId);
            Assert.Throws<ServiceNotFoundException>(() => P.GetRelComputerService(1, "Nope", null));
        }

        [Fact]
        public void SaveRelationsCommitsNewUpdatedAndClusterCopies()
        {
            Rows();
            // cl is a cluster with children n1 and n2; n1 already runs s2 through rn1 at 10.0.0.9.
            Db.Computer("cl", "cluster", cluster: true); Db.Computer("n1", "node1", parentId: "cl"); Db.Computer("n2", "node2", parentId: "cl");
            Db.Rel("rn1", "s2", "n1"); Db.RelNet("rn1", 1, "10.0.0.9");
            var rels = new List<RelComputerService>
            {
                new RelComputerService { ServiceId = "s1", ComputerId = "c1", RelServiceNetType = { new RelServiceNetType { NetTypeId = 1, InstanceAddress = "10.9.9.9" },
                    new RelServiceNetType { NetTypeId = 3, InstanceAddress = "vpn1", InstancePort = 7000 } } },
                new RelComputerService { ServiceId = "s2", ComputerId = "cl", ListenPort = 8100, RelServiceNetType = { new RelServiceNetType { NetTypeId = 1, InstanceAddress = "10.1.1.1" } } }
            };
            // The first item updates r1 rather than adding a second s1/c1 relation. Its type-1 row
            // r1_1 gets the new address, and a new enabled type-3 row is added. The second item
            // sets cl's listen port and spreads s2 to n1 and n2.
            Assert.True(P.SaveServerNetTypeServiceRelation(1, rels));

            Assert.Equal(1, Count("T_TPM_REL_COMPUTER_SERVICE WHERE F_SERVICE_ID = 's1' AND F_COMPUTER_ID = 'c1'"));
            Assert.Equal("10.9.9.9", Db.Scalar<string>("SELECT F_INSTANCE_ADDRESS FROM T_TPM_RELSERVICE_NETTYPE WHERE F_REL_TYPEID = 'r1_1'"));
            Assert.Equal(1, Count("T_TPM_RELSERVICE_NETTYPE WHERE F_REL_ID = 'r1' AND F_NETTYPE_ID = 3 AND F_INSTANCE_ADDRESS = 'vpn1' AND F_INSTANCE_PORT = 7000 AND F_ENABLED = 1"));
            Assert.Equal(8100, Db.Scalar<int>("SELECT F_LISTEN_PORT FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_SERVICE_ID = 's2' AND F_COMPUTER_ID = 'cl'"));
            // There are 3 relations, for cl, n1 and n2, all open with run status 0. Since n1
            // already had rn1, it is reused rather than duplicated.
            Assert.Equal(3, Count("T_TPM_REL_COMPUTER_SERVICE WHERE F_SERVICE_ID = 's2' AND F_PLAT_ID = 1 AND F_IS_OPEN = 1 AND F_RUNSTATUS = 0 AND F_COMPUTER_ID IN ('cl', 'n1', 'n2')"));
            Assert.Equal(3, Count("T_TPM_RELSERVICE_NETTYPE n JOIN T_TPM_REL_COMPUTER_SERVICE r ON r.F_REL_ID = n.F_REL_ID " +
                "WHERE r.F_SERVICE_ID = 's2' AND r.F_PLAT_ID = 1 AND n.F_NETTYPE_ID = 1 AND n.F_INSTANCE_ADDRESS = '10.1.1.1' AND n.F_ENABLED = 1"));
        }

        [Fact]
        public void SaveRelationsValidatesFirstAndRollsBackWhenAStepFails()
        {
            Rows();
            // Each bad item has an empty service id, computer id or address. The whole request
            // fails with ArgumentException even though its first item is valid.
            foreach (var bad in new[] { One("", "c1", "x"), One("s2", "", "x"), One("s2", "c1", "") })
            {
                Assert.Throws<ArgumentException>(() => P.SaveServerNetTypeServiceRelation(1, One("s2", "c1", "10.2.2.2").Concat(bad).ToList()));
            }
            // An unknown computer fails later in the save. The counts below show nothing from any
            // of these calls remains: s2 has no platform-1 relation and neither address was
            // written.
            Assert.ThrowsAny<Exception>(() => P.SaveServerNetTypeServiceRelation(1, One("s2", "c1", "10.2.2.2").Concat(One("s2", "ghost", "10.3.3.3")).ToList()));
            Assert.Equal(0, Count("T_TPM_REL_COMPUTER_SERVICE WHERE F_SERVICE_ID = 's2' AND F_PLAT_ID = 1"));
            Assert.Equal(0, Count("T_TPM_RELSERVICE_NETTYPE WHERE F_INSTANCE_ADDRESS IN ('10.2.2.2', '10.3.3.3')"));
        }

        [Fact]
        public void GetServiceFiltersNetTypePicksByBalanceAndFillsPort()
        {
            Db.Reset();
            Db.Plat(1, "p1");
            for (int n = 0; n < 3; n++)
            {
                // Service bn gets balance type n. Relation bnx on c1 (port 8001) has an enabled
                // type-1 address and a disabled type-2 row; bny on c2 (8002) has only a type-2 row
                // at yw:7002.
                Db.Service("b" + n, "B" + n, needPort: true, blanceType: n);
                Db.Rel("b" + n + "x", "b" + n, "c1", 8001); Db.RelNet("b" + n + "x", 1, "x" + n); Db.RelNet("b" + n + "x", 2, "xw", enabled: false);
                Db.Rel("b" + n + "y", "b" + n, "c2", 8002); Db.RelNet("b" + n + "y", 2, "yw", 7002);
            }
            Db.Service("np", "NP"); Db.Rel("npx", "np", "c1", 8003); Db.RelNet("npx", 1, "npa");

            foreach (int n in new[] { 0, 2 })
            {
                // For type 1 only bnx qualifies, since bny has no type-1 row. Its net entry has no
                // port, and because the service needs one, the listen port 8001 is filled in.
                var first = P.GetService(1, P.GetServiceStoreByCode(1, "B" + n, 1), 1);
                Assert.Equal("b" + n + "x", first.RelId);
                Assert.Equal(8001, first.RelServiceNetType.Single().InstancePort);
            }
            var picked = new HashSet<string>();
            // With balance type 1 and no net-type filter, repeated calls are expected to return
            // both relations. The loop stops once both are seen or after 100 tries, sleeping a
            // millisecond between calls.
            for (int i = 0; i < 100 && picked.Count < 2; i++, Thread.Sleep(1))
            {
                picked.Add(P.GetService(1, P.GetServiceStoreByCode(1, "B1", null), null).RelId);
            }
            Assert.Equal(new[] { "b1x", "b1y" }, picked.OrderBy(x => x));

            // Disabled rows don't count, so for type 2 only b0y matches. Its own port 7002 is kept
            // instead of the listen port 8002.
            var wan = P.GetService(1, P.GetServiceStoreByCode(1, "B0", 2), 2);
            Assert.Equal("b0y", wan.RelId);
            Assert.Equal(7002, wan.RelServiceNetType.Single().InstancePort);
            // This store carries only an id and no relations, and a relation is still found.
            Assert.Equal("b2x", P.GetService(1, new ServiceStore { ServiceId = "b2", BlanceType = BlanceType.Assigned }, 1).RelId);
            // NP does not need a port, so the port stays null despite listen port 8003.
            Assert.Null(P.GetService(1, P.GetServiceStoreByCode(1, "NP", 1), 1).RelServiceNetType.Single().InstancePort);
            // No relation has a type-3 row.
            Assert.Throws<ServiceNotFoundException>(() => P.GetService(1, P.GetServiceStoreByCode(1, "B0", 3), 3));
        }

        [Fact]
        public void ListenPortRunStatusUsableCountAndAddresses()
        {
            Rows();
            // s1 needs a port, so a null or 0 port is refused with Exception, and r1's port stays
            // 8001.
            Assert.Throws<Exception>(() => P.UpdateListenPort(1, "r1", null));
            Assert.Throws<Exception>(() => P.UpdateListenPort(1, "r1", 0));
            Assert.Equal(8001, Db.Scalar<int>("SELECT F_LISTEN_PORT FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_REL_ID = 'r1'"));
            Assert.True(P.UpdateListenPort(1, "r1", 9100));
            // r3's service s2 does not need a port, so 0 is accepted and stored as NULL.
            Assert.True(P.UpdateListenPort(1, "r3", 0));
            Assert.Equal(2, Count("T_TPM_REL_COMPUTER_SERVICE WHERE (F_REL_ID = 'r1' AND F_LISTEN_PORT = 9100) OR (F_REL_ID = 'r3' AND F_LISTEN_PORT IS NULL)"));

            Assert.True(P.UpdateRunStatus(1, "r1", RunProcessedStatus.UP));
            // Run status is set by relation id or by service code plus computer. UP is stored as 1
            // and Down as 3, and r3 is left at 0.
            Assert.True(P.UpdateRunStatus(1, "Svc1", "c2", RunProcessedStatus.Down));
            Assert.Equal("1,3,0", string.Join(",", new[] { "r1", "r2", "r3" }.Select(r => Db.Scalar<int>("SELECT F_RUNSTATUS FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_REL_ID = '" + r + "'"))));

            Db.Computer("off", "offline");
            Db.Exec("UPDATE T_TPM_SERVICE_COMPUTER SET F_SERVER_STATUS = 0 WHERE F_COMPUTER_ID = 'off'");
            // Of these run-status-2 relations, u1 and u2 count. u3 is closed, u4 is on a server
            // with status 0, and u5 is on platform 2. r1 and r2, now at 1 and 3, are not counted
            // either.
            Db.Rel("u1", "s2", "c1", runStatus: 2); Db.Rel("u2", "s2", "c2", runStatus: 2); Db.Rel("u3", "s2", "c1", open: false, runStatus: 2);
            Db.Rel("u4", "s2", "off", runStatus: 2); Db.Rel("u5", "s2", "c1", runStatus: 2, platId: 2);
            Assert.Equal(2, P.GetCanBeUsedRelComputerServiceCount(1));

            // Every net-type row of Svc1 becomes an address. Rows without a port give port 0, so
            // unlike GetService the listen port is not used here.
            Assert.Equal(new[] { "10.0.0.1:0", "10.0.0.2:0", "wan1:9001" }, P.GetServiceAddrByServiceCode(1, "Svc1").Select(a => a.IpAddress + ":" + a.Port).OrderBy(x => x));
            Assert.Equal("wan1:9001", P.GetServiceAddrByServiceCode(1, "Svc1", 2).Select(a => a.IpAddress + ":" + a.Port).Single());
        }
    }
}
