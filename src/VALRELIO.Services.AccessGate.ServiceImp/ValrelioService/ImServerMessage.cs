/*
 * Manages an external process as a MemoryMappedService. Start does nothing while a process with
 * the stored ProcessId exists. Otherwise it launches the configured program, replacing the
 * $SERVICEPORT$ placeholder in its arguments with the port of the first address registered under
 * this service's name, and logs the result. Stop does not end the process; it only sets Operation
 * to NetRestart.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.MemoryMappedFileService;
using VALRELIO.Services.AccessGate.Common.Queueger;

namespace VALRELIO.Services.AccessGate.ServiceImp.ValrelioService
{
    public  class ImServerMessage : MemoryMappedService
    {
        public ImServerMessage(MemoryMappedAppService memoryMappedAppService, int platId, string platCode)
            : base(memoryMappedAppService, platId, platCode)
        {
        }

        protected override void Start()
        {
            // GetProcessById throws when no process has that id, so the empty catch turns "not
            // found" into running = false, and the code goes on to launch.
            if (ProcessId != null && ProcessId.Value != 0)
            {
                bool running = false;
                try
                {
                    Process.GetProcessById(ProcessId.Value);
                    running = true;
                }
                catch
                {
                }
                if (running)
                {
                    return;
                }
            }

            string param = MemoryMappedAppServiceConfig.Param;
            // The placeholder is matched ignoring case. Regex.Escape is needed because '$' is
            // special in patterns. For example, with port 8080, "-p $serviceport$" becomes "-p
            // 8080", and every occurrence is replaced.
            if (param.IndexOf("$SERVICEPORT$", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                param = Regex.Replace(param, Regex.Escape("$SERVICEPORT$"),
                    PlatSettingProvider.Instance.GetServiceAddrByServiceCode(PlatId, MemoryMappedAppServiceConfig.Name, 0)[0].Port.ToString(), RegexOptions.IgnoreCase);
            }
            var process = new Process
                              {
                                  StartInfo =
                                      {
                                          FileName = MemoryMappedAppServiceConfig.Run,
                                          Arguments = param
                                      }
                              };

            // Both success and failure are written as file log entries under
            // ConfigConstString.LogRoot.
            var logQueueger = new Queueger(ConfigConstString.LogRoot,LogType.FileLog);
            if (process.Start())
            {
                logQueueger.Write("已启动服务进程（" + ServiceName + "）:" + process.StartInfo.FileName +
                                                  " " + process.StartInfo.Arguments,
                                                  MsgType.Information);
                // The new process id is only printed to the console. This method does not assign
                // it to ProcessId.
                Console.Write("启动进程Id:" + process.Id);
            }
            else
            {
                logQueueger.Write("启动服务进程失败（" + ServiceName + "）:" + process.StartInfo.FileName +
                                  " " + process.StartInfo.Arguments, MsgType.Error);
            }
        }

        protected override void Stop()
        {
            Operation = OperationBehave.NetRestart;
        }
    }
}
