/*
 * Manages an application platform's servers, network types, service deployments and file storage,
 * mostly by checking arguments and passing the call to the matching Persistence DAO. One shared
 * instance is reached through Instance. The most involved paths build server-to-service relations.
 * AddServiceComputer clones the master server's relations for a new server.
 * SaveServerNetTypeServiceRelation writes each relation and its per-network-type address rows
 * inside a TransactionScope, and copies them to the children of cluster servers; SaveServerGroup
 * re-applies a cluster parent's relations to its children the same way. GetService picks one
 * deployment of a service, filtered by network type and chosen by the store's balance type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using System.Transactions;
using System.IO;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    /// <summary>
    /// 平台设置管理
    /// </summary>
    /// <remarks>
    /// 应用平台服务器管理及网络环境管理：实现外网平台、客户内网、也就是网府平台，这些平台的服务器管理，以及网络环境管理
    /// </remarks>
    public sealed class PlatSettingProvider : IPlatSettingProvider
    {
        /// <summary>
        /// 单一实例
        /// </summary>
        private static readonly PlatSettingProvider instance;

        /// <summary>
        /// The static constructor runs once, before the type is first used, so every caller of
        /// Instance gets this same object.
        /// </summary>
        static PlatSettingProvider()
        {
            instance = new PlatSettingProvider();
        }

        /// <summary>
        /// Private, so code outside the class cannot create a second instance and must go through
        /// Instance.
        /// </summary>
        private PlatSettingProvider()
        {

        }

        /// <summary>
        /// 单一实例
        /// </summary>
        public static PlatSettingProvider Instance
        {
            get
            {
                return instance;
            }
        }



        /// <summary>
        /// 获取平台基础设置，包括环境、服务器管理等
        /// </summary>
        /// <param name="platId">应用平台标识|length|</param>
        /// <param name="netType">网络环境类型类型|length|大于0的整数</param>
        /// <returns>平台基础设置</returns>
        public PlatSetting GetPlatSetting(int platId, int? netType = null)
        {
            // Most methods here open with this check: platId must lie in 1..int.MaxValue, so zero
            // or a negative id throws before the DAO is touched. netType is not checked, and null
            // is passed on to the DAO as is.
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
           
            return Persistence.PlatSettingDao.GetPlatSetting(platId, netType);
        }

        /// <summary>
        /// 列出应用平台下的所有服务器
        /// </summary>
        /// <param name="platId">应用平台标识|length|</param>
        /// <returns>应用平台下的所有服务器列表</returns>
        public List<ServiceComputer> GetServiceComputerListByPlatId(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // Makes the same DAO call as ListServiceComputerByPlatId further down, so the two
            // public methods return the same list.
            return Persistence.ServiceComputerDao.ListServiceComputerByPlatId(platId);
        }

        /// <summary>
        /// 列出应用平台下的所有服务器
        /// </summary>
        /// <param name="platId">服务器应用平台标识|length|></param>
        /// <returns>应用平台下的服务器列表</returns>
        public List<ServiceComputer> ListAllServiceComputerByPlatId(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // Uses a different DAO method from GetServiceComputerListByPlatId; which servers each
            // one includes is decided in the DAO.
            return Persistence.ServiceComputerDao.ListAllServiceComputerByPlatId(platId);
        }

        /// <summary>
        /// 根据服务器状态列出应用平台下的服务器列表
        /// </summary>
        /// <param name="platId">服务器应用平台标识|length|></param>
        /// <param name="computerStatus">服务器状态</param>
        /// <returns>应用平台下的服务器列表</returns>
        public List<ServiceComputer> ListServiceComputerByStatus(int platId,ComputerConfigStatus computerStatus)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            
            return Persistence.ServiceComputerDao.ListServiceComputerByStatus(platId, computerStatus);
        }

        /// <summary>
        /// 获取根据应用平台标识列出应用平台的服务器列表
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <returns>应用平台下的所有服务器列表</returns>
        public List<ServiceComputer> GetRootServiceComputerList(int platId)
        {
            return Persistence.ServiceComputerDao.GetRootServiceComputerList(platId);
        }

        /// <summary>
        /// 获取服务器数
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <returns>应用平台下的服务器数</returns>
        public int GetCurrentComputerCount(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // Any count limit is applied outside this method; AddServiceComputer checks the
            // lock-token limit separately before it writes anything.
            return Persistence.ServiceComputerDao.GetCurrentComputerCount(platId);
        }

        /// <summary>
        /// 增加应用平台服务器
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="computer">服务器信息</param>
        public bool AddServiceComputer(int platId, ServiceComputer computer)
        {
            
            // computer is dereferenced for its ServerName, so it must be non-null and the name
            // non-empty. ComputerId may be blank and is filled in below.
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(computer.ServerName, "computer.ServerName");

            //校验加密锁许可的服务器数量
            if (!SystemResourceProvider.Instance.CheckLockTokenSupportServerCount(platId))
            {
                // Thrown before any row is written, so a refused add leaves the database
                // unchanged.
                throw new Exception("服务器数量超过加密锁许可数量");
            }

            // Looks up the master first, then re-reads that server by its id. The
            // RelComputerService list of the re-read copy is the template for the new server's
            // relations. A platform without a master throws from GetMasterServiceComputer.
            ServiceComputer masterServerComputer = GetServiceComputer(platId, GetMasterServiceComputer(platId).ComputerId);
      

            // Fails the add if the re-read master cannot be found, still before anything is
            // written.
            ArgumentHelper.AssertValuesNotNull(masterServerComputer);
            string computerId = computer.ComputerId;
            // A blank id or the all-zero Guid gets a fresh Guid. Text that is not a Guid makes the
            // Guid constructor throw FormatException, again before any write.
            if (string.IsNullOrEmpty(computerId) || new Guid(computerId) == Guid.Empty)
            {
                computerId = Guid.NewGuid().ToString();
            }

            computer.ComputerId = computerId;
            // AddTime and ModifyTime each read DateTime.Now separately, so they can differ by a
            // few ticks.
            computer.AddTime = DateTime.Now;
            computer.ModifyTime = DateTime.Now;

            // The computer row is written here, before the relations. This write is outside the
            // TransactionScope that SaveServerNetTypeServiceRelation opens later.
            Persistence.ServiceComputerDao.AddServiceComputer(platId, computer);

            //获得平台网络环境类型/
            List<NetType> netTypeList = ListNetType(platId);

            // Declared outside the loop but replaced with a new list for every master relation, so
            // each new relation gets its own list of network type rows.
            List<RelServiceNetType> relsntList = null;

            ListServiceStoreList(platId);
            
            List<RelComputerService> relServices = new List<RelComputerService>();

            // Each relation of the master becomes one relation for the new computer, with the same
            // ServiceId and ListenPort. So a master serving three services gives the new server
            // three relations.
            masterServerComputer.RelComputerService.ForEach(a =>
            {
                // Passing null for netType asks for the master relation's rows across all network
                // types; they are then matched below against the platform's net type list.
                List<RelServiceNetType> relNetType = GetRelServiceNetTypeByServiceRelId(platId, a.RelId, null); 
                RelComputerService rc = new RelComputerService(){
                  ComputerId= computerId,ServiceId=a.ServiceId,ListenPort=a.ListenPort
                };

                relsntList = new List<RelServiceNetType>();
                netTypeList.ForEach(e =>
                {
                    // Only net types for which the master relation has a row are copied; a net
                    // type the master lacks is skipped for the new server. If several rows share a
                    // net type, only the first is used.
                    RelServiceNetType r = relNetType.FirstOrDefault(t => t.NetTypeId == e.NetTypeId);
                    if (r != null)
                    {
                        RelServiceNetType newRelNetType = new RelServiceNetType
                        {
                            NetTypeId = e.NetTypeId,
                            InstanceAddress = r.InstanceAddress,
                            InstancePort = r.InstancePort
                        };
                        // Net type 0 takes the new computer's LocalIP instead of the master's
                        // address, and keeps the master's port. Other net types copy both address
                        // and port. For example, a master row for type 0 on port 80 becomes a row
                        // for type 0 with the new computer's LocalIP on port 80.
                        if (e.NetTypeId == 0)
                        { 
                            newRelNetType.InstanceAddress = computer.LocalIP;
                        }
                        relsntList.Add(newRelNetType);
                    }
                });
                rc.RelServiceNetType = relsntList; 
                rc.IsOpen = true;//服务器关系默认启用
                relServices.Add(rc); 

            });

            // The public save checks every InstanceAddress before writing. So if the new
            // computer's LocalIP is empty and the master has a net type 0 row, this throws, and
            // the computer row written above stays without relations.
            return SaveServerNetTypeServiceRelation(platId, relServices);
        }

        /// <summary>
        /// 增加服务器环境类型
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="netType">网络环境类型</param>
        public bool AddNetType(int platId, NetType netType)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // Ids must be positive here, so net type 0 cannot be created through this method,
            // although GetNetTypeService accepts 0.
            ArgumentHelper.AssertIsTrue(netType.NetTypeId > 0, "网络环境标识Id必须大于0的值");
            ArgumentHelper.AssertNotEmpty(netType.NetTypeName, "netType.NetTypeName");

            return Persistence.NetTypeDao.AddNetType(platId, netType);
        }

        /// <summary>
        /// 修改服务器环境类型
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="netType">网络环境类型</param>
        public bool ModifyNetType(int platId, NetType netType)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
             
            // Only the name is checked; the NetTypeId in the object is passed to the DAO
            // unchecked.
            ArgumentHelper.AssertNotEmpty(netType.NetTypeName, "netType.NetTypeName");

            return Persistence.NetTypeDao.ModifyNetType(platId, netType);
        }

        /// <summary>
        /// 删除服务器环境类型
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="netTypeId">网络环境类型标识</param>
        public bool DeleteNetType(int platId, int netTypeId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // As in AddNetType, net type 0 cannot be deleted through this method.
            ArgumentHelper.AssertIsTrue(netTypeId > 0, "网络环境标识Id必须大于0的值");
            return Persistence.NetTypeDao.DeleteNetType(platId, netTypeId);
        }

        /// <summary>
        /// 获取下一网络环境类型标识
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        public int GetNextNetTypeId(int platId)
        {
            return Persistence.NetTypeDao.GetNextNetTypeId(platId);
        }

        /// <summary>
        /// 获取指定平台、服务访问所属的网络环境
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="netTypeId">网络标引id</param>
        /// <returns></returns>
        public NetType GetNetTypeService(int platId, int netTypeId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // Unlike the add and delete methods, 0 is accepted, so the type-0 entry can be read
            // here.
            ArgumentHelper.AssertInRange("netTypeId", netTypeId, 0, int.MaxValue);
            return Persistence.NetTypeDao.GetNetTypeService(platId, netTypeId);
        }

        /// <summary>
        /// 读取所有网络类型
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public List<NetType> ListNetType(int platId)
        {
            return Persistence.NetTypeDao.GetNetTypeList(platId);
        }

        /// <summary>
        /// 通过主机名获取网络类型
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="host">网络环境地址</param>
        /// <returns>服务器所在的网络类型</returns>
        public int GetNetTypeByHostName(int platId, string host)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // host is not checked; null or empty is passed to the DAO as is.
            return Persistence.NetTypeDao.GetNetTypeByHostName(platId, host);
        }

        /// <summary>
        /// 获取服务注册Tag、子系统注册Tag
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="tagLabel">Tag标签名称</param>
        /// <returns></returns>
        public Tags GetTagService(int platId, string tagLabel)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // An empty or null label throws before the DAO is queried.
            ArgumentHelper.AssertNotEmpty(tagLabel, "tagLabel");

            return Persistence.TagsDao.GetTagService(platId, tagLabel);
        }

        /// <summary>
        /// 根据服务标识、网络类型获取服务信息
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="serviceId">服务标识</param>
        /// <param name="netType">网络环境标志</param>
        /// <returns></returns>
        public ServiceStore GetServiceStore(int platId, string serviceId, int? netType = null)
        {
            // Only serviceId is checked; platId is passed to the DAO unchecked, unlike in
            // GetServiceStoreByCode.
            ArgumentHelper.AssertNotEmpty(serviceId, "serviceId");

            return Persistence.ServiceStoreDao.GetServiceStore(platId, serviceId, netType);
        }

        /// <summary>
        /// 通过应用环境获取服务信息
        /// </summary>
        /// <param name="platId">平台编号</param>
        /// <param name="serviceCode">服务标识</param>
        /// <param name="netType">网络环境</param>
        /// <returns>服务信息</returns>
        public ServiceStore GetServiceStoreByCode(int platId, string serviceCode, int? netType)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(serviceCode, "serviceCode");

            return Persistence.ServiceStoreDao.GetServiceStoreByCode(platId, serviceCode, netType);
        }

        /// <summary>
        /// 获取服务列表 存储与内存中
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        public List<ServiceStore> GetServiceStoreList(int platId)
        {
            return Persistence.ServiceStoreDao.GetServiceStoreList(platId);
        }

        /// <summary>
        /// 获取服务列表 直接从数据库更新到内存
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        public List<ServiceStore> ListServiceStoreList(int platId)
        {
            return Persistence.ServiceStoreDao.ListServiceStoreList(platId);
        }

        /// <summary>
        /// 获取服务列表（依据computerId）
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="computerId">计算机标识</param>
        public List<ServiceStore> GetServiceStoreListByComputerId(int platId, string computerId)
        {
            // Neither argument is checked before the DAO call.
            return Persistence.ServiceStoreDao.GetServiceStoreListByComputerId(platId, computerId);
        }

        /// <summary>
        /// 获取服务器服务关联列表（不排除不开启的列表）
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <returns></returns>
        public List<RelComputerService> ListRelComputerService(int platId, int? netType)
        {
            return Persistence.RelComputerServiceDao.ListRelComputerService(platId, netType);
        }

        /// <summary>
        /// 根据服务标识获取服务器服务关联列表
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="serviceId">服务标识</param>
        /// <param name="netType">网络类型id</param>
        /// <returns></returns>
        public List<RelComputerService> GetRelComputerServiceByServiceId(int platId, string serviceId, int? netType = null)
        {
            ArgumentHelper.AssertNotEmpty(serviceId, "serviceId");
            // netType defaults to null; what null selects is decided in the DAO.
            return Persistence.RelComputerServiceDao.GetRelComputerServiceByServiceId(platId, serviceId, netType);
        }

        /// <summary>
        /// 根据服务器服务关联标识获取关联的网络类型
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="serviceRelId">服务器服务关联标识</param>
        /// <param name="netType">网络类型id，可为空</param>
        /// <returns></returns>
        public List<RelServiceNetType> GetRelServiceNetTypeByServiceRelId(int platId, string serviceRelId, int? netType)
        {
            ArgumentHelper.AssertNotEmpty(serviceRelId, "serviceId");
            // netType may be null; AddServiceComputer and SaveServerGroup pass null to get a
            // relation's rows for every net type.
            return Persistence.RelServiceNetTypeDao.GetRelServiceNetTypeByServiceRelId(platId, serviceRelId, netType);
        }

        /// <summary>
        /// 根据关系标识获取服务器关联信息
        /// </summary>
        /// <param name="platId">平台标识</param>
        /// <param name="relId">关系标识</param>
        /// <returns></returns>
        public RelComputerService GetRelComputerServiceById(int platId, string relId)
        {
            ArgumentHelper.AssertNotEmpty(relId, "relId");

            // relId must be non-empty; platId is not range-checked here.
            return Persistence.RelComputerServiceDao.GetRelComputerService(platId, relId);
        }

        /// <summary>
        /// 获取关系类信息
        /// </summary>
        /// <param name="platId">平台标识</param>
        /// <param name="serviceName">服务标识</param>
        /// <param name="netType">网络类型</param>
        /// <returns>关系类信息</returns>
        /// <exception cref="VALRELIO.Services.AccessGate.ServiceInterface.Exceptions.ServiceNotFoundException">获取关系类异常信息，若没有找到该服</exception>
        public RelComputerService GetRelComputerService(int platId, string serviceName, int? netType)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            ArgumentHelper.AssertNotEmpty(serviceName, "serviceName");

            // serviceName is looked up as a service code. The same netType is used both to find
            // the store and to filter deployments in GetService.
            ServiceStore store = GetServiceStoreByCode(platId, serviceName, netType);
            if (store == null)
            {
                // A missing store throws here, so a call from this method never reaches
                // GetService's null return for a null store.
                throw new ServiceNotFoundException();
            }
            // GetService can still throw ServiceNotFoundException when the store has no relation
            // that matches netType.
            return GetService(platId, store, netType);
        }


        /// <summary>
        /// 保存应用平台的服务部署选择
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="relServices">服务器环境服务关系列表</param>
        /// <returns></returns>
        public bool SaveServerNetTypeServiceRelation(int platId, List<RelComputerService> relServices)
        {
            // All items are checked before the transaction opens. The first relation with an empty
            // ServiceId or ComputerId, or a row with an empty InstanceAddress, throws with nothing
            // written.
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            relServices.ForEach(a =>
            {
                ArgumentHelper.AssertNotEmpty(a.ServiceId, "ServiceId");
                ArgumentHelper.AssertNotEmpty(a.ComputerId, "ComputerId");
                a.RelServiceNetType.ForEach(b =>
                {
                    ArgumentHelper.AssertNotEmpty(b.InstanceAddress, "InstanceAddress");
                });
            });

            // Writes made inside the scope that enlist in the ambient transaction are committed
            // only if Complete runs. An exception thrown inside skips Complete, and disposing the
            // scope rolls them back.
            using (TransactionScope scope = new TransactionScope())
            {
                relServices.ForEach(a =>
                {
                    a.IsOpen = true;//将关联信息计划为启用
                    this.SaveServerNetTypeServiceRelation(platId, a);

                    // The computer is read again after its relation is written. Only a cluster
                    // computer passes the relation on to its children.
                    ServiceComputer computer = Persistence.ServiceComputerDao.GetServiceComputer(platId, a.ComputerId);

                    if (computer.IsCluster)
                    {
                        List<ServiceComputer> children = Persistence.ServiceComputerDao.GetServiceComputerListByParentId(platId, computer.ComputerId);
                        if (children != null)
                        {
                            // Built lazily on the first child, then the same list instance is
                            // handed to every child of this cluster.
                            List<RelServiceNetType> sntList = null;
                            children.ForEach(s =>
                            {
                                RelComputerService rel = new RelComputerService
                                {
                                    ComputerId = s.ComputerId,
                                    ServiceId = a.ServiceId
                                };

                                if (sntList == null)
                                {
                                    sntList = new List<RelServiceNetType>();
                                    // Copies only NetTypeId, InstanceAddress and InstancePort.
                                    // RelId, RelNetTypeId, ModifyTime and Enabled are set by the
                                    // private overload when each child is saved.
                                    a.RelServiceNetType.ForEach(e =>
                                    {
                                        sntList.Add(new RelServiceNetType
                                        {
                                            NetTypeId = e.NetTypeId,
                                            InstanceAddress = e.InstanceAddress,
                                            InstancePort = e.InstancePort

                                        });
                                    });
                                }
                                // Every child gets the same row objects. The private overload
                                // stamps each row with the current child's RelId just before
                                // writing it, so each write carries that child's id.
                                rel.RelServiceNetType = sntList;
                                rel.IsOpen = true;//将关联信息计划为启用
                                // Calls the private overload, which does not check IsCluster. A
                                // child that is itself a cluster therefore does not pass the
                                // relation down another level.
                                this.SaveServerNetTypeServiceRelation(platId, rel);
                            });
                        }
                    }
                });
                // Reached only after every relation and child has been saved without an exception.
                scope.Complete();
            }
            // Returns true whenever it returns at all; failures surface as exceptions.
            return true;
        }

        /// <summary>
        /// 保存应用平台的服务部署选择
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="relService">服务关联类</param>
        /// <returns></returns>
        private void SaveServerNetTypeServiceRelation(int platId, RelComputerService relService)
        {
            // Yields the existing RelId for this (ServiceId, ComputerId) pair, or an empty value
            // if there is none. A pair therefore never gets a second relation row.
            string newRelId = Persistence.RelComputerServiceDao.CheckRelComputerServiceExist(platId, relService.ServiceId, relService.ComputerId);
            if (string.IsNullOrEmpty(newRelId))
            {
                // A new relation starts with RunStatus NotStart. When the pair already exists, no
                // update is issued, so its stored IsOpen and ListenPort are left unchanged, and
                // relService.RelId keeps whatever the caller put in it.
                newRelId = Guid.NewGuid().ToString();
                relService.RelId = newRelId;
                relService.PlatId = platId;
                relService.RunStatus = RunProcessedStatus.NotStart;
                Persistence.RelComputerServiceDao.AddRelComputerService(platId, relService);
            }


            // Every row is forced to the resolved relation id and marked Enabled, whatever values
            // it arrived with.
            relService.RelServiceNetType.ForEach(b =>
            {
                b.RelId = newRelId;
                // Cleared so that AddUpdateRelServiceNetType decides between insert and update by
                // looking up the database, not by a caller-supplied id.
                b.RelNetTypeId = null;
                b.ModifyTime = DateTime.Now;
                b.Enabled = true;
                this.AddUpdateRelServiceNetType(platId, b);
            }); 
        }

        /// <summary>
        ///  增加或修改环境关系环境类型
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="relServiceNetType">服务器服务环境类型关联</param>
        /// <returns></returns>
        public bool AddUpdateRelServiceNetType(int platId, RelServiceNetType relServiceNetType)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(relServiceNetType.RelId, "relServiceNetType.RelId");
            ArgumentHelper.AssertNotEmpty(relServiceNetType.InstanceAddress, "relServiceNetType.InstanceAddress");

            // Rows are keyed on (RelId, NetTypeId). Calling twice with the same pair updates the
            // one row instead of adding a duplicate.
            string value = Persistence.RelServiceNetTypeDao.CheckRelServiceNetTypeExist(platId, relServiceNetType.RelId, relServiceNetType.NetTypeId);
            relServiceNetType.ModifyTime = DateTime.Now;

            // No existing row: AddTime is set and the row is inserted. Existing row: its id is
            // copied onto the object and the row is updated, keeping its stored AddTime.
            // ModifyTime is refreshed either way.
            if (string.IsNullOrEmpty(value))
            {
                relServiceNetType.AddTime = DateTime.Now;
                Persistence.RelServiceNetTypeDao.AddRelServiceNetType(platId, relServiceNetType);
            }
            else
            {
                relServiceNetType.RelNetTypeId = value;
                Persistence.RelServiceNetTypeDao.UpdateRelServiceNetType(platId, relServiceNetType);
            }
            return true;
        }

        /// <summary>
        /// 获得服务器服务关联
        /// </summary>
        /// <param name="platId">环境标识</param>
        /// <param name="store">根据服务名称获取服务</param>
        /// <returns>服务器服务关联信息</returns>
        public RelComputerService GetService(int platId, ServiceStore store, int? netType)
        {
            // A null store makes the method return null.
            if (store != null)
            {
                List<RelComputerService> relservice = store.RelComputerService;

                // Falls back to a DAO query when the store came without preloaded relations.
                if (relservice.Count < 1)
                {
                    relservice = this.GetRelComputerServiceByServiceId(
                        platId,
                        store.ServiceId,
                        netType);
                }



                //过滤匹配网络类形
                if (netType != null)
                {
                    //解决没有启用的时候返回站集群中的主机
                    relservice = relservice.Where(a =>
                    {
                        // When netType is given, a relation is kept only if it has an enabled row
                        // for that net type; relations without a row list are dropped. Example:
                        // for netType 1, relation A with rows {0 enabled, 1 disabled} and relation
                        // B with {1 enabled} leaves only B.
                        if (a.RelServiceNetType != null)
                            return (a.RelServiceNetType.Exists(
                             d => (d.NetTypeId == netType && netType != null && d.Enabled == true))
                            );
                        return false;
                    }).ToList();
                }

                if (relservice.Count < 1)
                {
                    // Reached when nothing is deployed, or when no relation is enabled on the
                    // requested net type.
                    throw new ServiceNotFoundException("没有找到该服务的服务器部署关联信息,");
                }

                RelComputerService realServiceData = null;

                // default(BlanceType) is the enum's zero value. Because C# rejects duplicate case
                // labels, it cannot equal Random, Assigned or DefaultMaster. A value that matches
                // no case leaves realServiceData null, and the method returns null.
                switch (store.BlanceType)
                {
                    case default(BlanceType):
                        realServiceData = relservice[0];
                        break;
                    case BlanceType.Random: //随机
                        // Random.Next(n) returns an index in 0..n-1. With three matching
                        // relations, any of indexes 0, 1 or 2 can be picked.
                        Random rd = new Random((int)DateTime.Now.Ticks);
                        realServiceData = relservice[rd.Next(relservice.Count)];
                        break;
                    case BlanceType.Assigned: //指定
                    case BlanceType.DefaultMaster:  //默认
                          // Assigned and DefaultMaster pick the first relation in list order, as
                          // the zero value does.
                          realServiceData = relservice[0];
                        break;
                }
                
                if (realServiceData != null)
                {
                    // Only stores that need a port are patched, and only relations that have a row
                    // list.
                    if (store.IsNeedPort && realServiceData.RelServiceNetType != null)
                    {
                        realServiceData.RelServiceNetType.ForEach(
                            o =>
                            {
                                // A row with no port or port 0 takes the relation's ListenPort.
                                // For example, a row with port 0 on a relation listening on 8080
                                // is returned with port 8080. The patched rows are the objects
                                // held in relservice.
                                if (o.InstancePort == null || o.InstancePort.Value == 0)
                                {
                                    o.InstancePort = realServiceData.ListenPort;
                                }
                            });
                    }

                    return realServiceData;
                }
            }
            // Reached for a null store or for a balance type that no case handles.
            return null;
        }

        /// <summary>
        /// 更新服务器端口
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="relId">服务器服务关联标识</param>
        /// <param name="listenPort">端口号</param>
        public bool  UpdateListenPort(int platId, string relId, int? listenPort)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // Null and 0 both count as no port.
            if (!listenPort.HasValue || listenPort.Value == 0)
            {
                // A missing port is refused only when the DAO reports that the relation needs one;
                // otherwise null or 0 is passed to the update.
                if (Persistence.RelComputerServiceDao.CheckNeedPort(platId, relId))
                {
                    throw new Exception("必须设置监听端口后才能提交");
                }
            }

            return Persistence.RelComputerServiceDao.UpdateListenPort(platId, relId, listenPort); 
        }

        /// <summary>
        /// 获取主服务器
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <returns>主服务器</returns>
        public ServiceComputer GetMasterServiceComputer(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            ServiceComputer master = Persistence.ServiceComputerDao.GetMasterServiceComputer(platId);

            if (master == null)
            {
                // A platform without a master is reported as an out-of-range platId, so callers
                // such as AddServiceComputer stop here.
                throw new ArgumentOutOfRangeException("platId", "可能是数据异常，当前平台未找到主服务器");
            }

            return master;
        }


        /// <summary>
        /// 根据计算机标识获取服务器对象
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="computerId">计算机标识</param>
        /// <returns></returns>
        public ServiceComputer GetServiceComputer(int platId, string computerId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(computerId, "computerId");
            return Persistence.ServiceComputerDao.GetServiceComputer(platId, computerId);
        }

        /// <summary>
        /// 删除应用平台下的服务器
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="computerId">服务器标识</param>
        /// <returns></returns>
        public bool DeleteServiceComputer(int platId, String[] computerId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // Any id that still has child servers aborts the whole delete before anything is
            // removed. An empty array passes this check and reaches the DAO.
            bool check = Array.TrueForAll(computerId, a => Persistence.ServiceComputerDao.GetServiceComputerListByParentId(platId, a).Count == 0);

            if (!check)
            {
                throw new CheckOerateException("不能删除存在子服务器的服务器或集群");
            }

            // Each id is trimmed of surrounding single quotes, inner quotes are doubled, and the
            // result is wrapped in quotes. For example, 'ab'c' becomes 'ab''c', and x becomes 'x'.
            return Persistence.ServiceComputerDao.DeleteServiceComputer(platId,
                computerId.Select(s => string.Format("'{0}'", s.Trim(new char[] { '\'' }).Replace("'", "''")))
                .ToArray());
        }

        /// <summary>
        /// 修改应用平台下的服务器
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="computer">服务器模型对象</param>
        /// <returns></returns>
        public bool ModifyServiceComputer(int platId, ServiceComputer computer)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // ComputerId identifies the row to change, so it must be non-empty.
            ArgumentHelper.AssertNotEmpty(computer.ComputerId, "ComputerId");

            return Persistence.ServiceComputerDao.ModifyServiceComputer(platId, computer);
        }

        /// <summary>
        /// 按照服务器名称获取服务器对象
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="computerName"></param>
        /// <returns></returns>
        public ServiceComputer GetServiceComputerByName(int platId, string computerName)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(computerName,"computerName");
            return Persistence.ServiceComputerDao.GetServiceComputerByName(platId, computerName);
        }

        /// <summary>
        /// 列出应用平台下的所有服务器(排除企业内网服务器)
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <returns>应用平台下的所有服务器列表</returns>
        public List<ServiceComputer> ListServiceComputerByPlatId(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            return Persistence.ServiceComputerDao.ListServiceComputerByPlatId(platId);
        }

        /// <summary>
        /// 设置应用平台下服务开关状态
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="relId">服务器服务关联标识</param>
        /// <param name="isOpen">开关状态</param>
        /// <param name="runProcessedStatus">运行状态</param>
        /// <returns></returns>
        internal bool ChangeRelComputerService(int platId, string relId, bool isOpen, RunProcessedStatus? runProcessedStatus = null)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(relId, "relId");

            // internal, so it can only be called from within this assembly. runProcessedStatus
            // defaults to null and is passed to the DAO as is.
            return Persistence.RelComputerServiceDao.ChangeRelComputerService(platId, relId, isOpen, runProcessedStatus);
        }

        /// <summary>
        /// 修改服务状态
        /// </summary>
        /// <param name="platId">环境标识</param>
        /// <param name="relId">服务器服务关联标识</param>
        /// <param name="status">状态</param>
        /// <returns></returns>
        public bool UpdateRunStatus(int platId, string relId, RunProcessedStatus status)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(relId, "relId");

            // This overload finds the relation by relId; the overload further down finds it by
            // service code and computer id.
            return Persistence.RelComputerServiceDao.UpdateRunStatus(platId, relId, status);
        }

        /// <summary>
        /// 查询所有服务资源
        /// </summary>
        /// <param name="platId">平台号</param>
        /// <returns></returns>
        public List<ServerGroup> ListServerGroup(int platId)
        {
            return Persistence.ServerGroupDao.GetServerGroupListByPlatId(platId);
        }

        /// <summary>
        /// 查询所有未分组服务
        /// </summary>
        /// <param name="platId">平台号</param>
        /// <returns></returns>
        public List<ServiceComputer> ListNotInGroupServiceComputerByPlatId(int platId)
        {
            return Persistence.ServiceComputerDao.ListNotInGroupServiceComputerByPlatId(platId);
        }
        /// <summary>
        /// 新增子服务器
        /// </summary>
        /// <param name="platId">平台号</param>
        /// <param name="group">子服务器</param>
        /// <returns></returns>
        public bool AddServerGroup(int platId, ServerGroup group)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // group is passed to the DAO without any check of its fields.
            return Persistence.ServerGroupDao.AddServerGroup(platId, group);
        }

        /// <summary>
        /// 删除子服务器
        /// </summary>
        /// <param name="platId">平台号</param>
        /// <param name="serverGroupId">子服务器数组</param>
        /// <returns></returns>
        public bool DeleteServerGroup(int platId, string[] serverGroupId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // A group that still contains any server aborts the whole delete; an empty array
            // passes the check.
            bool check = Array.TrueForAll(serverGroupId,
               a => Persistence.ServiceComputerDao.GetServiceComputerListByGroupId(platId, a).Count == 0);

            if (!check)
            {
                throw new CheckOerateException("该服务器组存在子项,不能删除");
            }

            // Ids are quoted the same way as in DeleteServiceComputer.
            return Persistence.ServerGroupDao.DeleteServerGroup(platId,
                serverGroupId.Select(s => string.Format("'{0}'", s.Trim(new char[] { '\'' }).Replace("'", "''")))
                .ToArray());
        }

        /// <summary>
        /// 保存服务器子服务分组信息
        /// </summary>
        /// <param name="platId">平台号</param>
        /// <param name="serverId">服务器标识</param>
        /// <param name="groupId">分组信息标识</param>
        /// <param name="parentId">上级服务器标识</param>
        /// <returns></returns>
        public bool SaveServerGroup(int platId, string serverId, string groupId, string parentId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(serverId, "serverId");
            // The group and parent assignment is saved first. With an empty parentId that is all
            // this method does.
            Persistence.ServerGroupDao.SaveServerGroup(platId, serverId, groupId, parentId);

            if (!string.IsNullOrEmpty(parentId))
            {
                ServiceComputer computer = Persistence.ServiceComputerDao.GetServiceComputer(platId, parentId);

                // Only a cluster parent hands its relations on to its children.
                if (computer.IsCluster)
                {
                    List<RelComputerService> newRelList = new List<RelComputerService>();
                    computer.RelComputerService.ForEach(a =>
                    {
                        // One template is built per parent relation, carrying only ServiceId plus
                        // copies of the parent relation's rows. ComputerId is filled in per child
                        // below.
                        RelComputerService newRel = new RelComputerService()
                        {
                            ServiceId = a.ServiceId
                        };
                        List<RelServiceNetType> relSntList = Persistence.RelServiceNetTypeDao.GetRelServiceNetTypeByServiceRelId(platId, a.RelId, null);
                        relSntList.ForEach(b =>
                        {
                            // Each copied row is marked Enabled and stamped now, whatever the
                            // source row held; address, port and net type are copied as they are.
                            newRel.RelServiceNetType.Add(new RelServiceNetType
                            {
                                ModifyTime = DateTime.Now,
                                Enabled = true,
                                InstanceAddress = b.InstanceAddress,
                                InstancePort = b.InstancePort,
                                NetTypeId = b.NetTypeId
                            });
                        });
                        newRelList.Add(newRel);
                    });
                    // The parent's children are read after the save above.
                    List<ServiceComputer> children = Persistence.ServiceComputerDao.GetServiceComputerListByParentId(platId, parentId);

                    children.ForEach(b =>
                    {
                        newRelList.ForEach(c =>
                        {
                            // The same template objects are reused for every child, with
                            // ComputerId overwritten before each save. Each save sees only the
                            // current child's id.
                            c.ComputerId = b.ComputerId;
                        });

                        // Each child is saved through its own call to the public overload. So each
                        // child runs in its own TransactionScope, has IsOpen forced on, and a
                        // child that is itself a cluster passes the relations down further.
                        this.SaveServerNetTypeServiceRelation(platId, newRelList);
                    });
                }

            }
            return true;
        }

        /// <summary>
        /// 获取服务器房间服务器信息
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="roomId">房间id</param>
        /// <returns></returns>
        public ServerRoom GetServerRoom(int platId, string roomId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(roomId, "roomId");

            // roomId must be non-empty; the room lookup is done in the DAO.
            return Persistence.ServerRoomDao.GetServerRoom(platId, roomId);
        }


        /// <summary>
        /// 获取服务器房间服务器列表
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <returns></returns>
        public List<ServerRoom> GetServerRoomList(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            return Persistence.ServerRoomDao.GetServerRoomList(platId);
        }


        /// <summary>
        /// 获取文件存储点
        /// </summary>
        /// <param name="platId">平台id</param>
        /// <param name="fileStoreId">文件储存id</param>
        /// <returns>文件存储地址</returns>
        public FileStorage GetFileStore(int platId, string fileStoreId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);


            // fileStoreId is not checked and is passed to the DAO as is.
            return Persistence.FileStorageDao.GetFileStorage(platId, fileStoreId);
        }

        /// <summary>
        /// 获取某服务器资源
        /// </summary>
        /// <param name="platId">平台号</param>
        /// <param name="groupId">分组编号</param>
        /// <returns></returns>
        public ServerGroup GetServerGroup(int platId, string groupId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            return Persistence.ServerGroupDao.GetServerGroup(platId, groupId);
        }

        /// <summary>
        /// 修改子服务器
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="group">资源信息</param>
        /// <returns></returns>
        public bool ModifyServerGroup(int platId, ServerGroup group)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // GroupId selects the group to change, so it must be non-empty.
            ArgumentHelper.AssertNotEmpty(group.GroupId, "group.GroupId");

            return Persistence.ServerGroupDao.ModifyServerGroup(platId, group);
        }

        /// <summary>
        /// 为指定路径AppNameSpace 指定存储
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="appNameSpace">程序路径</param>
        /// <param name="storageId">存储id</param>
        /// <returns></returns>
        public bool UpdateAppNameSpaceStorageId(int platId, string appNameSpace, string storageId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            return Persistence.FileStorageDao.UpdateAppNameSpaceStorageId(platId, appNameSpace, storageId);
        }

        /// <summary>
        /// 查询文件存储点集合
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <returns></returns>
        public List<FileStore> GetFileStoreListByPlatId(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            return Persistence.FileStoreDao.GetFileStoreListByPlatId(platId);
        }


        /// <summary>
        /// 获取文件平台物理路径集合
        /// </summary>
        /// <returns></returns>
        public List<FileStorage> GetFileStorageListByPlatId(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            return Persistence.FileStorageDao.ListFileStorage(platId);
        }

        /// <summary>
        /// 新增文件物理路径
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="fileStore"></param>
        /// <returns></returns>
        public bool InsertFileStore(int platId, FileStorage fileStore)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // StorageId and Path must be non-empty; other fields of fileStore are passed on
            // unchecked.
            ArgumentHelper.AssertNotEmpty(fileStore.StorageId, "FileStorage.StorageId");
            ArgumentHelper.AssertNotEmpty(fileStore.Path, "FileStorage.Path");
            return Persistence.FileStorageDao.AddFileStorage(platId, fileStore);
            
        }

        /// <summary>
        /// 修改文件平台物理路径
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="fileStore">文件实体对象</param>
        /// <returns></returns>
        public bool ModifyFileStorage(int platId, FileStorage fileStore)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // The old row is read before the write, so the comparison below sees the previous
            // path.
            var oldFile = Persistence.FileStorageDao.GetFileStorage(platId, fileStore.StorageId);
            fileStore.ModifyTime = DateTime.Now;
            Persistence.FileStorageDao.ModifyFileStorage(platId, fileStore);

            // The comparison ignores case under the current culture, so a path that changes only
            // in letter case, such as Store to store, does not trigger the refresh.
            if (!oldFile.Path.Equals(fileStore.Path, StringComparison.CurrentCultureIgnoreCase))
            {
                Utility.GetLocalMachineId(platId);// 更新一下Path
            }
           return true;
        }

        /// <summary>
        ///修改服务状态
        /// </summary>
        /// <param name="platId">环境标识</param>
        /// <param name="serviceCode">服务标识</param>
        /// <param name="computerId">服务器标识</param>
        /// <param name="status">状态</param>
        /// <returns></returns>
        public bool UpdateRunStatus(int platId, string serviceCode, string computerId, RunProcessedStatus status)
        {
            // This overload checks none of its arguments before the DAO call.
            return Persistence.RelComputerServiceDao.UpdateRunStatus(platId, serviceCode, computerId, status);
        }

        /// <summary>
        /// 增加文件存储点
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="fileStore">文件存储点</param>
        /// <returns></returns>
        public bool AddFileStore(int platId, FileStorage fileStore)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // Delegates to InsertFileStore, which repeats the platId check and also requires
            // StorageId and Path.
            return InsertFileStore(platId, fileStore);
        }

        /// <summary>
        /// 改变文件存储的状态
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <param name="storeId">文件存储标识ID</param>
        /// <param name="status">状态 1 可负载 2 禁止负载</param>
        /// <returns></returns>
        public bool ChangeFileStoreStatus(int platId, string storeId, int status)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            return Persistence.FileStorageDao.ChangeFileStoreStatus(platId, storeId, status);
        }

        /// <summary>
        /// 获取能使用的RelComputerService数量
        /// </summary>
        /// <param name="platId">应用平台标识</param>
        /// <returns></returns>
        public int GetCanBeUsedRelComputerServiceCount(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // What counts as usable is decided in the DAO.
            return Persistence.RelComputerServiceDao.GetCanBeUsedRelComputerServiceCount(platId);
        }

        /// <summary>
        /// 获取子服务器列表
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="parentId"></param>
        /// <returns></returns>
        public List<ServiceComputer> GetServiceComputerListByParentId(int platId, string parentId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            ArgumentHelper.AssertNotEmpty(parentId, "parentId");
            return Persistence.ServiceComputerDao.GetServiceComputerListByParentId(platId, parentId);
        }
        
        /// <summary>
        /// 设置/改变当前服务器为自治平台
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public bool SetUpAsSelfGovernedPlatform(int platId, string lockServerIp, ServerType serverType, string serverId)
        {
            if (string.IsNullOrEmpty(serverId))
            {
                // With no serverId given, the local machine's id for this platform is used.
                serverId = Utility.GetLocalMachineId(platId);
            }

            ServiceComputer computer = this.GetServiceComputer(platId, serverId);
            // Only turning the current master into a slave is refused; every other combination of
            // current and requested role goes through.
            if (computer.ServerType == ServerType.Master && serverType == ServerType.Slave)
            {
                throw new Exception("不能将当前主服务器设置为从属服务器,请在从属服务器上进行设置");
            }

            // The role is written before the lock server and the SaaS flag are set. These steps
            // run outside any TransactionScope, so if a later call throws, the role change
            // remains.
            Persistence.ServiceComputerDao.SetServerRole(platId, serverId, serverType);
           

            SystemResourceProvider provider = SystemResourceProvider.Instance;
            provider.SetUpLockServer(platId, lockServerIp);
            // Clearing IsSaaS marks the platform as self-governed after its lock server has been
            // recorded.
            provider.ModifyIsSaaS(platId, false);

            return true;
        }

        /// <summary>
        /// 设置当前机器作为SaaS服务器
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public bool SetUpAsSaaSPlatform(int platId, string saasControlCenterIp)
        {
            // The platform is looked up through SaasPlatSettingProvider, not through this class's
            // GetPlatSetting.
            PlatSetting platSetting = SaasPlatSettingProvider.Instance.GetPlatSetting(platId);
            if (platSetting == null)
            {
                throw new PlatNotFoundException("不能配置为SAAS模式，SaaS库中没有记录");
            }

            if (!platSetting.IsSaasPlat)
            {
                throw new PlatNotFoundException("不能配置为SAAS模式，SaaS库中没有对应的SaaS设置");
            }

            throw new PlatNotFoundException("暂不能完整支持SaaS，敬请期待！");
        }

        /// <summary>
        /// 获取当前服务器的产品、版本
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public VersionInfo GetVersionInfo(int platId)
        {
            // The version comes straight from the DAO for this platform.
            return Persistence.ProductDao.GetVersionInfo(platId);
        }

        /// <summary>
        /// 获取当前服务器的产品、db版本
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public XmlVersionInfo GetDBVersionList(int platId, string code)
        {
            // code is passed to the DAO unchecked.
            return Persistence.ProductDao.GetDBVersionList(platId, code);
        }

        /// <summary>
        /// 根据系统服务标识获取对应的地址信息列表
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="netType"></param>
        /// <returns></returns>
        public List<IpPort> GetServiceAddrByServiceCode(int platId, string serviceCode, int? netType = null)
        {
            // Neither platId nor serviceCode is checked. A null netType is passed on to the DAO,
            // which decides which addresses it selects.
            return Persistence.RelServiceNetTypeDao.GetServiceAddrByServiceCode(platId,serviceCode, netType);
        }
    }
}
