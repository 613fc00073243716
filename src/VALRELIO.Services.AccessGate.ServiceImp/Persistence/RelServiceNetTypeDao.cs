/*
 * Reads and writes T_TPM_RELSERVICE_NETTYPE rows, which tie a service relation id to a network
 * type with an instance address, port and enabled flag. Lookups by relation id and by service code
 * check CacheManager first and, on a miss, query the database chosen by Utility.GetDataSourceKey
 * from the platform id, then cache the result. The service-code queries join
 * T_TPM_REL_COMPUTER_SERVICE and T_TPM_SERVICE_STORE to reach the address rows from a service
 * code. Inserts, updates, the existence check and the reverse net-type lookup bypass the cache.
 */
using System.Collections.Generic;
using System.Data;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using System;
using VALRELIO.Services.AccessGate.Common;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    /// <summary>
    /// 服务节点与网络类型关系数据访问对象
    /// </summary>
    internal class RelServiceNetTypeDao
    {
       

        /// <summary>
        /// Maps one row. The port is nullable, and F_ENABLED is true only when it equals 1; any
        /// other value maps to false.
        /// </summary>
        private static void OnRecordMappers(IDataReader r, RelServiceNetType o)
        {
            o.RelNetTypeId = r.Get<string>("F_REL_TYPEID");
            o.RelId = r.Get<string>("F_REL_ID");
            o.NetTypeId = r.Get<int>("F_NETTYPE_ID");
            o.InstanceAddress = r.Get<string>("F_INSTANCE_ADDRESS");
            o.InstancePort = r.Get<int?>("F_INSTANCE_PORT");
            o.Enabled = r.Get<int>("F_ENABLED") == 1;
            o.AddTime = r.Get<DateTime>("F_ADD_TIME");
            o.ModifyTime = r.Get<DateTime>("F_MODIFY_TIME");
        }

        /// <summary>
        /// 根据服务关联标识获取服务网络类型列表
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="serviceRelId"></param>
        /// <param name="netType"></param>
        /// <returns></returns>
        internal static List<RelServiceNetType> GetRelServiceNetTypeByServiceRelId(int platId, string serviceRelId, int? netType)
        {
            // A null netType formats as an empty string, so "3_rel_" (all types) and "3_rel_2"
            // (type 2) are separate cache entries.
            var key = string.Format("{0}_{1}_{2}", platId, serviceRelId, netType);
            var relServiceNetTypes = CacheManager<List<RelServiceNetType>>.Instance.Get(key);
            if (relServiceNetTypes != null) return relServiceNetTypes;
            // The F_NETTYPE_ID filter is added only when netType has a value. The matching
            // parameter below is bound under the same condition, so the two must change together.
            relServiceNetTypes = LiteDB.ExecuteAndGetInstanceList<RelServiceNetType>(@"SELECT * FROM T_TPM_RELSERVICE_NETTYPE WHERE F_REL_ID=:F_REL_ID" + (netType.HasValue ? " And F_NETTYPE_ID=:F_NETTYPE_ID" : ""), OnRecordMappers,
                a =>
                {
                    a.AddWithValue(":F_REL_ID", serviceRelId);
                    if (netType.HasValue) a.AddWithValue(":F_NETTYPE_ID", netType.Value);
                }
                , null, Utility.GetDataSourceKey(platId));

            CacheManager<List<RelServiceNetType>>.Instance.Set(key, relServiceNetTypes);
            return relServiceNetTypes;
        }

        /// <summary>
        /// 新增网关服务网络类型
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="relServiceNetType"></param>
        /// <returns></returns>
        internal static bool AddRelServiceNetType(int platId, RelServiceNetType relServiceNetType)
        {
            return LiteDB.ExecuteNonQuery(
                    @"INSERT INTO T_TPM_RELSERVICE_NETTYPE
                    (F_REL_TYPEID,F_REL_ID,F_NETTYPE_ID,F_ENABLED,F_INSTANCE_ADDRESS,F_INSTANCE_PORT,F_ADD_TIME,F_MODIFY_TIME)
                    VALUES
                    (:F_REL_TYPEID,:F_REL_ID,:F_NETTYPE_ID,:F_ENABLED,:F_INSTANCE_ADDRESS,:F_INSTANCE_PORT,:F_ADD_TIME,:F_MODIFY_TIME)",
                a =>
                {
                    // An empty or null RelNetTypeId gets a new GUID. The timestamps are taken from
                    // the object as given.
                    a.AddWithValue("F_REL_TYPEID", string.IsNullOrEmpty(relServiceNetType.RelNetTypeId) ? Guid.NewGuid().ToString() : relServiceNetType.RelNetTypeId);
                    a.AddWithValue("F_REL_ID", relServiceNetType.RelId);
                    a.AddWithValue("F_NETTYPE_ID", relServiceNetType.NetTypeId);
                    // The flag is stored as 1 or 0, matching the == 1 test in the mapper.
                    a.AddWithValue("F_ENABLED", relServiceNetType.Enabled ? 1 : 0);
                    a.AddWithValue("F_INSTANCE_ADDRESS", relServiceNetType.InstanceAddress);
                    a.AddWithValue("F_INSTANCE_PORT", relServiceNetType.InstancePort);
                    a.AddWithValue("F_ADD_TIME", relServiceNetType.AddTime);
                    a.AddWithValue("F_MODIFY_TIME", relServiceNetType.ModifyTime);
                }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }

        /// <summary>
        /// 更新服务网络类型
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="relServiceNetType"></param>
        /// <returns></returns>
        internal static bool UpdateRelServiceNetType(int platId, RelServiceNetType relServiceNetType)
        {
            // Rows are matched by F_REL_TYPEID. Every other column except F_ADD_TIME is
            // overwritten from the object.
            return LiteDB.ExecuteNonQuery(
                    @"UPDATE T_TPM_RELSERVICE_NETTYPE
                    set F_REL_ID=:F_REL_ID,F_NETTYPE_ID=:F_NETTYPE_ID,F_ENABLED=:F_ENABLED,F_INSTANCE_ADDRESS=:F_INSTANCE_ADDRESS,F_INSTANCE_PORT=:F_INSTANCE_PORT,F_MODIFY_TIME=:F_MODIFY_TIME
                    where F_REL_TYPEID=:F_REL_TYPEID",
                a =>
                {
                    a.AddWithValue("F_REL_TYPEID", relServiceNetType.RelNetTypeId);
                    a.AddWithValue("F_REL_ID", relServiceNetType.RelId);
                    a.AddWithValue("F_NETTYPE_ID", relServiceNetType.NetTypeId);
                    a.AddWithValue("F_ENABLED", relServiceNetType.Enabled ? 1 : 0);
                    a.AddWithValue("F_INSTANCE_ADDRESS", relServiceNetType.InstanceAddress);
                    a.AddWithValue("F_INSTANCE_PORT", relServiceNetType.InstancePort);
                    a.AddWithValue("F_MODIFY_TIME", relServiceNetType.ModifyTime);
                }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }

        /// <summary>
        /// 检查服务网络类型配置是否已存在
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="relId"></param>
        /// <param name="netTypeId"></param>
        /// <returns></returns>
        internal static string CheckRelServiceNetTypeExist(int platId, string relId, int netTypeId)
        {
            // Returns the F_REL_TYPEID of a row with this relation id and net type, as a string
            // scalar.
            return LiteDB.ExecuteScalar<string>(
                    @"select F_REL_TYPEID FROM T_TPM_RELSERVICE_NETTYPE WHERE F_REL_ID=:F_REL_ID AND F_NETTYPE_ID=:F_NETTYPE_ID",
                a =>
                {
                    a.AddWithValue("F_REL_ID", relId);
                    a.AddWithValue("F_NETTYPE_ID", netTypeId);
                }, null, Utility.GetDataSourceKey(platId));
        }

        /// <summary>
        /// 根据服务透传码（服务Code）获取 服务地址列表
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="serviceCode"></param>
        /// <param name="netType"></param>
        /// <returns></returns>
        public static List<IpPort> GetServiceAddrByServiceCode(int platId, string serviceCode, int? netType = null)
        {
            // The cache key has the same shape as the relation-id lookup, with the service code in
            // the middle, e.g. "3_svcA_" when netType is null.
            var key = string.Format("{0}_{1}_{2}", platId, serviceCode, netType);
            var serviceAddrs = CacheManager<List<IpPort>>.Instance.Get(key);
            if (serviceAddrs != null) return serviceAddrs;

            // Walks from the service code to its service id, to every computer-service relation of
            // that id, and then to those relations' address rows. The optional net-type condition
            // sits inside the join's ON clause.
            serviceAddrs = LiteDB.ExecuteAndGetInstanceList<IpPort>(@"
SELECT
rn.F_INSTANCE_ADDRESS,
rn.F_INSTANCE_PORT
FROM T_TPM_REL_COMPUTER_SERVICE cs
INNER JOIN T_TPM_SERVICE_STORE ss ON ss.F_SERVICE_ID=cs.F_SERVICE_ID
INNER JOIN T_TPM_RELSERVICE_NETTYPE rn ON (rn.F_REL_ID=cs.F_REL_ID" + (netType.HasValue ? " And rn.F_NETTYPE_ID=:F_NETTYPE_ID" : "") +
@") WHERE ss.F_SERVICE_CODE=:F_SERVICE_CODE",

                (r, t) =>
                {
                    t.IpAddress = r.Get<string>("F_INSTANCE_ADDRESS");
                    // The port is read as a non-nullable int here, unlike the nullable port in
                    // OnRecordMappers.
                    t.Port = r.Get<int>("F_INSTANCE_PORT");
                },
                a =>
                {
                    a.AddWithValue(":F_SERVICE_CODE", serviceCode);
                    if (netType.HasValue) a.AddWithValue(":F_NETTYPE_ID", netType.Value);
                }
                , null, Utility.GetDataSourceKey(platId));

            CacheManager<List<IpPort>>.Instance.Set(key, serviceAddrs);

            return serviceAddrs;
        }

        /// <summary>
        /// Reverse lookup of the net-type id for one address and port of a service, using the same
        /// joins as GetServiceAddrByServiceCode. Unlike that lookup, the result is not cached.
        /// </summary>
        public static int GetNetTypeByServiceCode(int platId, IpPort serviceAddr, string serviceCode)
        {
            var value = LiteDB.ExecuteScalar<string>(@"
SELECT
rn.F_NETTYPE_ID
FROM T_TPM_REL_COMPUTER_SERVICE cs
INNER JOIN T_TPM_SERVICE_STORE ss ON ss.F_SERVICE_ID=cs.F_SERVICE_ID
INNER JOIN T_TPM_RELSERVICE_NETTYPE rn ON (rn.F_REL_ID=cs.F_REL_ID)
WHERE ss.F_SERVICE_CODE=:F_SERVICE_CODE
AND rn.F_INSTANCE_ADDRESS=:F_INSTANCE_ADDRESS AND rn.F_INSTANCE_PORT=:F_INSTANCE_PORT
",
                a =>
                {
                    a.AddWithValue(":F_SERVICE_CODE", serviceCode);
                    a.AddWithValue(":F_INSTANCE_ADDRESS", serviceAddr.IpAddress);
                    a.AddWithValue(":F_INSTANCE_PORT", serviceAddr.Port);
                }, null, Utility.GetDataSourceKey(platId));

            // A null or empty scalar means no matching row, and 0 is returned. Otherwise the text
            // is parsed, e.g. "2" gives 2.
            if (!string.IsNullOrEmpty(value)) return int.Parse(value);

            return 0;
        }
    }
}
