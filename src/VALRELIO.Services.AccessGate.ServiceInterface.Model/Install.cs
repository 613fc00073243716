/*
 * Option and status types exchanged with the install console. InstallDataBase holds the
 * demo-script and config-default choices, and ExecSqlQueue pairs those options with a script path
 * for queued execution. InstallRunStatus reports progress together with a success flag.
 */
namespace VALRELIO.Services.AccessGate.ServiceInterface.Model
{
    /// <summary>
    /// 安装数据库的选项（以 XmlSerializer 传给安装控制台）
    /// </summary>
    public class InstallDataBase
    {
        public bool InitDemo { get; set; }
        public string DemoScriptPath { get; set; }
        public bool SetValrelioConfigDefault { get; set; }
        public string ValrelioConfigPath { get; set; }
    }

    /// <summary>
    /// 异步执行的安装脚本队列项
    /// </summary>
    public class ExecSqlQueue
    {
        public InstallDataBase InstallDataBase { get; set; }
        public string SqlFilePath { get; set; }
    }

    /// <summary>
    /// 安装执行状态
    /// </summary>
    public class InstallRunStatus
    {
        public double Progress { get; set; }
        public bool Status { get; set; }
    }

    /// <summary>
    /// 经 WCF 传递的控制台异常消息
    /// </summary>
    public class WcfException
    {
        public string Message { get; set; }
    }
}
