/*
 * Platform topology records. PlatSetting describes one platform and ServiceComputer each server;
 * servers are grouped by ServerGroup and ServerRoom, and NetType describes each network
 * environment. Each of these holds the RelComputerService links that place services on servers,
 * and IMServiceComputer is a flattened view of one service instance with its address and run
 * status. VersionInfo, XmlVersionInfo and DBVersionInfo nest product versions from a config file
 * together with the versions recorded in the database.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Services.AccessGate.ServiceInterface.Model
{
    /// <summary>
    /// 平台设置
    /// </summary>
    public class PlatSetting
    {
        public int CustomId { get; set; }
        public string PlatCode { get; set; }
        public string PlatName { get; set; }
        public bool IsSaasPlat { get; set; }
        public string SaasPath { get; set; }
        public string PlatVersion { get; set; }
        public string ConfigVersion { get; set; }
        public string DataSourceKey { get; set; }
        /// <summary>
        /// An unset DeployType reads as Local, the enum's 0 value.
        /// </summary>
        public DeployType DeployType { get; set; }
        public List<RelComputerService> RelComputerService { get; set; } = new List<RelComputerService>();
    }

    /// <summary>
    /// 服务器
    /// </summary>
    public class ServiceComputer
    {
        public int PlatId { get; set; }
        public string ComputerId { get; set; }
        /// <summary>
        /// RoomId and ParentId are plain string keys; the owning ServerRoom or parent computer is
        /// not linked as an object here.
        /// </summary>
        public string RoomId { get; set; }
        /// <summary>
        /// A freshly built ServiceComputer reads as Master, with Unknown online status and Normal
        /// config status, because each enum's 0 member is its default.
        /// </summary>
        public ServerType ServerType { get; set; }
        public bool IsCluster { get; set; }
        public string ParentId { get; set; }
        public string ServerName { get; set; }
        public string ServerAlias { get; set; }
        public string LocalIP { get; set; }
        public string InternetIP { get; set; }
        /// <summary>
        /// Nullable, so a server without a console port can be told apart from port 0.
        /// </summary>
        public int? ConsolPort { get; set; }
        public ComputerOnlineStatus ComputerOnlineStatus { get; set; }
        public ComputerConfigStatus ComputerConfigStatus { get; set; }
        public string Position { get; set; }
        public string Description { get; set; }
        public DateTime AddTime { get; set; }
        public DateTime ModifyTime { get; set; }
        public List<RelComputerService> RelComputerService { get; set; } = new List<RelComputerService>();
    }

    /// <summary>
    /// 业务实例服务器（服务所在服务器及其局域网地址）
    /// </summary>
    public class IMServiceComputer
    {
        public string ComputerId { get; set; }
        public bool IsCluster { get; set; }
        public string ServerName { get; set; }
        public string ServerAlias { get; set; }
        /// <summary>
        /// Uses RunProcessedStatus, the stored form, not the RunningStatus that a refresh reports.
        /// </summary>
        public RunProcessedStatus RunStatus { get; set; }
        public string InstanceAddress { get; set; }
        /// <summary>
        /// Nullable like RelServiceNetType.InstancePort, so an instance without a port stays null
        /// rather than 0.
        /// </summary>
        public int? InstancePort { get; set; }
    }

    /// <summary>
    /// 服务器分组
    /// </summary>
    public class ServerGroup
    {
        public string GroupId { get; set; }
        public int PlatId { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        public List<ServiceComputer> ServiceComputer { get; set; } = new List<ServiceComputer>();
    }

    /// <summary>
    /// 机房
    /// </summary>
    public class ServerRoom
    {
        public string RoomId { get; set; }
        public string RoomName { get; set; }
        public string Rack { get; set; }
        public List<ServiceComputer> ServiceComputers { get; set; } = new List<ServiceComputer>();
    }

    /// <summary>
    /// 网络环境类型
    /// </summary>
    public class NetType
    {
        public int NetTypeId { get; set; }
        public string NetTypeName { get; set; }
        public string AccessGateHost { get; set; }
        public List<RelComputerService> RelComputerService { get; set; } = new List<RelComputerService>();
    }

    /// <summary>
    /// 产品版本信息（ProductMap.config）
    /// </summary>
    public class VersionInfo
    {
        public List<XmlVersionInfo> XmlVersionList { get; set; } = new List<XmlVersionInfo>();
    }

    /// <summary>
    /// 单个产品的版本信息
    /// </summary>
    public class XmlVersionInfo
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Version { get; set; }
        public string NewVersion { get; set; }
        public bool Flage { get; set; }
        public string UpdateTime { get; set; }
        /// <summary>
        /// Holds the database-recorded updates for this one product, each with its own version pair
        /// and date.
        /// </summary>
        public List<DBVersionInfo> VersionList { get; set; } = new List<DBVersionInfo>();
    }

    /// <summary>
    /// 数据库中记录的产品更新版本
    /// </summary>
    public class DBVersionInfo
    {
        public string DBVersion { get; set; }
        public string LastVersion { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }
}
