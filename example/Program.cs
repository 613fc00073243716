/*
 * Prints each network type of the current platform as tab-separated id, name and access-gate host,
 * one line per type. The platform id comes from the PlatId product setting.
 */
using System;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceImp;

namespace Example
{
    /// <summary>
    /// 列出本平台的网络环境类型（读取配置的数据库）
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            foreach (var netType in PlatSettingProvider.Instance.ListNetType(ConfigConstString.PlatId))
            {
                Console.WriteLine("{0}\t{1}\t{2}", netType.NetTypeId, netType.NetTypeName, netType.AccessGateHost);
            }
        }
    }
}
