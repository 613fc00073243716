/*
 * Checks net-type maintenance in PlatSettingProvider and the master-server address settings in
 * SystemResourceProvider by reading T_TPM_NETTYPE and T_TPM_RELSERVICE_NETTYPE back with SQL after
 * each call. Net type 0 cannot be added or deleted. The master-server calls create or rewrite
 * types 0 and 1 from the LAN and WAN IPs and replace $MasterServer…$ placeholders in hosts and
 * relation addresses. Where rows are seeded before a lookup, CacheManager<object>.Reset is called
 * so cached results do not hide them.
 */
using System;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>Network types (PlatSettingProvider) and master-server settings (SystemResourceProvider) against PostgreSQL.</summary>
    public class NetTypeTests
    {
        private static PlatSettingProvider P => PlatSettingProvider.Instance;

        private static string Host(int id) => Db.Scalar<string>("SELECT F_ACCESS_GATE_HOST FROM T_TPM_NETTYPE WHERE F_NETTYPE_ID=" + id);

        /// <summary>
        /// Relation addresses are keyed as relId_netTypeId; for example, r1 with type 1 is read
        /// from r1_1.
        /// </summary>
        private static string Addr(string relId, int netTypeId) => Db.Scalar<string>(string.Format("SELECT F_INSTANCE_ADDRESS FROM T_TPM_RELSERVICE_NETTYPE WHERE F_REL_TYPEID='{0}_{1}'", relId, netTypeId));

        [Fact]
        public void AddNetTypeNeedsPositiveIdAndName()
        {
            Db.Reset();
            Assert.True(P.AddNetType(Db.PlatId, new NetType { NetTypeId = 3, NetTypeName = "VPN", AccessGateHost = "http://vpn.local:80" }));
            Assert.Equal("VPN|http://vpn.local:80", Db.Scalar<string>("SELECT F_NETTYPE_NAME || '|' || F_ACCESS_GATE_HOST FROM T_TPM_NETTYPE WHERE F_NETTYPE_ID=3"));
            // Id 0 and an empty name are both rejected, and the count of 1 shows that neither was
            // inserted.
            Assert.Throws<ArgumentException>(() => P.AddNetType(Db.PlatId, new NetType { NetTypeId = 0, NetTypeName = "LAN", AccessGateHost = "h" }));
            Assert.Throws<ArgumentException>(() => P.AddNetType(Db.PlatId, new NetType { NetTypeId = 4, NetTypeName = "", AccessGateHost = "h" }));
            Assert.Equal(1L, Db.Scalar<long>("SELECT COUNT(*) FROM T_TPM_NETTYPE"));
        }

        [Fact]
        public void ModifyAndDeleteNetType()
        {
            Db.Reset();
            Db.NetType(0, "LAN", "http://lan:80");
            Db.NetType(2, "Old", "http://old:80");
            Assert.True(P.ModifyNetType(Db.PlatId, new NetType { NetTypeId = 2, NetTypeName = "New", AccessGateHost = "http://new:81" }));
            Assert.Equal("New|http://new:81", Db.Scalar<string>("SELECT F_NETTYPE_NAME || '|' || F_ACCESS_GATE_HOST FROM T_TPM_NETTYPE WHERE F_NETTYPE_ID=2"));
            // A null name throws, while an id with no row returns false rather than throwing.
            Assert.Throws<ArgumentException>(() => P.ModifyNetType(Db.PlatId, new NetType { NetTypeId = 2, NetTypeName = null }));
            Assert.False(P.ModifyNetType(Db.PlatId, new NetType { NetTypeId = 9, NetTypeName = "None" }));

            // A second delete of the same id returns false. Id 0 cannot be deleted, so it is the
            // only row left.
            Assert.True(P.DeleteNetType(Db.PlatId, 2));
            Assert.False(P.DeleteNetType(Db.PlatId, 2));
            Assert.Throws<ArgumentException>(() => P.DeleteNetType(Db.PlatId, 0));
            Assert.Equal("0", Db.Scalar<string>("SELECT string_agg(F_NETTYPE_ID::text, ',') FROM T_TPM_NETTYPE"));
        }

        [Fact]
        public void NextIdListAndHostLookup()
        {
            Db.Reset();
            // An empty table gives 0. With ids 0 and 5 the result is 6, one past the highest id
            // rather than the first gap.
            Assert.Equal(0, P.GetNextNetTypeId(Db.PlatId));
            Assert.Empty(P.ListNetType(Db.PlatId));
            Db.NetType(0, "LAN", "http://127.0.0.1:8080");
            Db.NetType(5, "WAN", "http://gate.example.org:8080");
            // The rows were inserted directly, so the cache is reset before the provider reads
            // them.
            CacheManager<object>.Reset();
            Assert.Equal(6, P.GetNextNetTypeId(Db.PlatId));
            Assert.Equal(new[] { "0 LAN http://127.0.0.1:8080", "5 WAN http://gate.example.org:8080" },
                P.ListNetType(Db.PlatId).OrderBy(n => n.NetTypeId).Select(n => n.NetTypeId + " " + n.NetTypeName + " " + n.AccessGateHost));
            // The name is matched against the host part of AccessGateHost, and an unmatched name
            // falls back to 0.
            Assert.Equal(5, P.GetNetTypeByHostName(Db.PlatId, "gate.example.org"));
            Assert.Equal(0, P.GetNetTypeByHostName(Db.PlatId, "other.example.org"));
        }

        [Fact]
        public void NetTypeServiceListsRelationsUsingTheType()
        {
            Db.Reset();
            Db.NetType(0, "LAN", "http://lan:80");
            Db.NetType(2, "VPN", "http://vpn:80");
            Db.Rel("r1", "s1", "c1", 8001);
            Db.Rel("r2", "s2", "c1", 8002);
            Db.Rel("r3", "s1", "c2", 8003, platId: 2);
            Db.RelNet("r1", 2, "vpn-a");
            Db.RelNet("r2", 0, "lan-b");
            Db.RelNet("r3", 2, "vpn-c");
            // Only relations of this platform that have an address for type 2 are listed: r2 uses
            // type 0, and r3 belongs to platform 2. An unknown type yields null.
            var type = P.GetNetTypeService(Db.PlatId, 2);
            Assert.Equal("VPN", type.NetTypeName);
            Assert.Equal("r1:8001", string.Join(",", type.RelComputerService.Select(r => r.RelId + ":" + r.ListenPort)));
            Assert.Null(P.GetNetTypeService(Db.PlatId, 7));
        }

        [Fact]
        public void MasterServerIpSettingWritesSettingsTypesAndAddresses()
        {
            Db.Reset();
            Db.NetType(0, "LAN", "http://old:1");
            Db.Rel("r1", "s1", "c1");
            // These placeholders are replaced with the new LAN IP, WAN IP and web port, giving
            // LAN:port for type 0 and the bare WAN IP for type 1.
            Db.RelNet("r1", 0, "$MasterServerLanIp$:$MasterServerWebPort$");
            Db.RelNet("r1", 1, "$MasterServerWanIp$");
            Assert.True(SystemResourceProvider.Instance.MasterServerIpSetting(Db.PlatId, "127.0.0.2", "127.0.0.3", "9090", "Site"));
            Assert.Equal("127.0.0.2|127.0.0.3|9090|Site", string.Join("|", ConfigConstString.MasterServerLanIp, ConfigConstString.MasterServerWanIp,
                ConfigConstString.MasterServerWebPort, ConfigConstString.PlatWebsiteName));
            Assert.Equal("http://127.0.0.2:9090", Host(0));
            Assert.Equal("http://127.0.0.3:9090", Host(1));
            Assert.Equal("127.0.0.2:9090", Addr("r1", 0));
            Assert.Equal("127.0.0.3", Addr("r1", 1));

            // A second call replaces the type 1 host, which no longer holds a placeholder, instead
            // of adding a row, leaving two types.
            CacheManager<object>.Reset();
            Assert.True(SystemResourceProvider.Instance.MasterServerIpSetting(Db.PlatId, "127.0.0.4", "127.0.0.5", "9091", "Site"));
            Assert.Equal("http://127.0.0.5:9091", Host(1));
            Assert.Equal(2L, Db.Scalar<long>("SELECT COUNT(*) FROM T_TPM_NETTYPE"));
        }

        [Fact]
        public void MasterServerIpSettingWithoutWanCreatesOnlyLan()
        {
            Db.Reset();
            Db.NetType(5, "VPN", "http://vpn:1");
            // An empty WAN IP creates only type 0, leaves type 5 as it was and stores the empty
            // WAN value.
            Assert.True(SystemResourceProvider.Instance.MasterServerIpSetting(Db.PlatId, "127.0.0.2", "", "9090", "Site"));
            Assert.Equal("0 http://127.0.0.2:9090,5 http://vpn:1", Db.Scalar<string>("SELECT string_agg(F_NETTYPE_ID || ' ' || F_ACCESS_GATE_HOST, ',' ORDER BY F_NETTYPE_ID) FROM T_TPM_NETTYPE"));
            Assert.Equal("", ConfigConstString.MasterServerWanIp);
        }

        [Fact]
        public void CheckMasterServerRefusesEmptyLanOrWan()
        {
            Db.Reset();
            // Either IP being empty makes CheckMasterServer throw before any net type is created.
            ConfigConstString.MasterServerLanIp = "";
            Assert.Throws<ArgumentException>(() => SystemResourceProvider.Instance.CheckMasterServer());
            ConfigConstString.MasterServerLanIp = "127.0.0.2";
            ConfigConstString.MasterServerWanIp = "";
            Assert.Throws<ArgumentException>(() => SystemResourceProvider.Instance.CheckMasterServer());
            Assert.Equal(0L, Db.Scalar<long>("SELECT COUNT(*) FROM T_TPM_NETTYPE"));
        }

        [Fact]
        public void CheckMasterServerFillsPlaceholdersAndConsolePort()
        {
            Db.Reset();
            ConfigConstString.MasterServerLanIp = "127.0.0.2";
            ConfigConstString.MasterServerWanIp = "127.0.0.3";
            // Hosts and addresses hold placeholders that CheckMasterServer fills from the static
            // IPs and the web port. The expected values show the port as 8080.
            Db.NetType(0, "LAN", "http://$MasterServerLanIp$:$MasterServerWebPort$");
            Db.NetType(1, "WAN", "http://$MasterServerWanIp$:$MasterServerWebPort$");
            Db.Computer("c1", "node1");
            // c1 is seeded without a console port and ends with 8081, while c2 keeps its 7000.
            Db.Computer("c2", "node2", consolPort: 7000);
            Db.Rel("r1", "s1", "c1");
            Db.RelNet("r1", 0, "$MasterServerLanIp$");
            Db.RelNet("r1", 1, "$MasterServerWanIp$:$MasterServerWebPort$");
            ConfigConstString.LocalMachineId = "c1";
            SystemResourceProvider.Instance.CheckMasterServer();
            Assert.Equal("http://127.0.0.2:8080", Host(0));
            Assert.Equal("http://127.0.0.3:8080", Host(1));
            Assert.Equal("127.0.0.2", Addr("r1", 0));
            Assert.Equal("127.0.0.3:8080", Addr("r1", 1));
            Assert.Equal("c1:8081,c2:7000", Db.Scalar<string>("SELECT string_agg(F_COMPUTER_ID || ':' || F_CONSOL_PORT, ',' ORDER BY F_COMPUTER_ID) FROM T_TPM_SERVICE_COMPUTER"));
        }

        [Fact]
        public void CheckMasterServerCreatesMissingTypes()
        {
            Db.Reset();
            Db.NetType(5, "VPN", "http://vpn:1");
            // The expected rows show types 0 and 1 created with a loopback host on port 8080, next
            // to the untouched type 5.
            SystemResourceProvider.Instance.CheckMasterServer();
            Assert.Equal("0 http://127.0.0.1:8080,1 http://127.0.0.1:8080,5 http://vpn:1", Db.Scalar<string>("SELECT string_agg(F_NETTYPE_ID || ' ' || F_ACCESS_GATE_HOST, ',' ORDER BY F_NETTYPE_ID) FROM T_TPM_NETTYPE"));
        }
    }
}
