/*
 * Exercises PlatSettingProvider's operations on servers, server groups and server rooms. Each test
 * first empties the database with Db.Reset, then adds rows through the Db helpers or raw SQL. It
 * then calls the provider and checks either the returned objects or the table contents directly.
 * CacheManager<object>.Reset is called between provider writes and the reads that must see them,
 * so the assertions reflect stored rows rather than earlier cached results. Ids turns a server
 * list into a sorted, comma-joined id string, so the comparisons ignore row order.
 */
using System;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>Servers, server groups and server rooms through PlatSettingProvider.</summary>
    public class ServerTests
    {
        private static PlatSettingProvider P => PlatSettingProvider.Instance;

        /// <summary>
        /// Sorting before joining makes the result independent of the provider's row order, e.g.
        /// servers m then c give "c,m".
        /// </summary>
        private static string Ids(System.Collections.Generic.IEnumerable<ServiceComputer> list) => string.Join(",", list.Select(a => a.ComputerId).OrderBy(a => a));

        /// <summary>
        /// Reads one column of one server row straight from the table, bypassing the provider and
        /// its cache, so the checks see what was actually written.
        /// </summary>
        private static string Col(string column, string id) => Db.Scalar<string>("SELECT " + column + " FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_ID='" + id + "'");

        /// <summary>
        /// Inserts a group row directly. platId defaults to Db.PlatId; passing 2 creates a group on
        /// another platform, which platform-1 queries should not see.
        /// </summary>
        private static void Group(string id, int platId = Db.PlatId) =>
            Db.Exec(string.Format("INSERT INTO T_TPM_SERVER_GROUP (F_GROUP_ID, F_PLAT_ID, F_GROUP_NAME, F_DESCRIPTION) VALUES ('{0}', {1}, 'Group {0}', 'd')", id, platId));

        [Fact]
        public void ServerListsSelectWhatTheRowsSay()
        {
            Db.Reset();
            Group("g1");
            Group("g2", 2);
            // The tree built here: c is a cluster in group g1 with children k1 (config status 1)
            // and k2 (itself a cluster). e has an empty-string parent id, and o sits in g2, a
            // group of platform 2.
            Db.Computer("m", "master", serverType: 0);
            Db.Computer("c", "cluster", cluster: true, groupId: "g1");
            Db.Computer("k1", "child", parentId: "c", configStatus: 1);
            Db.Computer("k2", "subcluster", parentId: "c", cluster: true);
            Db.Computer("e", "empty parent", parentId: "");
            Db.Computer("o", "other group", groupId: "g2");
            Db.Rel("r1", "s1", "m");
            Db.Rel("r2", "s1", "o", platId: 2);

            // Only m has a relation on platform 1 (o's r2 is on platform 2), and both of these
            // lists are expected to hold just m.
            Assert.Equal("m", Ids(P.GetServiceComputerListByPlatId(1)));
            Assert.Equal("m", Ids(P.ListServiceComputerByPlatId(1)));
            // The full list ignores relations, parents and groups and returns all six rows.
            Assert.Equal("c,e,k1,k2,m,o", Ids(P.ListAllServiceComputerByPlatId(1)));
            // k1 is the only row given config status 1 and the only one listed as Success; the
            // other five fall under Normal.
            Assert.Equal("k1", Ids(P.ListServiceComputerByStatus(1, ComputerConfigStatus.Success)));
            Assert.Equal("c,e,k2,m,o", Ids(P.ListServiceComputerByStatus(1, ComputerConfigStatus.Normal)));
            // Root servers exclude k1 and k2, whose parent is c, but keep e, so an empty parent id
            // counts as no parent here.
            Assert.Equal("c,e,m,o", Ids(P.GetRootServiceComputerList(1)));
            Assert.Equal(6, P.GetCurrentComputerCount(1));
            // k2 also has parent c but is itself a cluster, and only k1 is expected among c's
            // children.
            Assert.Equal("k1", Ids(P.GetServiceComputerListByParentId(1, "c")));
            // c is left out as a member of g1, and k1, k2 and e are left out too; all three carry
            // a parent id, e's being empty. o is kept although it names g2, because g2 belongs to
            // platform 2.
            Assert.Equal("m,o", Ids(P.ListNotInGroupServiceComputerByPlatId(1)));
        }

        [Fact]
        public void ServerIsReadByIdNameAndAsMaster()
        {
            Db.Reset();
            // With no rows at all the master lookup throws, unlike the by-id and by-name reads
            // below, which return null.
            Assert.Throws<ArgumentOutOfRangeException>(() => P.GetMasterServiceComputer(1));
            Db.Computer("m", "master", serverType: 0, ip: "10.0.0.1", roomId: "room1", consolPort: 8081);
            Db.Computer("s", "slave");
            Db.Rel("r1", "s1", "m", listenPort: 90);
            Db.Rel("r2", "s2", "m");
            // Clears cached provider results so the reads below are built from the rows just
            // inserted.
            CacheManager<object>.Reset();

            var m = P.GetServiceComputer(1, "m");
            Assert.Equal("master", m.ServerName);
            Assert.Equal("10.0.0.1", m.LocalIP);
            Assert.Equal("room1", m.RoomId);
            Assert.Equal(8081, m.ConsolPort);
            Assert.Equal(ServerType.Master, m.ServerType);
            Assert.Equal(ComputerOnlineStatus.Online, m.ComputerOnlineStatus);
            // The server's relation list is filled from the relation rows naming it; s has none
            // and gets an empty list, not null.
            Assert.Equal(new[] { "r1", "r2" }, m.RelComputerService.Select(a => a.RelId).OrderBy(a => a));
            Assert.Equal(90, m.RelComputerService.Single(a => a.RelId == "r1").ListenPort);
            Assert.Equal("s", P.GetServiceComputerByName(1, "slave").ComputerId);
            Assert.Empty(P.GetServiceComputerByName(1, "slave").RelComputerService);
            Assert.Equal("m", P.GetMasterServiceComputer(1).ComputerId);
            Assert.Null(P.GetServiceComputer(1, "none"));
            Assert.Null(P.GetServiceComputerByName(1, "none"));
        }

        [Fact]
        public void ModifyServiceComputerWritesUnknownOnlineStatusUnlessConfigured()
        {
            Db.Reset();
            Db.Computer("a", "a");
            Db.Computer("b", "b");
            var a = P.GetServiceComputer(1, "a");
            a.ServerName = "renamed";
            a.LocalIP = "10.9.9.9";
            a.ComputerConfigStatus = ComputerConfigStatus.Success;
            // Online is set here but Unknown is read back below. b's WaitForConfig, by contrast,
            // is stored as given.
            a.ComputerOnlineStatus = ComputerOnlineStatus.Online;
            Assert.True(P.ModifyServiceComputer(1, a));
            var b = P.GetServiceComputer(1, "b");
            b.ComputerOnlineStatus = ComputerOnlineStatus.WaitForConfig;
            Assert.True(P.ModifyServiceComputer(1, b));
            CacheManager<object>.Reset();

            a = P.GetServiceComputer(1, "a");
            Assert.Equal("renamed", a.ServerName);
            Assert.Equal("10.9.9.9", a.LocalIP);
            Assert.Equal(ComputerConfigStatus.Success, a.ComputerConfigStatus);
            Assert.Equal(ComputerOnlineStatus.Unknown, a.ComputerOnlineStatus);
            Assert.Equal(ComputerOnlineStatus.WaitForConfig, P.GetServiceComputer(1, "b").ComputerOnlineStatus);
            // A server id with no row makes the modify return false instead of throwing.
            Assert.False(P.ModifyServiceComputer(1, new ServiceComputer { ComputerId = "none" }));
        }

        [Fact]
        public void DeleteServiceComputerRefusesParentsAndRemovesServersWithTheirRelations()
        {
            Db.Reset();
            // p is a cluster with a plain child k. q is a cluster whose only child kc is itself a
            // cluster, and x has no children.
            Db.Computer("p", "parent", cluster: true);
            Db.Computer("k", "child", parentId: "p");
            Db.Computer("q", "cluster parent", cluster: true);
            Db.Computer("kc", "cluster child", parentId: "q", cluster: true);
            Db.Computer("x", "kept");
            Db.Rel("rk", "s1", "k");
            Db.Rel("rq", "s1", "q");
            Db.Rel("rx", "s1", "x");
            Db.RelNet("rk", 0, "10.0.0.2");
            Db.RelNet("rq", 0, "10.0.0.3");
            Db.RelNet("rx", 0, "10.0.0.4");

            // The batch is refused as a whole because p still has child k. The exception comes
            // although x is listed first, and x's row survives.
            Assert.Throws<CheckOerateException>(() => P.DeleteServiceComputer(1, new[] { "x", "p" }));
            Assert.NotNull(Col("F_COMPUTER_ID", "x"));

            // Ids may arrive wrapped in single quotes, as 'q' here, and still match. q can be
            // deleted because its only child is a cluster. Deleting k and q also removes their
            // relation and net-type rows, leaving only rx in both tables.
            Assert.True(P.DeleteServiceComputer(1, new[] { "k", "'q'" }));

            Assert.Equal("kc,p,x", Db.Scalar<string>("SELECT string_agg(F_COMPUTER_ID, ',' ORDER BY F_COMPUTER_ID) FROM T_TPM_SERVICE_COMPUTER"));
            Assert.Equal("rx", Db.Scalar<string>("SELECT string_agg(F_REL_ID, ',') FROM T_TPM_REL_COMPUTER_SERVICE"));
            Assert.Equal("rx", Db.Scalar<string>("SELECT string_agg(F_REL_ID, ',') FROM T_TPM_RELSERVICE_NETTYPE"));
            // kc survives its parent's deletion, with its parent id set to null.
            Assert.Null(Col("F_PARENT_ID", "kc"));
            CacheManager<object>.Reset();
            // With k gone, p has no children and can be deleted. A second delete of the same id
            // finds nothing and returns false. kc and x remain, hence the count of 2.
            Assert.True(P.DeleteServiceComputer(1, new[] { "p" }));
            Assert.False(P.DeleteServiceComputer(1, new[] { "p" }));
            Assert.Equal(2, P.GetCurrentComputerCount(1));
        }

        [Fact]
        public void AddServiceComputerIsRefusedByTheLicenceCheckAndAddsNoRow()
        {
            Db.Reset();
            Db.Computer("m", "master", serverType: 0);
            Db.Rel("r1", "s1", "m");
            var computer = new ServiceComputer { ServerName = "new", LocalIP = "10.0.0.7" };

            // With the default lock-server setting the licence check fails with some exception.
            Assert.ThrowsAny<Exception>(() => P.AddServiceComputer(1, computer));
            SysConfigManager.Instance.LockServerAddress = "localhost";
            // Pointing the lock server at localhost is expected to give LockTokenConnectException
            // specifically.
            Assert.Throws<LockTokenConnectException>(() => P.AddServiceComputer(1, computer));

            // Both refusals leave the tables as seeded: one server, one relation.
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM T_TPM_SERVICE_COMPUTER"));
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM T_TPM_REL_COMPUTER_SERVICE"));
        }

        [Fact]
        public void GroupsAreListedReadAddedModifiedAndDeleted()
        {
            Db.Reset();
            Group("g1");
            // g9 belongs to platform 2, so the platform-1 list holds only g1 and GetServerGroup
            // returns null for g9.
            Group("g9", 2);
            Db.Computer("a", "a", groupId: "g1");
            Db.Computer("b", "b", groupId: "g1");
            // Sets position and description on every server row, so the member objects can be
            // checked for these fields.
            Db.Exec("UPDATE T_TPM_SERVICE_COMPUTER SET F_POSITION='A-02', F_DESCRIPTION='web cluster'");

            var list = P.ListServerGroup(1);
            var g1 = Assert.Single(list);
            Assert.Equal("Group g1", g1.GroupName);
            Assert.Equal("a,b", Ids(g1.ServiceComputer));
            Assert.Equal("a,b", Ids(P.GetServerGroup(1, "g1").ServiceComputer));
            Assert.Equal("A-02", P.GetServerGroup(1, "g1").ServiceComputer[0].Position);
            Assert.Null(P.GetServerGroup(1, "g9"));

            Assert.True(P.AddServerGroup(1, new ServerGroup { GroupId = "g2", GroupName = "Two", Description = "second" }));
            // A group without an id is still accepted; it is "Three" in the list below.
            Assert.True(P.AddServerGroup(1, new ServerGroup { GroupName = "Three" }));
            Assert.True(P.ModifyServerGroup(1, new ServerGroup { GroupId = "g1", GroupName = "One", Description = "first" }));
            CacheManager<object>.Reset();
            Assert.Equal("One,Three,Two", string.Join(",", P.ListServerGroup(1).Select(a => a.GroupName).OrderBy(a => a)));
            var g2 = P.GetServerGroup(1, "g2");
            Assert.Equal("second", g2.Description);
            Assert.Empty(g2.ServiceComputer);
            Assert.Equal("first", P.GetServerGroup(1, "g1").Description);

            // g1 still has servers a and b, so the whole batch is refused. The count stays at 4:
            // g1, g9, g2 and Three.
            Assert.Throws<CheckOerateException>(() => P.DeleteServerGroup(1, new[] { "g2", "g1" }));
            Assert.Equal(4, Db.Scalar<int>("SELECT COUNT(*) FROM T_TPM_SERVER_GROUP"));
            // The quoted id 'g2' matches g2. Deleting it again returns false, and platform 1 keeps
            // One and Three.
            Assert.True(P.DeleteServerGroup(1, new[] { "'g2'" }));
            Assert.False(P.DeleteServerGroup(1, new[] { "g2" }));
            CacheManager<object>.Reset();
            Assert.Null(P.GetServerGroup(1, "g2"));
            Assert.Equal(2, P.ListServerGroup(1).Count);
        }

        [Fact]
        public void SaveServerGroupSetsGroupOrParentAndCopiesClusterRelationsToChildren()
        {
            Db.Reset();
            Group("g1");
            // c is a cluster with one relation rc (service s1) carrying net types 0 and 1. k1 is
            // already c's child before any save.
            Db.Computer("c", "cluster", cluster: true);
            Db.Computer("k1", "child one", parentId: "c");
            Db.Computer("k2", "child two");
            Db.Computer("plain", "plain");
            Db.Computer("k3", "child three");
            Db.Computer("k4", "child four");
            Db.Rel("rc", "s1", "c");
            Db.RelNet("rc", 0, "10.0.0.1", 81);
            Db.RelNet("rc", 1, "1.2.3.4", 82);

            // The arguments are server id, group id and parent id; this call makes k2 a child of
            // c.
            Assert.True(P.SaveServerGroup(1, "k2", null, "c"));
            CacheManager<object>.Reset();
            Assert.True(P.SaveServerGroup(1, "k4", null, "c"));
            // Setting a group writes F_GROUP_ID. Parenting plain under the non-cluster k3 sets
            // only its parent id.
            Assert.True(P.SaveServerGroup(1, "k3", "g1", null));
            Assert.True(P.SaveServerGroup(1, "plain", null, "k3"));

            Assert.Equal("c", Col("F_PARENT_ID", "k2"));
            Assert.Equal("g1", Col("F_GROUP_ID", "k3"));
            Assert.Equal("k3", Col("F_PARENT_ID", "plain"));
            // Each child of c ends up with a copy of rc: service s1 and both net types with the
            // same address and port. This includes k1, which was parented by the seed row rather
            // than by a save.
            foreach (var child in new[] { "k1", "k2", "k4" })
            {
                Assert.Equal("s1", Db.Scalar<string>("SELECT F_SERVICE_ID FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_COMPUTER_ID='" + child + "'"));
                Assert.Equal("0:10.0.0.1:81,1:1.2.3.4:82", Db.Scalar<string>("SELECT string_agg(n.F_NETTYPE_ID || ':' || n.F_INSTANCE_ADDRESS || ':' || n.F_INSTANCE_PORT, ',' ORDER BY n.F_NETTYPE_ID) " +
                    "FROM T_TPM_RELSERVICE_NETTYPE n JOIN T_TPM_REL_COMPUTER_SERVICE r ON r.F_REL_ID=n.F_REL_ID WHERE r.F_COMPUTER_ID='" + child + "'"));
            }
            // The original relation plus one copy for each of k1, k2 and k4 gives 4. So k1 and k2
            // get no second copy when k4 is saved, and plain gets none from k3.
            Assert.Equal(4, Db.Scalar<int>("SELECT COUNT(*) FROM T_TPM_REL_COMPUTER_SERVICE"));

            // With both group and parent null, the parent id is cleared.
            Assert.True(P.SaveServerGroup(1, "k2", null, null));
            Assert.Null(Col("F_PARENT_ID", "k2"));
        }

        [Fact]
        public void ServerRoomsAreReadWithTheirServers()
        {
            Db.Reset();
            // Two rooms are inserted directly; a and b go into room1 and c into room2.
            Db.Exec("INSERT INTO T_TPM_SERVER_ROOM (F_ROOM_ID, F_ROOM_NAME, F_RACK) VALUES ('room1', 'Room One', 'Rack 1'), ('room2', 'Room Two', 'Rack 2')");
            Db.Computer("a", "a", roomId: "room1");
            Db.Computer("b", "b", roomId: "room1");
            Db.Computer("c", "c", roomId: "room2");
            Db.Exec("UPDATE T_TPM_SERVICE_COMPUTER SET F_POSITION='A-02', F_DESCRIPTION='web cluster'");

            var room = P.GetServerRoom(1, "room1");
            Assert.Equal("Room One", room.RoomName);
            Assert.Equal("Rack 1", room.Rack);
            Assert.Equal("a,b", Ids(room.ServiceComputers));
            // Room members carry full server fields, such as the position written by the update
            // above.
            Assert.Equal("A-02", room.ServiceComputers[0].Position);
            Assert.Null(P.GetServerRoom(1, "none"));
            Assert.Equal("room1,room2", string.Join(",", P.GetServerRoomList(1).Select(a => a.RoomId).OrderBy(a => a)));
        }
    }
}
