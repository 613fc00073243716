/*
 * Builds, once per process, the list of shared-memory service objects for the configured platform
 * from the registry. Each subkey under Services becomes one service whose Run and Param values
 * come from that subkey. The subkey named IMSERVER_STATE, in any letter case, becomes an
 * ImServerState, and every other subkey becomes an ImServerMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceImp.ValrelioService;

namespace VALRELIO.Services.AccessGate.Common.MemoryMappedFileService
{
    /// <summary>
    /// 由注册表 Services 项建立本平台的应用服务
    /// </summary>
    public sealed class ServiceEngineManager
    {
        private static readonly ServiceEngineManager instance = new ServiceEngineManager();

        private ServiceEngineManager()
        {
            int platId = ConfigConstString.PlatId;
            var register = new Register(Utility.GetRegistrySubKeyName(platId), RegDomain.LocalMachine);
            // A missing Services key gives null, which is replaced by an empty array, so the list
            // ends up empty instead of failing.
            MemoryMappedAppServices = (register.GetSubKeyNames("Services") ?? new string[0]).Select(name =>
            {
                // Convert.ToString turns an absent registry value (null) into an empty string.
                // Constructing each service creates or opens its memory map.
                var config = new MemoryMappedAppService
                {
                    Name = name,
                    Run = Convert.ToString(register.ReadRegeditKey("Run", "Services\\" + name)),
                    Param = Convert.ToString(register.ReadRegeditKey("Param", "Services\\" + name))
                };
                return name.Equals("IMSERVER_STATE", StringComparison.OrdinalIgnoreCase)
                    ? (MemoryMappedService)new ImServerState(config, platId, ConfigConstString.PlatCode)
                    : new ImServerMessage(config, platId, ConfigConstString.PlatCode);
            }).ToList();
        }

        public static ServiceEngineManager Instance
        {
            get { return instance; }
        }

        public List<MemoryMappedService> MemoryMappedAppServices { get; private set; }
    }
}
