/*
 * Turns an entry request, given as a plat id or code plus path segments, into one of the EntryBase
 * entry types (web, url, tag or ws), and resolves service addresses for routing and tag requests.
 * ProcessEntryServiceStrByCode maps a code to the plat's CustomId and calls
 * ProcessEntryServiceStrById. That method checks the id and the plat, parses the first segment as
 * an EntryRequest and passes the rest to GetEntryWeb, GetEntryUrl or GetEntryTag, which use
 * GetNextStr to rejoin the remaining segments. The routing region reads service bindings through
 * PlatSettingProvider and uses the first binding of each service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.AccessGate.ServiceImp.Persistence;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    /// <summary>
    /// A single instance is created eagerly by the static initializer; its only fields are
    /// references to the two provider singletons, so no per-request state is kept.
    /// </summary>
    public sealed class EntryServiceProvider : IEntryServiceProvider
    {
        /// <summary>
        /// 单体模式唯一实例
        /// </summary>
        private static readonly EntryServiceProvider instance = new EntryServiceProvider();
  
        /// <summary>
        /// 平台配置服务提供者
        /// </summary>
        PlatSettingProvider _platSettingService = PlatSettingProvider.Instance;
        /// <summary>
        /// Saas平台配置服务提供者
        /// </summary>
        SaasPlatSettingProvider _saasplatSettingService = SaasPlatSettingProvider.Instance;

        /// <summary>
        /// 简易入口服务
        /// </summary>
        private EntryServiceProvider()
        {
          
        }

        /// <summary>
        /// 服务请求入口分发器静态实例
        /// </summary>
        public static EntryServiceProvider Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Calls the static CacheManager&lt;object&gt;.Reset with no plat id, so the reset is not
        /// limited to one plat by this call.
        /// </summary>
        public void ClearCache()
        {
            CacheManager<object>.Reset();
        }

        /// <summary>
        /// Calls each per-item DAO lookup for the plat and discards the results, so only what those
        /// lookups do as side effects counts. Plat settings and service stores are looked up once
        /// per net type; computers and tags are looked up once each.
        /// </summary>
        public void SetupAccessGateCache(int platId)
        {
            var types = NetTypeDao.GetNetTypeList(platId);
            types.ForEach(netType =>
            {
                PlatSettingDao.GetPlatSetting(platId, netType.NetTypeId);
                // The service list is read again inside the loop, once for each net type, with the
                // same plat id each time.
                var services = ServiceStoreDao.GetServiceStoreList(platId);
                services.ForEach(s =>
                {
                    // Each service is looked up both by id and by code for the current net type.
                    ServiceStoreDao.GetServiceStore(platId, s.ServiceId, netType.NetTypeId);
                    ServiceStoreDao.GetServiceStoreByCode(platId, s.ServiceCode, netType.NetTypeId);
                });
            });

            var computers = ServiceComputerDao.ListServiceComputerByPlatId(platId);
            computers.ForEach(computer => ServiceComputerDao.GetServiceComputer(platId, computer.ComputerId));

            var tags = TagsDao.GetTagListByPlatId(platId);
            tags.ForEach(tag => TagsDao.GetTagService(platId,tag.Tag));
        }

        /// <summary>
        /// Names of the EntryRequest members in Enum.GetValues order (ascending by value), minus
        /// the first; only each item's Name is kept, and the integer paired with it goes unused.
        /// </summary>
        public List<string> EntryRequestTypeStrList()
        {
            var enumList =
                Enum.GetValues(typeof(EntryRequest)).Cast<EntryRequest>().Select(e => new dr<int, string>(e.GetHashCode(), e.ToString()));
            List<string> list = enumList.Select(a => a.Name).ToList();
            // Drops the lowest-valued member, so a tag equal to that name is not treated as an
            // entry request tag.
            list.RemoveAt(0);
            return list;
        }

        /// <summary>
        /// Comparison ignores case under the current culture; the name list is rebuilt from the
        /// enum on every call.
        /// </summary>
        public bool IsEntryRequestTag(string tag)
        {
            return EntryRequestTypeStrList().Exists(a => string.Equals(tag, a, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// 根据配置的访问信息代码和网络类型获取入口服务
        /// </summary>
        /// <param name="platCode"></param>
        /// <param name="otherInfo"></param>
        /// <param name="netType"></param>
        /// <returns></returns>
        public EntryBase ProcessEntryServiceStrByCode(string platCode, string[] otherInfo, int? netType)
        {
            // The id passed on is the CustomId of the setting found for this code.
            PlatSetting platInfo = _saasplatSettingService.GetPlatSettingByCode(platCode);
            return ProcessEntryServiceStrById(platInfo.CustomId, otherInfo, netType);
        }

        /// <summary>
        /// 根据配置的访问信息ID和网络类型获取入口服务
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="otherInfo"></param>
        /// <param name="netType"></param>
        /// <returns></returns>
        public EntryBase ProcessEntryServiceStrById(int platId, string[] otherInfo, int? netType)
        {

            // Ids below 1 are rejected before any other work.
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // An empty array is replaced so that index 0 always exists; after this and the next
            // step the first segment is never empty.
            if (otherInfo.Length < 1)
            {
                otherInfo = new[] { "" };
            }

            if (string.IsNullOrEmpty(otherInfo[0]))
            {
                // This writes into the caller's array unless it was replaced just above, so the
                // caller also sees "Web" in place of the empty first segment.
                otherInfo[0] = "Web";
            }

            var list = _saasplatSettingService.ListPlatSetting();
            // The id must equal the CustomId of some setting in the full Saas list, otherwise
            // PlatNotFoundException is thrown.
            if (!list.Exists(a => a.CustomId == platId))
            {
                throw new PlatNotFoundException();
            }

            EntryBase tempEntryServiceBase;
            EntryRequest reqEnum;
            // The return value is ignored: when parsing fails reqEnum keeps the enum's zero value
            // and is switched on like a parsed one. Matching ignores case, and a numeric string
            // also parses.
            Enum.TryParse(otherInfo[0], true, out reqEnum);

            switch (reqEnum)
            {
                case EntryRequest.Web:
                    // Example: ["Web", "a", "b"] gives UrlParams ["a", "b"]; ["Web"] alone gives
                    // UrlParams holding one empty string.
                    tempEntryServiceBase = GetEntryWeb(platId, GetNextStr(otherInfo, 1));
                    break;
                case EntryRequest.Url:
                    if (otherInfo.Length < 2)
                    {
                        throw new EntryArgumentException("url类型的请求必须下一关键位置提供所请求服务的名称");
                    }

                    // Segment 1 is the target service name and the rest become parameters, e.g.
                    // ["Url", "svc", "x", "y"] gives service "svc" with ["x", "y"]. The length
                    // check above keeps GetNextStr from removing past the end.
                    tempEntryServiceBase = GetEntryUrl(platId, otherInfo[1], GetNextStr(otherInfo, 2));
                    break;
                case EntryRequest.Tag:
                    if (otherInfo.Length < 2)
                    {
                        throw new EntryArgumentException("tag类型的请求必须下一关键位置提供所请求服务标签名称");
                    }

                    // Only segment 1 is used; any later segments are ignored.
                    tempEntryServiceBase = GetEntryTag(platId, otherInfo[1]);
                    break;
                case EntryRequest.Ws://website与corehost通讯交互操作
                    // No plat id or parameters are set on this entry.
                    tempEntryServiceBase = new EntryWs();
                    break;

                default:
                    throw new EntryNotSupportedException("未知的入口服务标识");
            }
            // Set after the switch so every branch gets it; a null netType becomes an empty
            // string.
            tempEntryServiceBase.NetType = netType.ToString();
            return tempEntryServiceBase;
        }

        /// <summary>
        /// 处理入口服务字符串的参数信息
        /// </summary>
        /// <param name="otherInfo">字符串参数</param>
        /// <param name="removeCount">移除参数次序</param>
        /// <returns>已移除处理后的参数</returns>
        static string GetNextStr(string[] otherInfo, int removeCount)
        {
            // Works on a copy, so otherInfo itself is unchanged. removeCount must not exceed the
            // array length or RemoveAt throws; both callers guarantee this.
            var tempList = otherInfo.ToList();

            for (int i = 0; i < removeCount; i++)
            {
                tempList.RemoveAt(0);
            }

            // Example: ["Url", "svc", "a", "b"] with removeCount 2 yields "a/b"; removing every
            // element yields an empty string.
            return string.Join("/", tempList);
        }

        /// <summary>
        /// 获取Web请求入口服务
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="parameter">Url参数</param>
        /// <returns></returns>
        EntryBase GetEntryWeb(int platId, string parameter)
        {
            var entryServiceInfoModel = new EntryWeb
            {
                PlatId = platId,
                UrlParams = parameter.Split('/').ToList(),
                WebServiceName = ConfigConstString.PlatWebsiteName
            };
            return entryServiceInfoModel;
        }

        /// <summary>
        /// 获取Url请求入口服务
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="serviceName">服务名称</param>
        /// <param name="parameter">Url参数</param>
        /// <returns></returns>
        EntryBase GetEntryUrl(int platId, string serviceName, string parameter)
        {
            var entryServiceInfoModel = new EntryUrl
            {
                PlatId = platId,
                UrlParams = parameter.Split('/').ToList(),
                RedirectServiceName = serviceName
            };
            return entryServiceInfoModel;
        }

        /// <summary>
        /// 获取Tag请求入口服务
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="tag">标记名称</param>
        /// <returns></returns>
        EntryBase GetEntryTag(int platId, string tag)
        {
            // The tag must exist for this plat, otherwise an EntryArgumentException naming the tag
            // is thrown.
            if (!TagsDao.IsTagExist(platId, tag))
            {
                throw new EntryArgumentException("未找到类似【" + tag + "】的服务标记组");
            }

            var entryServiceInfoModel = new EntryTag
            {
                PlatId = platId,
                Tag = tag
            };

            return entryServiceInfoModel;
        }

        #region 服务路由

        /// <summary>
        /// 重定向指定服务到其对应配置的别名(记录异常则采用配置别名)或配置的路由地址
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="serviceName"></param>
        /// <param name="netType"></param>
        /// <returns></returns>
        public string ProsessServiceNameForServiceUrl(int platId, string serviceName, int? netType)
        {
            // A null result or an empty binding list raises ServiceNotFoundException; otherwise
            // only the first binding is used.
            var rsct = _platSettingService.GetRelComputerService(platId, serviceName, netType);
            if (rsct == null || rsct.RelServiceNetType.Count < 1)
            {
                throw new ServiceNotFoundException(string.Format("服务异常:未找到该服务[{0}]的服务器部署关联信息,", serviceName));
            }
           
            var relServiceNetType = rsct.RelServiceNetType[0];

            // A null or zero port returns the address alone; otherwise, e.g., address "host" with
            // port 8080 gives "host:8080".
            if (relServiceNetType.InstancePort == null || relServiceNetType.InstancePort == 0)
            {
                return relServiceNetType.InstanceAddress;
            }
            else
            {
                return string.Format("{0}:{1}", relServiceNetType.InstanceAddress, relServiceNetType.InstancePort);
            }
        }

        /// <summary>
        /// 过程服务Tag请求
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="tag">服务标记</param>
        /// <param name="netType">传通类型</param>
        /// <returns>平台配置信息</returns>
        public PlatInfo ProsessTagService(int platId, string tag, int? netType)
        {
            // The plat setting for this net type supplies version, deploy type and name;
            // UpdateServer and Services start empty and are filled below.
            var platSetting = _platSettingService.GetPlatSetting(platId,netType);
            var platInfo = new PlatInfo
            {
                ConfigVer = platSetting.ConfigVersion,
                Deploy = platSetting.DeployType.ToString(),
                CustomId = platId,
                Name = platSetting.PlatName,
                PlatVer = platSetting.PlatVersion,
                UpdateServer = new UpdateServer(),
                Services = new List<Service>()
            };



            //添加PC客户端更新服务host
            var newVerServiceStore = _platSettingService.GetServiceStoreByCode(platId, ConfigConstString.ServiceName.ClientUpdate, netType);
            // Without a client-update service, UpdateServer stays an empty object; a
            // ServiceNotFoundException from the lookup is swallowed, so the plat info is still
            // returned.
            if (newVerServiceStore != null)
            {
                try
                {
                    var rscs = _platSettingService.GetService(platId, newVerServiceStore, netType);
                    var rsnt = rscs.RelServiceNetType[0];
                    platInfo.UpdateServer.Address = rsnt.InstanceAddress;
                    // The port is filled only when the service needs one; otherwise it stays null.
                    platInfo.UpdateServer.Port = newVerServiceStore.IsNeedPort ? rsnt.InstancePort.ToString() : null;
                    platInfo.UpdateServer.Name = newVerServiceStore.ServiceName;
                }
                catch (ServiceNotFoundException) { }
            }

            var tagService = _platSettingService.GetTagService(platId, tag);

            // Services are added only for Local, LanDist and Cloud; Nodo and any other deploy type
            // return the plat info with an empty service list.
            switch (platSetting.DeployType)
            {
                case DeployType.Local:
                case DeployType.LanDist:
                case DeployType.Cloud:
                    tagService.Services.ForEach(serviceStore =>
                                                    {
                                                        // Each service has its own try, so a
                                                        // ServiceNotFoundException skips only that service
                                                        // and the loop goes on.
                                                        try
                                                        {
                                                            var service = new Service(serviceStore.ServiceCode) {Name = serviceStore.ServiceName};
                                                            var rsct =_platSettingService.GetService(platId, serviceStore, netType);
                                                            // Services whose binding is missing or not open are
                                                            // left out of the result.
                                                            if(rsct != null && rsct.IsOpen)
                                                            {
                                                                var rsnt = rsct.RelServiceNetType[0];

                                                                service.Address = rsnt.InstanceAddress;
                                                                // The instance port is used when it is set and
                                                                // non-zero, otherwise the binding's ListenPort, e.g.
                                                                // instance port 0 with ListenPort 9000 gives "9000".
                                                                service.Port = serviceStore.IsNeedPort
                                                                                       ? (rsnt.InstancePort != 0 && rsnt.InstancePort != null? rsnt.InstancePort : rsct.ListenPort).ToString()
                                                                                       : null;
                                                                platInfo.Services.Add(service);
                                                            }
                                                        }
                                                        catch (ServiceNotFoundException) { /* do nothing */}
                                                    });
                    break;
                case DeployType.Nodo:
                    break;
            }

            return platInfo;
        }
        #endregion
    }
}
