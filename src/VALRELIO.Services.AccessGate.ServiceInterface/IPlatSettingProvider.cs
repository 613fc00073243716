/*
 * Declares the platform-settings operations for servers, network types, the service catalogue,
 * server-to-service deployments and their per-network addresses, server groups, server rooms, file
 * storages and version data. Every operation takes the platform id first, and many also take an
 * optional network type id that narrows a lookup to one network. Writes report success as a bool.
 * The tests here call PlatSettingProvider through methods with these signatures.
 */
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceInterface
{
    /// <summary>
    /// 平台设置管理：服务器、网络环境、服务目录、部署关联、分组、机房与文件存储
    /// </summary>
    public interface IPlatSettingProvider
    {
        PlatSetting GetPlatSetting(int platId, int? netType = null);
        List<ServiceComputer> GetServiceComputerListByPlatId(int platId);
        List<ServiceComputer> ListAllServiceComputerByPlatId(int platId);
        List<ServiceComputer> ListServiceComputerByStatus(int platId, ComputerConfigStatus computerStatus);
        List<ServiceComputer> GetRootServiceComputerList(int platId);
        int GetCurrentComputerCount(int platId);
        bool AddServiceComputer(int platId, ServiceComputer computer);
        bool AddNetType(int platId, NetType netType);
        bool ModifyNetType(int platId, NetType netType);
        bool DeleteNetType(int platId, int netTypeId);
        int GetNextNetTypeId(int platId);
        NetType GetNetTypeService(int platId, int netTypeId);
        List<NetType> ListNetType(int platId);
        int GetNetTypeByHostName(int platId, string host);
        Tags GetTagService(int platId, string tagLabel);
        /// <summary>
        /// GetServiceStore looks a service up by id and GetServiceStoreByCode by code. After
        /// SetupAccessGateCache, the tests expect both to keep returning the cached row until
        /// EntryServiceProvider.ClearCache runs.
        /// </summary>
        ServiceStore GetServiceStore(int platId, string serviceId, int? netType = null);
        ServiceStore GetServiceStoreByCode(int platId, string serviceCode, int? netType);
        List<ServiceStore> GetServiceStoreList(int platId);
        List<ServiceStore> ListServiceStoreList(int platId);
        List<ServiceStore> GetServiceStoreListByComputerId(int platId, string computerId);
        List<RelComputerService> ListRelComputerService(int platId, int? netType);
        List<RelComputerService> GetRelComputerServiceByServiceId(int platId, string serviceId, int? netType = null);
        List<RelServiceNetType> GetRelServiceNetTypeByServiceRelId(int platId, string serviceRelId, int? netType);
        RelComputerService GetRelComputerServiceById(int platId, string relId);
        RelComputerService GetRelComputerService(int platId, string serviceName, int? netType);
        bool SaveServerNetTypeServiceRelation(int platId, List<RelComputerService> relServices);
        bool AddUpdateRelServiceNetType(int platId, RelServiceNetType relServiceNetType);
        RelComputerService GetService(int platId, ServiceStore store, int? netType);
        bool UpdateListenPort(int platId, string relId, int? listenPort);
        ServiceComputer GetMasterServiceComputer(int platId);
        ServiceComputer GetServiceComputer(int platId, string computerId);
        bool DeleteServiceComputer(int platId, string[] computerId);
        bool ModifyServiceComputer(int platId, ServiceComputer computer);
        ServiceComputer GetServiceComputerByName(int platId, string computerName);
        List<ServiceComputer> ListServiceComputerByPlatId(int platId);
        /// <summary>
        /// This overload finds the deployment row by its relation id. The overload taking a service
        /// code and a computer id finds it by that pair instead.
        /// </summary>
        bool UpdateRunStatus(int platId, string relId, RunProcessedStatus status);
        List<ServerGroup> ListServerGroup(int platId);
        List<ServiceComputer> ListNotInGroupServiceComputerByPlatId(int platId);
        bool AddServerGroup(int platId, ServerGroup group);
        bool DeleteServerGroup(int platId, string[] serverGroupId);
        bool SaveServerGroup(int platId, string serverId, string groupId, string parentId);
        ServerRoom GetServerRoom(int platId, string roomId);
        List<ServerRoom> GetServerRoomList(int platId);
        /// <summary>
        /// The tests expect PlatSettingProvider to return null for an unknown storage id. Otherwise
        /// StoragedApp holds the application namespaces bound to that storage.
        /// </summary>
        FileStorage GetFileStore(int platId, string fileStoreId);
        ServerGroup GetServerGroup(int platId, string groupId);
        bool ModifyServerGroup(int platId, ServerGroup group);
        /// <summary>
        /// PlatSettingProvider returns false when the namespace is not bound to any storage.
        /// </summary>
        bool UpdateAppNameSpaceStorageId(int platId, string appNameSpace, string storageId);
        /// <summary>
        /// FileStore and FileStorage are different records. Per the tests, GetFileStoreListByPlatId
        /// reads T_TPM_FILE_STORE newest first, and GetFileStorageListByPlatId reads T_FS_STORAGE
        /// oldest first.
        /// </summary>
        List<FileStore> GetFileStoreListByPlatId(int platId);
        List<FileStorage> GetFileStorageListByPlatId(int platId);
        /// <summary>
        /// PlatSettingProvider throws ArgumentException when StorageId is empty or Path is null,
        /// and inserts nothing in that case. Otherwise it stamps both the add time and the modify
        /// time.
        /// </summary>
        bool InsertFileStore(int platId, FileStorage fileStore);
        bool ModifyFileStorage(int platId, FileStorage fileStore);
        bool UpdateRunStatus(int platId, string serviceCode, string computerId, RunProcessedStatus status);
        bool AddFileStore(int platId, FileStorage fileStore);
        /// <summary>
        /// Per the tests, this returns false when no storage has that id.
        /// </summary>
        bool ChangeFileStoreStatus(int platId, string storeId, int status);
        int GetCanBeUsedRelComputerServiceCount(int platId);
        List<ServiceComputer> GetServiceComputerListByParentId(int platId, string parentId);
        bool SetUpAsSelfGovernedPlatform(int platId, string lockServerIp, ServerType serverType, string serverId);
        bool SetUpAsSaaSPlatform(int platId, string saasControlCenterIp);
        VersionInfo GetVersionInfo(int platId);
        /// <summary>
        /// PlatSettingProvider gives null for an unknown product code. Otherwise the result carries
        /// the product's database version and every update row for that product.
        /// </summary>
        XmlVersionInfo GetDBVersionList(int platId, string code);
        List<IpPort> GetServiceAddrByServiceCode(int platId, string serviceCode, int? netType = null);
    }
}
