/*
 * Exposes configuration values as static properties. The install directory and config file name
 * come from the application's own config file. All other values come from the product config's app
 * settings through SysConfigManager and are read fresh on each access; their setters save the
 * whole product config at once. AppSettingConfig can also change a setting in memory only.
 */
using System;
using System.Configuration;
using System.IO;
using VALRELIO.Services.AccessGate.Common.SysConfig;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// 配置常量：读产品配置文件的 AppSettings（安装目录与配置文件名读应用程序配置的 appSettings）
    /// </summary>
    public static class ConfigConstString
    {
        private static string Get(string key)
        {
            return SysConfigManager.Instance.AppSetting(key);
        }

        private static int GetInt(string key)
        {
            int value;
            // A missing or non-numeric value, such as "abc", gives 0, so PlatId and
            // LocalConsolPort read as 0 when unset.
            return int.TryParse(Get(key), out value) ? value : 0;
        }

        /// <summary>
        /// 产品安装目录（相对路径相对于应用程序目录）
        /// </summary>
        public static string ValrelioInstallPath
        {
            // Path.Combine keeps an absolute setting as it is and places a relative one under the
            // application directory; GetFullPath then resolves parts such as "..". With no
            // setting, the result is the application directory itself.
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ValrelioInstallPath"] ?? "")); }
        }

        /// <summary>
        /// 产品配置文件名
        /// </summary>
        public static string ValrelioConfigFileName
        {
            get { return ConfigurationManager.AppSettings["ValrelioConfigFileName"] ?? "Valrelio.config"; }
        }

        public static string ValrelioConsoleInstallPath
        {
            get { return Get("ValrelioConsoleInstallPath"); }
        }

        /// <summary>
        /// 日志根目录
        /// </summary>
        public static string LogRoot
        {
            // When LogRoot is not set, logs go to a Log folder under the install directory.
            get { return Get("LogRoot") ?? Path.Combine(ValrelioInstallPath, "Log"); }
        }

        public static int PlatId
        {
            get { return GetInt("PlatId"); }
        }

        public static string PlatCode
        {
            get { return Get("PlatCode"); }
        }

        public static bool IsSaasSys
        {
            get
            {
                bool value;
                // True only when the setting parses as boolean true, such as "true" or "True"; a
                // missing value or other text gives false.
                return bool.TryParse(Get("IsSaasSys"), out value) && value;
            }
        }

        /// <summary>
        /// 加密锁服务地址
        /// </summary>
        public static string LockServerIp
        {
            get { return SysConfigManager.Instance.LockServerAddress; }
        }

        public static string LocalMachineId
        {
            get { return Get("LocalMachineId"); }
            // Setting the value saves the whole product config file immediately.
            set { SysConfigManager.Instance.AppSetting("LocalMachineId", value); }
        }

        /// <summary>
        /// 本机名称
        /// </summary>
        public static string LocalName
        {
            get { return Environment.MachineName; }
        }

        public static int LocalConsolPort
        {
            get { return GetInt("LocalConsolPort"); }
        }

        /// <summary>
        /// 注册表中当前版本的路径
        /// </summary>
        public static string CurrentVersionRegistryPath
        {
            get { return Get("CurrentVersionRegistryPath"); }
        }

        public static string MasterServerLanIp
        {
            get { return Get("MasterServerLanIp"); }
            set { SysConfigManager.Instance.AppSetting("MasterServerLanIp", value); }
        }

        public static string MasterServerWanIp
        {
            get { return Get("MasterServerWanIp"); }
            set { SysConfigManager.Instance.AppSetting("MasterServerWanIp", value); }
        }

        public static string MasterServerWebPort
        {
            get { return Get("MasterServerWebPort"); }
            set { SysConfigManager.Instance.AppSetting("MasterServerWebPort", value); }
        }

        public static string PlatWebsiteName
        {
            get { return Get("PlatWebsiteName"); }
            set { SysConfigManager.Instance.AppSetting("PlatWebsiteName", value); }
        }

        /// <summary>
        /// 平台网站可用性测试页
        /// </summary>
        public static string PlatWebsiteUsableTestPage
        {
            // Returns an empty string, not null, when unset.
            get { return Get("PlatWebsiteUsableTestPage") ?? ""; }
        }

        /// <summary>
        /// 系统服务代码
        /// </summary>
        public static class ServiceName
        {
            public const string ClientUpdate = "ClientUpdate";

            public const string WebServer = "WebServer";

            /// <summary>
            /// IIS 网站型服务的网站名：平台网站服务为配置的网站名，其他为服务代码
            /// </summary>
            public static string GetWebsiteNameByServiceName(string serviceCode)
            {
                // Only the WebServer code maps to the configured site name, which is null if
                // PlatWebsiteName is unset; any other code is returned unchanged.
                return serviceCode == WebServer ? PlatWebsiteName : serviceCode;
            }
        }
    }

    /// <summary>
    /// 应用配置项写入
    /// </summary>
    public class AppSettingConfig
    {
        private static readonly AppSettingConfig instance = new AppSettingConfig();

        private AppSettingConfig()
        {
        }

        public static AppSettingConfig Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// 写入配置项，save 为 false 时只在本进程内生效
        /// </summary>
        public void SetAppSettingKey(string key, string value, bool save)
        {
            // With save false, the value lives only in this process's copy. However, any later
            // save, from any setter, writes it to the file along with the rest.
            SysConfigManager.Instance.SetAppSetting(key, value, save);
        }
    }
}
