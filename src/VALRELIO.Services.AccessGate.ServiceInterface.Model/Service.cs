/*
 * Service catalog and deployment records. A ServiceStore is a catalog entry, and each
 * RelComputerService places it on one server with a port, an open flag and a run status. Each
 * RelServiceNetType gives that placement an address for one network type, and Tags group services.
 * ServiceControlPool entries queue start and stop operations against a placement by RelId and can
 * nest the entries of services they depend on. The model depends on the service implementation
 * layer for the license check.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceImp;

namespace VALRELIO.Services.AccessGate.ServiceInterface.Model
{
    /// <summary>
    /// 服务目录中的服务
    /// </summary>
    public class ServiceStore
    {
        public string ServiceId { get; set; }
        public int ServiceType { get; set; }
        public string PowerDependServiceId { get; set; }
        public string ParentServiceId { get; set; }
        public string ServiceCode { get; set; }
        public string ServiceName { get; set; }
        public bool IsNeedPort { get; set; }
        /// <summary>
        /// Unset values read as BlanceType.None and RelyType.WindowsService, the 0 members.
        /// </summary>
        public BlanceType BlanceType { get; set; }
        public RelyType RelyType { get; set; }
        public int DistributeFlag { get; set; }
        public string Description { get; set; }
        public DateTime AddTime { get; set; }
        public DateTime ModifyTime { get; set; }
        public int? LicenseProductId { get; set; }
        public int? LicenseModuleId { get; set; }
        public List<RelComputerService> RelComputerService { get; set; } = new List<RelComputerService>();
        public List<Tags> Tags { get; set; } = new List<Tags>();

        /// <summary>
        /// 是否已授权：未指定产品时视为已授权，否则询问授权读取器
        /// </summary>
        public bool IsLicensed
        {
            // Each read calls the static license method again; nothing is cached on the instance,
            // so the value follows the license state at the time it is read.
            get { return LockTokenService.GetProductOrModuleLicensed(LicenseProductId, LicenseModuleId); }
        }
    }

    /// <summary>
    /// 服务器与服务的部署关联
    /// </summary>
    public class RelComputerService
    {
        public string RelId { get; set; }
        public int PlatId { get; set; }
        public string ServiceId { get; set; }
        public string ComputerId { get; set; }
        public int ListenPort { get; set; }
        public bool IsOpen { get; set; }
        /// <summary>
        /// A new link reads as NotStart, the 0 value.
        /// </summary>
        public RunProcessedStatus RunStatus { get; set; }
        public ServiceComputer ServiceComputer { get; set; }
        public List<RelServiceNetType> RelServiceNetType { get; set; } = new List<RelServiceNetType>();
    }

    /// <summary>
    /// 服务部署关联在某网络环境下的访问地址
    /// </summary>
    public class RelServiceNetType
    {
        public string RelNetTypeId { get; set; }
        /// <summary>
        /// RelId ties this address back to its RelComputerService, and NetTypeId ties it to a
        /// NetType.
        /// </summary>
        public string RelId { get; set; }
        public int NetTypeId { get; set; }
        public string InstanceAddress { get; set; }
        public int? InstancePort { get; set; }
        public bool Enabled { get; set; }
        public DateTime AddTime { get; set; }
        public DateTime ModifyTime { get; set; }
    }

    /// <summary>
    /// 服务标签及其服务
    /// </summary>
    public class Tags
    {
        public string Tag { get; set; }
        public string TagName { get; set; }
        public List<ServiceStore> Services { get; set; } = new List<ServiceStore>();
    }

    /// <summary>
    /// 服务地址
    /// </summary>
    public class IpPort
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// 服务动作池项
    /// </summary>
    public class ServiceControlPool
    {
        public string PoolId { get; set; }
        public string RelId { get; set; }
        /// <summary>
        /// A long batch key; the pool provider can list entries by it and return its highest value.
        /// </summary>
        public long TimeTickBatch { get; set; }
        public OperateFlag OperateFlag { get; set; }
        /// <summary>
        /// A new entry reads as Waitting, which is the same value as Preprocessing.
        /// </summary>
        public ControlPoolStatus Status { get; set; }
        public DateTime AddTime { get; set; }
        public DateTime DoneTime { get; set; }
        public string OperateNote { get; set; }
        /// <summary>
        /// Has the same type as its owner, so dependencies form a tree of pool entries that can
        /// nest to any depth.
        /// </summary>
        public List<ServiceControlPool> PowerDependService { get; set; } = new List<ServiceControlPool>();
    }

    /// <summary>
    /// 注册表中登记的应用服务
    /// </summary>
    public class RegistryService
    {
        public string ServiceCode { get; set; }
        public string ServiceExeFilePath { get; set; }
        public string ServiceBootArguments { get; set; }
    }
}
