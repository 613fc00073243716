/*
 * One contract groups the license, registry, data-source and master-server configuration calls.
 * GetProductOrModuleLicensed takes the same nullable product and module pair that
 * ServiceStore.IsLicensed passes to its static check. Most members take the platform id first;
 * GetProductOrModuleLicensed, GetLockTokenInfo, GetCurrentLockToken, CheckConfig,
 * CheckMasterServer and GetDatabaseConnectStatus do not.
 */
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.AccessGate.Common.SysConfig.ConfigValue;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceInterface
{
    /// <summary>
    /// 系统资源服务：注册服务、加密锁、数据源与主服务器配置
    /// </summary>
    public interface ISystemResourceProvider
    {
        bool GetProductOrModuleLicensed(int? productId, int? moduleId);
        string[] GetRegistryServiceNames(int platId);
        Dictionary<string, RegistryService> GetRegistryServiceDictionary(int platId);
        RegistryService GetRegistryService(int platId, string serviceCode);
        LockToken GetLockTokenInfo(string ip);
        LockToken GetCurrentLockToken();
        SysConfigManager CheckConfig();
        void CheckMasterServer();
        string GetLockServerIP(int platId);
        bool SetUpLockServer(int platId, string lockServerIp);
        bool ModifyPassWord(int platId, string oldpassword, string newPassword);
        bool ValidateAccount(int platId, string ip, string password);
        bool ModifyIsSaaS(int platId, bool isSaas);
        LockToken GetLockToken(int platId);
        bool ConnectToLockTokenServer(int platId, string ip);
        List<ValrelioApp> GetLocalValrelioApp(int platId);
        List<DatabaseConfig> GetLocalAppDataSource(int platId, string appName);
        List<DatabaseConfig> GetDatabaseConfigList(int platId, string appId);
        DatabaseConfig GetDatabaseConfig(int platId, string dataBaseName, string appId);
        KeyValuePair<bool, string> GetDatabaseConnectStatus(DatabaseConfig databaseConfig);
        bool ModifyDatabaseConfig(int platId, DatabaseConfig databaseConfig, string appId);
        DatabaseConfig ProcessNewDataBase(int platId, DatabaseConfig databaseConfig, string appId);
        VALRELIO.Services.AccessGate.Common.SysConfig.SysConfig GetMasterServerValrelioConfig(int platId, string masterServerLanIp, int webConsolPort);
        bool MasterServerIpSetting(int platId, string masterServerLanIp, string masterServerWanIp, string webPort, string platWebsiteName);
        bool CheckLockTokenSupportServerCount(int platId);
    }
}
