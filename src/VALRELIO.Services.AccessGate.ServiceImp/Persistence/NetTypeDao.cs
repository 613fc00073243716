/*
 * Reads and writes network-type rows in T_TPM_NETTYPE, each naming the access-gate host a client
 * reaches the service through, against the data source chosen for a platform id. GetNetTypeService
 * and GetNetTypeList keep their results in a process-wide cache with no expiry after the first
 * database read. Later calls with the same key return the cached object and do not query again.
 * The write methods return true when at least one row was affected. AddNetType can pick the next
 * id itself through GetNextNetTypeId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;
namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class NetTypeDao
    {
        public static int GetNetTypeByHostName(int platId, string host)
        {
            // Matches when the stored host contains the given host anywhere as a substring, and
            // takes one row with no ORDER BY. For example, "gate" matches a stored "gate01" as
            // well as "gate".
            string netTypeId = LiteDB.ExecuteScalar<string>(@"SELECT top 1 F_NETTYPE_ID FROM T_TPM_NETTYPE WHERE  F_ACCESS_GATE_HOST LIKE CONCAT('%',:F_ACCESS_GATE_HOST,'%');",
                delegate(IParameterSet ps)
                {
                    ps.AddWithValue(":F_ACCESS_GATE_HOST", host);
                }, null, Utility.GetDataSourceKey(platId));
            // The id comes back as a string. No matching row gives null or empty, which returns 0
            // rather than throwing.
            if (!String.IsNullOrEmpty(netTypeId)) return int.Parse(netTypeId);
            return 0;
        }

        public static NetType GetNetTypeService(int platId, int netTypeId)
        {
            // Platform 3 and net type 7 give key "3_7". The list cache uses "3_" under a different
            // cached type, so the two never share an entry.
            string cacheKey = string.Format("{0}_{1}", platId, netTypeId);
            NetType value = Common.CacheManager<NetType>.Instance.Get(cacheKey);
            if (value != null) return value;
            //T_TPM_RELSERVICE_NETTYPE
            string sql = @"SELECT * FROM T_TPM_NETTYPE WHERE F_NETTYPE_ID=:F_NETTYPE_ID;

                SELECT rel.* FROM T_TPM_REL_COMPUTER_SERVICE rel WHERE rel.F_PLAT_ID=:F_PLAT_ID
                AND EXISTS(SELECT 0 FROM T_TPM_RELSERVICE_NETTYPE st,T_TPM_NETTYPE nt WHERE
                st.F_NETTYPE_ID=nt.F_NETTYPE_ID AND nt.F_NETTYPE_ID=:F_NETTYPE_ID AND st.F_REL_ID=rel.F_REL_ID)
                ";
            // There is one mapper per SELECT in the batch, in the same order. The first fills the
            // net type's own fields and the second appends one RelComputerService for each related
            // row.
            RecordMapper<NetType>[] mappers = new RecordMapper<NetType>[]
            {
                new RecordMapper<NetType>(OnNetTypeRecordMapper),
                delegate(IDataReader r, NetType t)
                {
                    // Only relations of this platform that are linked to this net type through
                    // T_TPM_RELSERVICE_NETTYPE reach this mapper. A missing computer id becomes ""
                    // and F_IS_OPEN counts as open only when it equals 1.
                    t.RelComputerService.Add(new RelComputerService()
                    {
                        RelId = r.Get<string>("F_REL_ID"),
                        PlatId = r.Get<int>("F_PLAT_ID"),
                        ServiceId = r.Get<string>("F_SERVICE_ID"),
                        ComputerId = r.Get<string>("F_COMPUTER_ID", ""),
                        ListenPort = r.Get<int>("F_LISTEN_PORT"),
                        IsOpen = (r.Get<int>("F_IS_OPEN") == 1),
                        RunStatus = (RunProcessedStatus)r.Get<int>("F_RUNSTATUS"),
                    });
                }
            };
            NetType result = LiteDB.ExecuteAndGetInstance<NetType>(sql, mappers, delegate(IParameterSet ps)
            {
                ps.AddWithValue(":F_PLAT_ID", platId);
                ps.AddWithValue(":F_NETTYPE_ID", netTypeId);
            }, null, Utility.GetDataSourceKey(platId));

            // Stored with ExpireType.Never, so later calls for this key return this instance
            // without reading the database.
            Common.CacheManager<NetType>.Instance.Set(cacheKey ,result, 1, Common.ExpireType.Never);
            return result;
        }
        /// <summary>
        /// Shared by the single-item and list reads, so a column change here affects both.
        /// </summary>
        static void OnNetTypeRecordMapper(IDataReader r, NetType t)
        {
            t.NetTypeId = r.Get<int>("F_NETTYPE_ID");
            t.NetTypeName = r.Get<string>("F_NETTYPE_NAME");
            t.AccessGateHost = r.Get<string>("F_ACCESS_GATE_HOST");
        }

        internal static List<NetType> GetNetTypeList(int platId)
        {
            // Every net type of the platform is cached under this one key, for example "3_" for
            // platform 3.
            string cacheKey =string.Format("{0}_", platId);
            //从缓存取数据
            List<NetType> value = Common.CacheManager<List<NetType>>.Instance.Get(cacheKey);
            if (value != null) return value;

            List<NetType> results = LiteDB.ExecuteAndGetInstanceList<NetType>("SELECT * FROM  T_TPM_NETTYPE", new RecordMapper<NetType>(OnNetTypeRecordMapper), null, null, Utility.GetDataSourceKey(platId));
            Common.CacheManager<List<NetType>>.Instance.Set(cacheKey, results, 1, Common.ExpireType.Never);
            return results;
        }

        internal static bool ModifyNetType(int platId, NetType netType)
        {
            string sql = @"update T_TPM_NETTYPE set F_NETTYPE_NAME=:F_NETTYPE_NAME,F_ACCESS_GATE_HOST=:F_ACCESS_GATE_HOST where F_NETTYPE_ID=:F_NETTYPE_ID";
            return LiteDB.ExecuteNonQuery(sql, ps =>
            {
                // A null name or host is written as an empty string, not NULL.
                ps.AddWithValue("F_NETTYPE_NAME", netType.NetTypeName ?? "");
                ps.AddWithValue("F_ACCESS_GATE_HOST", netType.AccessGateHost ?? "");
                ps.AddWithValue("F_NETTYPE_ID", netType.NetTypeId);
            }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }
        internal static bool InstallNetTypeGateHost(int platId, string lanIp, string wanIp, string webPort)
        {
            // Has no WHERE clause, so the placeholder tokens are replaced in every row's host at
            // once. A host of "$MasterServerLanIp$:$MasterServerWebPort$" becomes the LAN IP, a
            // colon and the web port. Rows without tokens stay as they are.
            string sql = "update T_TPM_NETTYPE set F_ACCESS_GATE_HOST=REPLACE(REPLACE(REPLACE(F_ACCESS_GATE_HOST,'$MasterServerLanIp$',:F_LAN_IP),'$MasterServerWanIp$',:F_WAN_IP),'$MasterServerWebPort$', :F_WEB_PORT)";
            return LiteDB.ExecuteNonQuery(sql, ps =>
            {
                ps.AddWithValue("F_LAN_IP", lanIp);
                ps.AddWithValue("F_WAN_IP", wanIp);
                ps.AddWithValue("F_WEB_PORT", webPort);
            }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }
        internal static bool DeleteNetType(int platId, int netTypeId)
        {
            string sql = @"delete FROM T_TPM_NETTYPE where F_NETTYPE_ID=:F_NETTYPE_ID";
            return LiteDB.ExecuteNonQuery(sql, ps =>
            {
                ps.AddWithValue("F_NETTYPE_ID", netTypeId);
            }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }

        internal static int GetNextNetTypeId(int platId)
        {
            // If the largest id is 4 this returns "5". An empty table gives NULL, so the method
            // returns 0.
            string sql = "select MAX(F_NETTYPE_ID)+1 FROM T_TPM_NETTYPE";
            string maxId = LiteDB.ExecuteScalar<string>(sql, null, null, Utility.GetDataSourceKey(platId));
            if (!String.IsNullOrEmpty(maxId)) return int.Parse(maxId);
            return 0;
        }

        internal static bool AddNetType(int platId, NetType netType)
        {
            // A negative id asks for the next free id. Zero and positive ids are inserted as
            // given.
            if (netType.NetTypeId < 0)
            {
                netType.NetTypeId = GetNextNetTypeId(platId);
            }
            string sql = @"INSERT INTO T_TPM_NETTYPE
                    (F_NETTYPE_ID,F_NETTYPE_NAME,F_ACCESS_GATE_HOST)
                    VALUES
                    (:F_NETTYPE_ID,:F_NETTYPE_NAME,:F_ACCESS_GATE_HOST)";

            return LiteDB.ExecuteNonQuery(sql, ps =>
            {
                ps.AddWithValue("F_NETTYPE_ID", netType.NetTypeId);
                ps.AddWithValue("F_NETTYPE_NAME", netType.NetTypeName);
                ps.AddWithValue("F_ACCESS_GATE_HOST", netType.AccessGateHost);
            }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }
    }
}
