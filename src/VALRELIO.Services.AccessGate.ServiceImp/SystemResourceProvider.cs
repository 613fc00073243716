/*
 * Serves system-resource requests for the access gate. These cover lock-token licensing and
 * connection, registered services with their boot arguments, master-server network addresses, and
 * database configuration for the platform and its installed apps. The class is a singleton. Most
 * lock and licensing calls pass straight to LockTokenService. Database and network-type methods
 * read or write SysConfigManager and the DAO classes. CheckMasterServer writes net-type rows under
 * a private lock, so calls to it from different threads in this process run one at a time. Several
 * methods first require platId to be at least 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.Common;
using System.Xml;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using System.IO;
using VALRELIO.Services.AccessGate.ServiceImp.Persistence;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.AccessGate.Common.SysConfig.ConfigValue;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.Common.MemoryMappedFileService;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    /// <summary>
    /// 系统资源服务实现类
    /// </summary>
    public sealed class SystemResourceProvider : ISystemResourceProvider
    {
        private static readonly SystemResourceProvider instance = new SystemResourceProvider();

        private SystemResourceProvider()
        {

        }

        /// <summary>
        /// The empty static constructor keeps the type from being beforefieldinit, so the singleton
        /// field is initialized when the class is first touched.
        /// </summary>
        static SystemResourceProvider()
        {

        }

        public static SystemResourceProvider Instance
        {
            get
            {
                return instance;
            }
        }
        /// <summary>
        /// Within this class only CheckMasterServer takes this lock. It stops two concurrent checks
        /// from both finding net type 0 or 1 missing and inserting it twice.
        /// </summary>
        private static object _lock = new object();
       
        #region Public

        /// <summary>
        /// 判断当前产品或当前模块有授权使用,如果都为null则返回false
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public bool GetProductOrModuleLicensed(int? productId, int? moduleId)
        {
            // Passes both nullable ids to LockTokenService unchanged. The "false when both are
            // null" rule in the summary is applied there.
            return LockTokenService.GetProductOrModuleLicensed(productId, moduleId);
        }

        /// <summary>
        /// 获取注册服务名数组
        /// </summary>
        /// <returns></returns>
        public string[] GetRegistryServiceNames(int platId)
        {
            // The registry key name is derived from platId under HKEY_LOCAL_MACHINE. The result is
            // the names of the subkeys under its "Services" key.
            var register = new Register(Utility.GetRegistrySubKeyName(platId), RegDomain.LocalMachine);
            return register.GetSubKeyNames("Services");
        }


        /// <summary>
        /// 替换端口
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        private string replaceServicePort(int platId, string serviceCode, string s)
        {
            var cs = s;
            // The token is matched case-insensitively, so "$serviceport$" also counts. When the
            // token is absent, no endpoint lookup happens and the string is returned as it is.
            if (cs.IndexOf("$SERVICEPORT$", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var endpoint = PlatSettingProvider.Instance.GetServiceAddrByServiceCode(platId, serviceCode, 0);
                // Regex.Escape is needed because '$' is an end anchor in a pattern. Every
                // occurrence is replaced with the first endpoint's port. For example, "-p
                // $SERVICEPORT$" with an endpoint on port 8080 becomes "-p 8080".
                cs = Regex.Replace(cs, Regex.Escape("$SERVICEPORT$"), endpoint[0].Port.ToString(), RegexOptions.IgnoreCase);
            }
            return cs;
        }
        /// <summary>
        /// 注册服务列表
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public Dictionary<string, RegistryService> GetRegistryServiceDictionary(int platId)
        {
            // The list comes from the memory-mapped app services, not from the registry. It is
            // keyed by ServiceName, so two entries with the same name make ToDictionary throw
            // ArgumentException. Boot arguments get their port token replaced for each service.
            return ServiceEngineManager.Instance.MemoryMappedAppServices.ToDictionary(a => a.ServiceName, b => new
            RegistryService
            {
                ServiceCode = b.ServiceName,
                ServiceExeFilePath = b.MemoryMappedAppServiceConfig.Run,
                ServiceBootArguments = replaceServicePort(platId, b.ServiceName, b.MemoryMappedAppServiceConfig.Param)
            });
        }

        /// <summary>
        /// 获取注册服务信息
        /// </summary>
        /// <param name="serviceCode">注册服务代码</param>
        /// <returns></returns>
        public RegistryService GetRegistryService(int platId, string serviceCode)
        {
            //查询注册服务所在注册表
            var register = new Register(Utility.GetRegistrySubKeyName(platId), RegDomain.LocalMachine);
            // GetSubKeyNames can return null when the Services key is missing; in that case the
            // method falls through to return null.
            var subKeyNames = register.GetSubKeyNames("Services");
            if (subKeyNames != null)
            {
                //判断当前注册服务是否存在,通过服务代码
                var fileName = Array.Find(subKeyNames, a => a.ToLower() == serviceCode.ToLower());
                // The subkey is matched ignoring case, and the name as stored is then used to
                // build the "Services\<name>" path for reading the Run and Param values. The
                // returned object sets only the path and arguments, not ServiceCode.
                if (fileName != null)
                {
                    RegistryService service = new RegistryService
                    {
                        ServiceExeFilePath = register.ReadRegeditKey("Run", string.Format("Services\\{0}", fileName)).ToString(),
                        ServiceBootArguments = register.ReadRegeditKey("Param", string.Format("Services\\{0}", fileName)).ToString()
                    };
                    return service;
                }
            }
            return null;
        }

        #endregion

        #region 密码锁与监控服务权限


        /// <summary>
        /// 读取锁信息
        /// </summary>
        /// <returns></returns>
        public LockToken GetLockTokenInfo(string ip)
        {
            return LockTokenService.GetLockTokenInfo(ip);
        }

        /// <summary>
        /// 连接到密码锁
        /// </summary>
        /// <returns></returns>
        public LockToken GetCurrentLockToken()
        {
            // The checks run in order. A SaaS system is refused first. A missing configured lock
            // IP comes next. Only then is a connection tried.
            if (ConfigConstString.IsSaasSys)
                throw new PlatSaasException();
            string ip = ConfigConstString.LockServerIp;
            if (string.IsNullOrEmpty(ip))
                throw new LockNotSetTokenException();
            try
            {                
                LockTokenService.ConnectToLockTokenServer(ip);
            }
            catch (Exception ex)
            {
                // Any connection error is wrapped so callers can catch one exception type. The
                // original error is kept as the inner exception.
                throw new LockTokenConnectException(ex.Message, ex);
            }
            // The token is read for the platform id in the configuration, not for a
            // caller-supplied one.
            return GetLockToken(ConfigConstString.PlatId);
        }

        /// <summary>
        /// 检测配置完整性
        /// </summary>
        public SysConfigManager CheckConfig()
        {
            SysConfigManager sysConfigManager = SysConfigManager.Instance;
            var defaultDBS = sysConfigManager.IsInstalledDefaultDataService;
            // Key false means the default data service is not installed, and Value carries the
            // reason. The connection is only tested once this passes.
            if (!defaultDBS.Key)
            {
                throw new DataBaseNotConfigException(defaultDBS.Value);
            }
            // GetStatus on the default data source acts as the connectivity check. A Key of false
            // becomes a DataBaseConnectException carrying its message. On success the manager
            // itself is returned.
            var result = new DatabaseConfig(sysConfigManager.DataService.Default).GetStatus();
            if (!result.Key)
                throw new DataBaseConnectException(result.Value);
            return sysConfigManager;
        }

        /// <summary>
        /// 检测主服务器是否设置,并向数据库服务器转储主服务器地址
        /// </summary>
        public void CheckMasterServer()
        {
            ArgumentHelper.AssertNotEmpty(ConfigConstString.MasterServerLanIp, "MasterServerLanIp");
            ArgumentHelper.AssertNotEmpty(ConfigConstString.MasterServerWanIp, "MasterServerWanIp");
            int platId = ConfigConstString.PlatId;
            //转储服务地址
            string masterServerLanIp = ConfigConstString.MasterServerLanIp;
            string masterServerWanIp = ConfigConstString.MasterServerWanIp;
            string masterServerWebPort = ConfigConstString.MasterServerWebPort;

            lock (_lock)
            {
                List<NetType> netTypeList = NetTypeDao.GetNetTypeList(platId);
                if (netTypeList != null && netTypeList.Count > 0)
                {
                    // A '$' in any stored AccessGateHost marks it as an unfilled placeholder, and
                    // in that case all gate hosts are rewritten from the configured master
                    // addresses.
                    if (netTypeList.Any(x => x.AccessGateHost.IndexOf('$') > -1))
                    {
                        //修正主服务器地址
                        NetTypeDao.InstallNetTypeGateHost(platId, masterServerLanIp, masterServerWanIp, masterServerWebPort);

                    }
                }
                
                // The lookups below use the list read before InstallNetTypeGateHost ran. A type
                // that already exists is left alone here; only missing types 0 (LAN) and 1 (WAN)
                // are added.
                var netType = netTypeList.FirstOrDefault(a => a.NetTypeId == 0);
                if (netType == null)
                {
                    NetTypeDao.AddNetType(platId, new NetType()
                     {
                         NetTypeId = 0,
                         NetTypeName = "局域网",
                         AccessGateHost = string.Format("http://{0}:{1}", masterServerLanIp, masterServerWebPort)
                     });
                }

                netType = netTypeList.FirstOrDefault(a => a.NetTypeId == 1);
                if (netType == null)
                {
                    NetTypeDao.AddNetType(platId, new NetType()
                      {
                          NetTypeId = 1,
                          NetTypeName = "互联网",
                          AccessGateHost = string.Format("http://{0}:{1}", masterServerWanIp, masterServerWebPort)
                      });
                }

                // After the net types are ensured, the service-store addresses and this machine's
                // console port are written. All of this happens inside the lock.
                ServiceStoreDao.ModifyNetType(platId, masterServerLanIp, masterServerWanIp, masterServerWebPort);

                ServiceComputerDao.ModifyServiceComputerConsolPort(platId,
                    ConfigConstString.LocalMachineId, ConfigConstString.LocalConsolPort);
            }
        }

        /// <summary>
        /// 获取加密锁IP地址
        /// </summary>
        /// <returns></returns>
        public string GetLockServerIP(int platId)
        {
            string ip = LockTokenService.GetLockServerIp(platId);
            string curIp = ConfigConstString.LockServerIp;
            // Both empty means no lock server is configured, so null is returned and nothing is
            // thrown.
            if (string.IsNullOrEmpty(ip) && string.IsNullOrEmpty(curIp))
                return null;
            // The IPs are compared ignoring case, but only when the lock reports one. If the lock
            // reports nothing and the configuration has an IP, the lock's empty or null value is
            // returned.
            if (!string.IsNullOrEmpty(ip) && !ip.Equals(curIp, StringComparison.CurrentCultureIgnoreCase))
                throw new Exception("加密锁ip地址无效,本系统配置中记录的Ip与加密锁提供的信息不匹配。");
            return ip;
        }

        /// <summary>
        /// 设置加密锁IP地址
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="lockServerIp"></param>
        /// <returns></returns>
        public bool SetUpLockServer(int platId, string lockServerIp)
        {
            ////修改配置文件的值
            var configManager = SysConfigManager.Instance;

            // The new address is written to the configuration before the token is refreshed, so
            // the refresh and any later read use the same IP.
            configManager.LockServerAddress = lockServerIp;

            LockTokenService.ReFreshCurrentLockToken(platId, lockServerIp);
            try
            {
                // Starting the console service is best effort, and any failure is ignored. The
                // method returns true whenever the configuration write and token refresh do not
                // throw.
                ConsoleServiceProvider.Instance.TryConsoleServiceStart();
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="oldpassword"></param>
        /// <param name="newPassword"></param>
        /// <returns></returns>
        public bool ModifyPassWord(int platId, string oldpassword, string newPassword)
        {
            return LockTokenService.ModifyPassWord(platId, oldpassword, newPassword);
        }

        /// <summary>
        /// 帐套验证
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="ip"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool ValidateAccount(int platId,string ip, string password)
        {
            return LockTokenService.ValidateAccount(platId,ip, password);
        }

        /// <summary>
        /// 修改是否是SaaS系统
        /// </summary>
        /// <param name="isSaas"></param>
        /// <returns></returns>
        public bool ModifyIsSaaS(int platId, bool isSaas)
        {
            // The setting is stored as bool.ToString(), so "True" or "False".
            SysConfigManager.Instance.AppSetting("IsSaasSys", isSaas.ToString());
            return true;
        }

        /// <summary>
        /// 连接到密码锁
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public LockToken GetLockToken(int platId)
        {
            return LockTokenService.GetLockToken(platId);
        }

        /// <summary>
        /// 连接到密码锁服务器
        /// </summary>
        public bool ConnectToLockTokenServer(int platId, string ip)
        {
            // An empty ip is rejected here before any connection is attempted.
            ArgumentHelper.AssertNotEmpty(ip, "ip");
            return LockTokenService.ConnectToLockTokenServer(ip);
        }


        #endregion

        #region 产品及模块数据源

        public List<ValrelioApp> GetLocalValrelioApp(int platId)
        {
            // Returns the app list held by SysConfigManager, not a copy made here.
            return SysConfigManager.Instance.Apps;
        }

        private ValrelioAppDataSource GetValrelioAppDataSource(int platId, string appName)
        {
            ArgumentHelper.AssertNotEmpty(appName, "appId");
            //获取产品执行路径
            var valrelioAppList = GetLocalValrelioApp(platId);
            // App names are matched ignoring case. When none matches, the assertion below fails
            // with the requested name in its message.
            var valrelioApp = valrelioAppList.FirstOrDefault(a => a.Name.Equals(appName, StringComparison.CurrentCultureIgnoreCase));
            ArgumentHelper.AssertIsTrue(valrelioApp != null, "未找到本地产品:" + appName);
            string filePath = valrelioApp.InstallPath.TrimEnd('\\');
            // Trailing backslashes are trimmed from InstallPath and leading ones from BizPath,
            // because Path.Combine drops earlier parts when a later part is rooted. For example,
            // "C:\App\" plus "\Biz" plus "biz.config" gives "C:\App\Biz\biz.config".
            return new ValrelioAppDataSource(Path.Combine(filePath, valrelioApp.BizPath.TrimStart('\\'), valrelioApp.BizConfigPath));
        }

        public List<DatabaseConfig> GetLocalAppDataSource(int platId, string appName)
        {
            var data = GetValrelioAppDataSource(platId, appName).DataSourceList;

            return data.Select(a => new DatabaseConfig(a)).ToList();
        }

        /// <summary>
        /// 获取数据库配置信息列表,不传则当前
        /// </summary>
        /// <returns></returns>
        public List<DatabaseConfig> GetDatabaseConfigList(int platId, string appId)
        {
            // platId must be 1 or more. A non-empty appId selects that app's own data-source file;
            // otherwise the platform's DataService sources are listed.
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            if (!string.IsNullOrEmpty(appId))
            {
                return GetLocalAppDataSource(platId, appId);
            }
            var data = SysConfigManager.Instance.DataService.DataSources;

            return data.Select(a => new DatabaseConfig(a)).ToList();
        }

        /// <summary>
        /// 获取数据库配置信息
        /// </summary>
        /// <param name="dataBaseName">配置库名称</param>
        /// <returns></returns>
        public DatabaseConfig GetDatabaseConfig(int platId, string dataBaseName, string appId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            var configList = GetDatabaseConfigList(platId, appId);
            // ConfigName is compared with exact, case-sensitive equality. Null is returned when no
            // entry matches.
            var config = configList.FirstOrDefault(a => a.ConfigName == dataBaseName);
            return config;
        }

        public KeyValuePair<bool, string> GetDatabaseConnectStatus(DatabaseConfig databaseConfig)
        {
            try
            {
                // A missing provider name is filled from the database type on the caller's object
                // itself, so the change is visible after the call.
                if (string.IsNullOrEmpty(databaseConfig.ProviderName))
                {
                    databaseConfig.ProviderName = SysConfigManager.GetSqlProvider(databaseConfig.DatabaseType);
                }
                LiteDB.TestConnect(databaseConfig.ProviderName,
                    databaseConfig.DatabaseType, databaseConfig.DataSource, databaseConfig.InitialCatalog,
                    databaseConfig.UserID, databaseConfig.Password);
            }
            catch (Exception ex)
            {
                // Failures are reported as a false pair carrying the exception message rather than
                // thrown. Success returns true.
                return new KeyValuePair<bool, string>(false,"失败原因:" + ex.Message);
            }
            return new KeyValuePair<bool, string>(true,"成功");
        }

        /// <summary>
        /// 修改数据库配置
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="databaseConfig"></param>
        /// <param name="appId">应用时必填</param>
        /// <returns></returns>
        public bool ModifyDatabaseConfig(int platId, DatabaseConfig databaseConfig, string appId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // The configuration is saved only when GetStatus reports Key true. Otherwise its
            // message is thrown as a plain Exception.
            var keyBoolValue = databaseConfig.GetStatus();
            if (!keyBoolValue.Key)
                throw new Exception(keyBoolValue.Value);
            var dataSource = new DataSource { Name = databaseConfig.ConfigName, Description = databaseConfig.Description };
            //处理数据库提供者
            dataSource.ProviderName = SysConfigManager.GetSqlProvider(databaseConfig.DatabaseType);
            dataSource.DatabaseType = databaseConfig.DatabaseType;
            var properties = new List<Property>(4);
            properties.Add(new Property { Name = DataBaseConstStr.DATASOURCE, Value = databaseConfig.DataSource });
            properties.Add(new Property { Name = DataBaseConstStr.INITIALCATALOG, Value = databaseConfig.InitialCatalog });
            properties.Add(new Property { Name = DataBaseConstStr.USERID, Value = databaseConfig.UserID });
            properties.Add(new Property { Name = DataBaseConstStr.PASSWORD, Value = databaseConfig.Password });

            dataSource.Properties = properties;
            // The scope mirrors GetDatabaseConfigList. An empty appId updates the platform
            // configuration, and otherwise the entry with the same name in the app's data-source
            // file is added or updated.
            if (string.IsNullOrEmpty(appId))
            {
                SysConfigManager.Instance.ModifyDataBase(dataSource);
            }
            else
            {
                var valrelioAppDataSource = GetValrelioAppDataSource(platId, appId);
                valrelioAppDataSource.AddOrUpdateByName(dataSource);
            }

            return true;
        }

        /// <summary>
        /// 处理新的数据源.如果密码为空,则使用同名密码
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="databaseConfig"></param>
        /// <param name="appId"></param>
        /// <returns></returns>
        public DatabaseConfig ProcessNewDataBase(int platId, DatabaseConfig databaseConfig, string appId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);
            // An empty password means "keep the current one". It is copied from the existing
            // config with the same name in the same scope, platform or app. If there is no such
            // config the password stays empty.
            if (string.IsNullOrEmpty(databaseConfig.Password))
            {
                DatabaseConfig oldConfig = GetDatabaseConfig(platId, databaseConfig.ConfigName, appId);
                if (oldConfig!=null)
                {
                    databaseConfig.Password = oldConfig.Password;
                }
            }
            if (string.IsNullOrEmpty(databaseConfig.ProviderName))
            {
                databaseConfig.ProviderName = SysConfigManager.GetSqlProvider(databaseConfig.DatabaseType);
            }
            // The same instance passed in is returned, with any changes applied to it.
            return databaseConfig;
        }
    
        #endregion
        #region 主服务器

        /// <summary>
        /// 主服务器Valrelio.config内容
        /// </summary>
        /// <returns></returns>
        public Common.SysConfig.SysConfig GetMasterServerValrelioConfig(int platId, string masterServerLanIp, int webConsolPort)
        {
            //判断端是否是主服务器
            if (!string.IsNullOrEmpty(ConfigConstString.LocalMachineId))
            {
                // The local machine id selects this computer's record, and its ServerType decides
                // where the XML comes from. Null is returned when no local machine id is
                // configured.
                var serviceComputer = ServiceComputerDao.GetServiceComputer(platId, ConfigConstString.LocalMachineId);
                string xml = "";
                //判断是否主服务器
                if (serviceComputer.ServerType == ServerType.Master)
                {
                    // For a Master server the XML is requested over HTTP from the given LAN IP and
                    // console port, with the query OperaterType=GetValrelioConfig and the platform
                    // id.
                    xml = HttpData.GetConsoleHandlerHtml(masterServerLanIp, webConsolPort,
                                                                      string.Format("OperaterType=GetValrelioConfig&platId={0}", platId));
                }
                else
                {
                    // Any other server type reads the configuration file under the local install
                    // path instead.
                    xml = Xml.ShareReadFileXml(Path.Combine(ConfigConstString.ValrelioInstallPath, ConfigConstString.ValrelioConfigFileName), null).OuterXml;
                }
                return Xml.XmlDeserialize<Common.SysConfig.SysConfig>(xml);
            }
            return null;
        }

        /// <summary>
        /// 修改主服务器IP
        /// </summary>
        /// <param name="platId">平台Id</param>
        /// <param name="masterServerLanIp">主服务器局域网IP</param>
        /// <param name="masterServerWanIp">主服务器互联网IP</param>
        /// <param name="webPort"></param>
        /// <param name="platWebsiteName"></param>
        /// <returns></returns>
        public bool MasterServerIpSetting(int platId, string masterServerLanIp, string masterServerWanIp, string webPort, string platWebsiteName)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, int.MaxValue);

            // The net-type list is read before the static configuration values are changed. The
            // rows below are updated from the parameters, not from ConfigConstString.
            var netTypeList = NetTypeDao.GetNetTypeList(platId);

            ConfigConstString.MasterServerLanIp = masterServerLanIp;
            ConfigConstString.MasterServerWanIp = masterServerWanIp;
            ConfigConstString.PlatWebsiteName = platWebsiteName;
            ConfigConstString.MasterServerWebPort = webPort;


            var netType = netTypeList.FirstOrDefault(a => a.NetTypeId == 0);
            if (netType != null)
            {
                netType.AccessGateHost = string.Format("http://{0}:{1}", masterServerLanIp, webPort);
                NetTypeDao.ModifyNetType(platId, netType);
            }
            else
            {
                NetTypeDao.AddNetType(platId, new NetType()
                {
                    NetTypeId = 0,
                    NetTypeName = "局域网",
                    AccessGateHost = string.Format("http://{0}:{1}", masterServerLanIp, webPort)
                });
            }

            // Type 1 (WAN) is touched only when a WAN IP is given. An empty WAN IP leaves any
            // existing type 1 row as it is, but the empty value is still passed to ServiceStoreDao
            // below.
            if (!string.IsNullOrEmpty(masterServerWanIp))
            {
                netType = netTypeList.FirstOrDefault(a => a.NetTypeId == 1);
                if (netType != null)
                {
                    netType.AccessGateHost = string.Format("http://{0}:{1}", masterServerWanIp, webPort);
                    NetTypeDao.ModifyNetType(platId, netType);
                }
                else
                {
                    NetTypeDao.AddNetType(platId, new NetType()
                    {
                        NetTypeId = 1,
                        NetTypeName = "互联网",
                        AccessGateHost = string.Format("http://{0}:{1}", masterServerWanIp, webPort)
                    });
                }
            }

            ServiceStoreDao.ModifyNetType(platId, masterServerLanIp, masterServerWanIp, webPort);

            return true;
        }

        #endregion
        /// <summary>
        /// 检测加密锁并发总数与注册机器数的关系
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public bool CheckLockTokenSupportServerCount(int platId)
        {
            var supportServerCount = LockTokenService.GetLockToken(platId).SupportServerCount;
            // A SupportServerCount of 0 always passes. Otherwise it must be strictly greater than
            // the current computer count: 5 against 4 computers gives true, and 5 against 5 gives
            // false.
            return supportServerCount == 0 || supportServerCount > PlatSettingProvider.Instance.GetCurrentComputerCount(platId);
        }
    } 

}
