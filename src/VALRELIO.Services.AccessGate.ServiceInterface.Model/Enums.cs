/*
 * Numeric codes for stored status columns and configuration choices. Several enums give two names
 * to one value, so code that compares or stores these values treats each paired name as the same.
 */
namespace VALRELIO.Services.AccessGate.ServiceInterface.Model
{
    /// <summary>
    /// 服务器角色
    /// </summary>
    public enum ServerType
    {
        /// <summary>
        /// Implicit numbering makes General 1 and Slave 2; Master, as 0, is also the value of any
        /// unset field of this type.
        /// </summary>
        Master = 0,
        General,
        Slave
    }

    /// <summary>
    /// 服务器服务关联的运行处理状态（F_RUNSTATUS）
    /// </summary>
    public enum RunProcessedStatus
    {
        NotStart = 0,
        /// <summary>
        /// UP and Running share 1, and Down and NonWork share 3, so either name of a pair matches
        /// the same stored value.
        /// </summary>
        UP = 1,
        Running = 1,
        WaittingUp = 2,
        Down = 3,
        NonWork = 3,
        WaittingDown = 4,
        Unknown = 5,
        Error = 6
    }

    /// <summary>
    /// 服务刷新得到的运行状态
    /// </summary>
    public enum RunningStatus
    {
        /// <summary>
        /// These values differ from RunProcessedStatus: Down is 2 here but 3 there, so a numeric
        /// cast between the two enums does not keep the meaning.
        /// </summary>
        None = 0,
        UP,
        Down,
        Unknown
    }

    /// <summary>
    /// 动作池项的处理状态
    /// </summary>
    public enum ControlPoolStatus
    {
        /// <summary>
        /// Waitting and Preprocessing are both 0, and Error and Fail are both 2.
        /// </summary>
        Waitting = 0,
        Preprocessing = 0,
        Done = 1,
        Error = 2,
        Fail = 2,
        Overdue = 3
    }

    /// <summary>
    /// 动作池项的操作
    /// </summary>
    public enum OperateFlag
    {
        Nothing = 0,
        Start = 1,
        OpenService = 1,
        Stop = 2,
        StopService = 2
    }

    /// <summary>
    /// 服务负载方式
    /// </summary>
    public enum BlanceType
    {
        None = 0,
        Random = 1,
        Assigned = 2,
        DefaultMaster = 3
    }

    /// <summary>
    /// 服务运行依托方式
    /// </summary>
    public enum RelyType
    {
        WindowsService = 0,
        Win32Service = 1,
        IISWebsite = 2,
        Virtual = 3
    }

    /// <summary>
    /// 平台部署方式
    /// </summary>
    public enum DeployType
    {
        Local = 0,
        LanDist = 1,
        Cloud = 2,
        Nodo = 3
    }

    /// <summary>
    /// 服务器在线状态（F_SERVER_STATUS）
    /// </summary>
    public enum ComputerOnlineStatus
    {
        Unknown = 0,
        Online = 1,
        WaitForConfig = 2
    }

    /// <summary>
    /// 服务器配置状态（F_COMPUTER_CONFIG_STATUS）
    /// </summary>
    public enum ComputerConfigStatus
    {
        Normal = 0,
        Success = 1
    }

    /// <summary>
    /// 入口请求类型，首项不是请求
    /// </summary>
    public enum EntryRequest
    {
        /// <summary>
        /// Web through Ws number 1 to 4, so any nonzero value names a request kind.
        /// </summary>
        None = 0,
        Web,
        Url,
        Tag,
        Ws
    }
}
