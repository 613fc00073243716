/*
 * Static helpers that use local configuration and plat settings to answer host questions: whether
 * the code runs inside an ASP.NET application, this machine's id, the data source key and registry
 * subkey for a plat, and a single ICMP ping.
 */
using System;
using System.Net.NetworkInformation;
using System.Web;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    public class Utility
    {
        public static bool IsWebApplication
        {
            get
            {
                // AppDomainAppVirtualPath is null outside an ASP.NET-hosted app domain.
                return !string.IsNullOrEmpty(HttpRuntime.AppDomainAppVirtualPath);
            }
        }

        public static string GetLocalMachineId(int platId)
        {
            string machineId = ConfigConstString.LocalMachineId;

            // A configured id is used as is; otherwise the service computer registered under the
            // local name supplies it, and it is stored through SetAppSettingKey. If none is found,
            // the empty or null value is returned.
            if (string.IsNullOrEmpty(machineId))
            {
                var thisMachine = PlatSettingProvider.Instance.GetServiceComputerByName(platId, ConfigConstString.LocalName);
                if (thisMachine != null)
                {
                    machineId = thisMachine.ComputerId;
                    AppSettingConfig.Instance.SetAppSettingKey("LocalMachineId", machineId, false);
                }
            }
            return machineId;
        }

        public static string GetDataSourceKey(int? platId)
        {
            // Null or zero plat ids, missing settings and non-Saas plats all map to "default".
            if (platId == null || platId == 0)
            {
                return "default";
            }
            var setting = SaasPlatSettingProvider.Instance.GetPlatSetting(platId.Value);
            if(setting != null && setting.IsSaasPlat)
                return setting.DataSourceKey;
            return "default";
        }

        public static string GetRegistrySubKeyName(int? platId)
        {
            var rootPath = ConfigConstString.CurrentVersionRegistryPath;
            // Outside a Saas system every plat shares the default subkey; otherwise the subkey is
            // the plat's PlatCode, and any lookup failure becomes a PlatNotFoundException carrying
            // the original message.
            if (platId == null || platId == 0 || !ConfigConstString.IsSaasSys)
            {
                return rootPath + @"\default";
            }

            try
            {
                var obj = SaasPlatSettingProvider.Instance.GetPlatSetting(platId.Value);
                return rootPath + @"\" + obj.PlatCode;
            }
            catch (Exception ex)
            {
                throw new PlatNotFoundException(ex.Message);
            }
        }

        public static IPStatus Ping(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                throw new Exception("Ping Ip地址不能为空");
            }
            using (var ping = new Ping())
            {
                // Sends one synchronous echo with the default timeout and returns only its status.
                var reply = ping.Send(ipAddress);
                return reply.Status;
            }
        }
    }
}
