/*
 * Loads service-store records and their per-platform computer bindings from the platform's data
 * source, and caches each result through CacheManager under a key built from the platform and the
 * lookup value. GetServiceStore and GetServiceStoreByCode run two statements in one call. They
 * fill the service from the first result set, append one RelComputerService per row of the second,
 * and then attach net-type entries to each binding. The list methods map rows with
 * OnServiceStoreRecordMappers, the shared column-to-property mapping, and then attach bindings and
 * tags through RelComputerServiceDao and TagsDao. ModifyNetType rewrites placeholder tokens in
 * stored instance addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;
using System.Data;
using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
  internal class ServiceStoreDao
  {
        /// <summary>
        /// 获取服务信息
        /// <param name="platId">平台ID</param>
        /// <param name="serviceId">服务ID</param>
        /// <param name="netType">请求网络类型 0内网  1 外网 null 不区分网络</param>
        /// </summary>
        internal static ServiceStore GetServiceStore(int platId, string serviceId, int? netType = null)
        {
            // The key joins platform, service ID and net type, and a null netType leaves the last
            // part empty. For example, platform 3 with service "S1" and no net type gives "3_S1_",
            // which is a different key from "3_S1_0" or "3_S1_1".
            string cacheKey = string.Format("{0}_{1}_{2}", platId, serviceId, netType);
            var result = CacheManager<ServiceStore>.Instance.Get(cacheKey);

            // Only a non-null cached value counts as a hit.
            if (result != null)
                return result;

            // The first statement yields the service row. The second yields its computer bindings
            // for this platform, joined back to the store so that only bindings of this service
            // come back.
            string sql = @"SELECT * FROM T_TPM_SERVICE_STORE WHERE F_SERVICE_ID=:F_SERVICE_ID;

                SELECT rel.* FROM T_TPM_REL_COMPUTER_SERVICE rel,T_TPM_SERVICE_STORE store
                WHERE store.F_SERVICE_ID=rel.F_SERVICE_ID AND rel.F_PLAT_ID=:F_PLAT_ID AND store.F_SERVICE_ID=:F_SERVICE_ID;";
            // The mappers follow the order of the statements: the first fills the ServiceStore
            // from the first result set, and the second adds one binding per row of the second.
            RecordMapper<ServiceStore>[] mappers = new RecordMapper<ServiceStore>[]{

                new RecordMapper<ServiceStore>(OnServiceStoreRecordMappers),
                (record, t) =>
                {
                    // Add needs RelComputerService to already be a list on the instance. F_IS_OPEN
                    // equal to 1 means open and any other value means closed, and F_RUNSTATUS is
                    // cast straight to RunProcessedStatus.
                    t.RelComputerService.Add(new RelComputerService()
                    {
                        RelId = record.Get<string>("F_REL_ID"),
                        PlatId = record.Get<int>("F_PLAT_ID"),
                        ServiceId = record.Get<string>("F_SERVICE_ID"),
                        ComputerId = record.Get<string>("F_COMPUTER_ID", ""),
                        ListenPort = record.Get<int>("F_LISTEN_PORT"),
                        IsOpen = record.Get<int>("F_IS_OPEN") == 1,
                        RunStatus = (RunProcessedStatus)record.Get<int>("F_RUNSTATUS")
                    });
                }
            };

            // The data source key is derived from the platform ID, and both named parameters are
            // bound once and used wherever they appear in the two statements.
            result = LiteDB.ExecuteAndGetInstance<ServiceStore>(sql,
                mappers, ap =>
                {
                    ap.AddWithValue(":F_SERVICE_ID", serviceId);
                    ap.AddWithValue(":F_PLAT_ID", platId);
                }, null, Utility.GetDataSourceKey(platId));

            // Each binding gets its net-type entries, looked up by its RelId for the requested
            // netType, before the object goes into the cache.
            if (result != null && result.RelComputerService != null)
                result.RelComputerService.ForEach(q => q.RelServiceNetType = RelServiceNetTypeDao.GetRelServiceNetTypeByServiceRelId(platId, q.RelId, netType));
            // The whole object, bindings and net types included, is stored under the key. A null
            // result is stored as well, but it reads as a miss on the next call, so the query runs
            // again.
            CacheManager<ServiceStore>.Instance.Set(cacheKey, result, 1);
            return result;
        }

        /// <summary>
        /// 根据代码获取服务信息
        /// <param name="platId">平台ID</param>
        /// <param name="serviceCode">服务ID</param>
        /// <param name="netType">请求网络类型 0内网  1 外网 null 不区分网络</param>
        /// </summary>
        internal static ServiceStore GetServiceStoreByCode(int platId, string serviceCode, int? netType)
        {
            // Uses the same key layout as GetServiceStore with the code in the middle, e.g.
            // "3_CODE_1".
            string cacheKey = string.Format("{0}_{1}_{2}", platId, serviceCode, netType);
            var result = CacheManager<ServiceStore>.Instance.Get(cacheKey);

            if (result != null)
                return result;

            // Has the same two-statement shape as GetServiceStore, but the service is matched by
            // F_SERVICE_CODE. The bindings are still joined through F_SERVICE_ID.
            string sql = @"SELECT * FROM T_TPM_SERVICE_STORE WHERE F_SERVICE_CODE=:F_SERVICE_CODE;

                SELECT rel.* FROM T_TPM_REL_COMPUTER_SERVICE rel,T_TPM_SERVICE_STORE store
                WHERE store.F_SERVICE_ID=rel.F_SERVICE_ID AND rel.F_PLAT_ID=:F_PLAT_ID AND store.F_SERVICE_CODE=:F_SERVICE_CODE";


            // Uses the same mapper pair and binding mapping as GetServiceStore.
            RecordMapper<ServiceStore>[] mappers = new RecordMapper<ServiceStore>[] { new RecordMapper<ServiceStore>(OnServiceStoreRecordMappers),
            (record, t) =>
                {
                    t.RelComputerService.Add(new RelComputerService()
                    {
                        RelId = record.Get<string>("F_REL_ID"),
                        PlatId = record.Get<int>("F_PLAT_ID"),
                        ServiceId = record.Get<string>("F_SERVICE_ID"),
                        ComputerId = record.Get<string>("F_COMPUTER_ID", ""),
                        ListenPort = record.Get<int>("F_LISTEN_PORT"),
                        IsOpen = record.Get<int>("F_IS_OPEN") == 1,
                        RunStatus = (RunProcessedStatus)record.Get<int>("F_RUNSTATUS")
                    });
                }
            };

            result = LiteDB.ExecuteAndGetInstance<ServiceStore>(sql,
               mappers,
                ap =>
                {
                    ap.AddWithValue(":F_SERVICE_CODE", serviceCode);
                    ap.AddWithValue(":F_PLAT_ID", platId);
                }, null, Utility.GetDataSourceKey(platId));

            // Net-type entries are attached per binding for the requested netType before caching,
            // as in GetServiceStore.
            if (result != null && result.RelComputerService != null)
                result.RelComputerService.ForEach(q => q.RelServiceNetType = RelServiceNetTypeDao.GetRelServiceNetTypeByServiceRelId(platId, q.RelId, netType));

            CacheManager<ServiceStore>.Instance.Set(cacheKey, result, 1);
            return result;
        }


        /// <summary>
        /// 获取服务列表
        /// <param name="platId">平台ID</param>
        /// </summary>
        internal static List<ServiceStore> ListServiceStoreList(int platId)
        {
            // The key for platform 3 is "ListServiceStoreList3_". It holds only the bare rows from
            // OnServiceStoreRecordMappers, without bindings or tags.
            var cacheName = String.Format("ListServiceStoreList{0}_", platId);
            List<ServiceStore> serviceBuffers = CacheManager<List<ServiceStore>>.Instance.Get(cacheName);
            if (serviceBuffers != null)
                return serviceBuffers;

            // There is no WHERE clause, so every service row in the chosen data source is
            // returned. The platform only selects the data source key.
            const string sql = "SELECT * FROM  T_TPM_SERVICE_STORE";

            serviceBuffers = LiteDB.ExecuteAndGetInstanceList<ServiceStore>(sql,
                OnServiceStoreRecordMappers, null, null, Utility.GetDataSourceKey(platId));

            // The list is cached even when it is empty, and an empty list is a hit on the next
            // call because only null counts as a miss.
            CacheManager<List<ServiceStore>>.Instance.Set(cacheName, serviceBuffers, 1);

            return serviceBuffers;
        }

        /// <summary>
        /// 获取服务列表
        /// <param name="platId">平台ID</param>
        /// </summary>
        internal static List<ServiceStore> GetServiceStoreList(int platId)
        {
            // Starts from the list returned by ListServiceStoreList and sets RelComputerService
            // and Tags on each of its items on every call.
            var serviceBuffers = ListServiceStoreList(platId);
            serviceBuffers.ForEach(a =>
            {
                a.RelComputerService = RelComputerServiceDao.GetRelComputerServiceByServiceId(platId, a.ServiceId);
                // Every service gets the platform's full tag list, not only the tags linked to
                // that service.
                a.Tags = TagsDao.GetTagListByPlatId(platId);
            }
                );

            return serviceBuffers;
        }

        /// <summary>
        /// 获取要安装的服务列表
        /// <param name="platId">平台ID</param>
        /// <param name="computerId">服务器ID</param>
        /// </summary>
        internal static List<ServiceStore> GetServiceStoreListByComputerId(int platId, string computerId)
        {
            // The key is platform plus computer ID, e.g. "3_PC01_".
            string cacheName = string.Format("{0}_{1}_", platId, computerId);
            List<ServiceStore> serviceBuffers = CacheManager<List<ServiceStore>>.Instance.Get(cacheName);
            if (serviceBuffers != null)
                return serviceBuffers;

            // Selects only the services that have at least one binding to this computer on this
            // platform.
            const string sql = @"SELECT * FROM T_TPM_SERVICE_STORE WHERE F_SERVICE_ID IN 
                     (SELECT F_SERVICE_ID FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_COMPUTER_ID=:F_COMPUTER_ID AND F_PLAT_ID=:F_PLAT_ID)";

            serviceBuffers = LiteDB.ExecuteAndGetInstanceList<ServiceStore>(sql,
                OnServiceStoreRecordMappers, ap =>
                {
                    ap.AddWithValue("F_COMPUTER_ID", computerId);
                    ap.AddWithValue("F_PLAT_ID", platId);
                }, null, Utility.GetDataSourceKey(platId));

            // All bindings of the service are loaded and then narrowed to this computer, so
            // bindings of the same service on other computers are dropped.
            serviceBuffers.ForEach(a =>
            {
                var relComputerServices = RelComputerServiceDao.GetRelComputerServiceByServiceId(platId, a.ServiceId);
                a.RelComputerService = relComputerServices.Where(x => x.ComputerId == computerId).ToList();
                a.Tags = TagsDao.GetTagListByPlatId(platId);
            });

            // The list is cached after bindings and tags are attached, so a cache hit returns the
            // filled list.
            CacheManager<List<ServiceStore>>.Instance.Set(cacheName, serviceBuffers, 1);

            return serviceBuffers;
        }

        /// <summary>
        /// 修改数据库网络类型地址
        /// </summary>
        internal static bool ModifyNetType(int platId, string masterServerLanIp, string masterServerWanIp, string webPort)
        {
            // There is no WHERE clause, so every row has its three tokens replaced. For example,
            // "$MasterServerLanIp$:$MasterServerWebPort$" with LAN IP value L and port "8080"
            // becomes "L:8080". Rows that contain no tokens keep their text.
            const string s = "update T_TPM_RELSERVICE_NETTYPE set F_INSTANCE_ADDRESS=REPLACE(REPLACE(REPLACE(F_INSTANCE_ADDRESS,'$MasterServerLanIp$',:F_LAN_IP),'$MasterServerWanIp$',:F_WAN_IP),'$MasterServerWebPort$', :F_WEB_PORT)";
            // Returns true only when the update reports more than zero affected rows.
            return LiteDB.ExecuteNonQuery(s, ap =>
            {
                ap.AddWithValue(":F_LAN_IP", masterServerLanIp);
                ap.AddWithValue(":F_WAN_IP", masterServerWanIp);
                ap.AddWithValue(":F_WEB_PORT", webPort);
            }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }

        /// <summary>
        /// Maps one T_TPM_SERVICE_STORE row onto an instance. F_IS_NEED_PORT equal to 1 gives true
        /// and any other value false, F_BLANCE_TYPE and F_RELY_TYPE are cast straight to their
        /// enums, F_SERVICE_NAME falls back to "", and the license IDs stay null when they are
        /// null. RelComputerService and Tags are not touched here.
        /// </summary>
        internal static void OnServiceStoreRecordMappers(IDataReader record, ServiceStore instance)
        {
            instance.ServiceId = record.Get<string>("F_SERVICE_ID");
            instance.ServiceType = record.Get<int>("F_SERVICE_TYPE");
            instance.PowerDependServiceId = record.Get<string>("F_POWER_DEPEND_SERVICE_ID");
            instance.ParentServiceId = record.Get<string>("F_PARENT_SERVICE_ID");
            instance.ServiceCode = record.Get<string>("F_SERVICE_CODE");
            instance.ServiceName = record.Get<string>("F_SERVICE_NAME", "");
            instance.IsNeedPort = record.Get<int>("F_IS_NEED_PORT") == 1;
            instance.BlanceType = (BlanceType)record.Get<int>("F_BLANCE_TYPE");
            instance.RelyType = (RelyType)record.Get<int>("F_RELY_TYPE");
            instance.DistributeFlag = record.Get<int>("F_DISTRIBUTE_FLAG");
            instance.Description = record.Get<string>("F_DESCRIPTION");
            instance.AddTime = record.Get<DateTime>("F_ADD_TIME");
            instance.ModifyTime = record.Get<DateTime>("F_MODIFY_TIME");
            instance.LicenseProductId = record.Get<int?>("F_LICENSE_PRODUCT_ID");
            instance.LicenseModuleId = record.Get<int?>("F_LICENSE_MODULE_ID");
        }
  }
}
