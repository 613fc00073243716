/*
 * Each member carries [OperationContract], so all nine are callable by a WCF client. Get bundles
 * the two values that GetProgress and GetStatus return separately. CreateDataBase and GoAsync both
 * take the InstallDataBase options, the latter wrapped together with a script path in
 * ExecSqlQueue.
 */
using System.ServiceModel;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceInterface
{
    /// <summary>
    /// 安装控制台服务（WCF 命名管道契约）
    /// </summary>
    [ServiceContract]
    public interface IConsoleInstallProvider
    {
        [OperationContract]
        InstallRunStatus Get();

        [OperationContract]
        double GetProgress();

        [OperationContract]
        bool GetStatus();

        [OperationContract]
        bool CreateDataBase(InstallDataBase db, bool async);

        [OperationContract]
        bool TestOracleConnect(string addr, string dataSource, string userId, string password, string tableSpaceName = "system");

        [OperationContract]
        bool TestSqlConnect(string dataSource, string userId, string password, string initialCatalog = "master");

        [OperationContract]
        bool InstallLocalMachineId(string localMachineId);

        [OperationContract]
        void Go(string dbScriptPath, string dbSetpuXml);

        [OperationContract]
        void GoAsync(ExecSqlQueue execSqlQueue);
    }
}
