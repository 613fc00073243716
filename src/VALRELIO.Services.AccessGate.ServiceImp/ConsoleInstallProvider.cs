/*
 * Client-side proxy for the console install service, which it reaches over a WCF named pipe whose
 * path includes the platform id. Get, GetProgress and GetStatus forward to one cached channel.
 * CreateDataBase first starts the install console executable if no process of that name is running
 * and waits for it. It then fills absolute script and config paths into the request and sends it
 * either as a queued job or as an immediate run with XML. The Oracle and SQL Server connection
 * tests, and the machine-id registration, run locally.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using System.ServiceModel;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    public class ConsoleInstallProvider : IConsoleInstallProvider
    {
        /// <summary>
        /// 用于客户端的服务代理
        /// </summary>
        private static IConsoleInstallProvider _service;

        /// <summary>
        /// Reuses the static channel, which every instance shares, while it is neither Faulted nor
        /// Closed. Otherwise it aborts any old channel and builds a new one. The new binding raises
        /// the message size and string quotas to int.MaxValue, so the large install XML sent by Go
        /// is not rejected by the default limits.
        /// </summary>
        private IConsoleInstallProvider getService()
        {
            #region ChannelFactory取得GTP.Gateway.Service.NetNamedPipe服务远程服务接口
            //沿用已打开的通道，出错或已关闭时释放并重建
            var channel = _service as ICommunicationObject;
            if (channel != null && channel.State != CommunicationState.Faulted && channel.State != CommunicationState.Closed)
                return _service;
            if (channel != null) channel.Abort();
            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

            // The endpoint path includes ConfigConstString.PlatId, so each platform id talks to
            // its own pipe.
            return _service = ChannelFactory<IConsoleInstallProvider>.CreateChannel(binding, new EndpointAddress(
                    string.Format("net.pipe://localhost/{0}/IConsoleInstall", ConfigConstString.PlatId)));
            #endregion
        }

        public InstallRunStatus Get()
        {
            return getService().Get();
        }

        public double GetProgress()
        {
            return getService().GetProgress();
        }

        public bool GetStatus()
        {
            return getService().GetStatus();
        }

        public bool CreateDataBase(InstallDataBase db, bool async)
        {
            // The process name is the file name with no directory or extension, because
            // GetProcessesByName expects it in that form. For "\bin\Setup.exe", startIndex is 4
            // and endIndex is 10, so Substring(5, 5) gives "Setup". A path with no '.' makes the
            // length negative, and Substring throws.
            string processName = ConfigConstString.ValrelioConsoleInstallPath;
            int startIndex = processName.LastIndexOf(Path.DirectorySeparatorChar);
            int endIndex = processName.LastIndexOf('.');

            processName = processName.Substring(1 + startIndex, endIndex - startIndex - 1).Trim();

            // The console is launched only when no process with that name exists, so a copy that
            // is already running is reused.
            if (Process.GetProcessesByName(processName).Length < 1)
            {
                // The executable path joins the install root with the console path after trimming
                // backslashes from both ends of the console path, so "\bin\Setup.exe" becomes
                // "<root>\bin\Setup.exe".
                var process = new Process
                                  {
                                      StartInfo =
                                          {
                                              FileName = string.Format("{0}\\{1}", ConfigConstString.ValrelioInstallPath, ConfigConstString.ValrelioConsoleInstallPath.Trim('\\')),
                                              WindowStyle = ProcessWindowStyle.Minimized,
                                              CreateNoWindow = true
                                          }
                                  };

                process.Start();

                // The fixed six-second pause gives the new process time to open its pipe endpoint
                // before getService connects. If it starts more slowly, the following call can
                // fail.
                Thread.Sleep(6000);
            }

            // Paths are made absolute under the install root here, before the request is
            // serialized or queued, so the remote side receives complete paths.
            if (db.InitDemo)
            {
                db.DemoScriptPath = Path.Combine(ConfigConstString.ValrelioInstallPath, @"dbscript\demo");
            }

            if (db.SetValrelioConfigDefault)
            {
                db.ValrelioConfigPath = Path.Combine(ConfigConstString.ValrelioInstallPath, ConfigConstString.ValrelioConfigFileName);
            }
            // The async path sends the request object and script folder as an ExecSqlQueue. The
            // sync path sends the folder plus the request serialized to an XML string.
            if (async)
                getService().GoAsync(new ExecSqlQueue()
                         {
                             InstallDataBase = db,
                             SqlFilePath = Path.Combine(ConfigConstString.ValrelioInstallPath, "dbscript")
                         });
            else
                getService().Go(
                Path.Combine(ConfigConstString.ValrelioInstallPath, "dbscript"), Xml.SerializeToXmlStr<InstallDataBase>(db, true));

            // Returns true whenever no exception was raised. Go and GoAsync return nothing, so any
            // outcome on the remote side is not reflected here.
            return true;
        }

        /// <summary>
        /// Failures surface as exceptions, either from Open or from a missing tablespace, rather
        /// than as false. A null or empty tableSpaceName skips the tablespace check.
        /// </summary>
        public bool TestOracleConnect(string addr, string dataSource, string userId, string password, string tableSpaceName = "system")
        {
            using (var op = new OracleClient(dataSource, userId, password, addr, tableSpaceName))
            {
                op.Open();

                if (!string.IsNullOrEmpty(tableSpaceName) && !op.CheckTableSpace(tableSpaceName))
                {
                    throw new Exception("未找到表空间:" + tableSpaceName);
                }
            }
            return true;
        }

        public bool TestSqlConnect(string dataSource, string userId, string password, string initialCatalog = "master")
        {
            // Null arguments are replaced with empty strings before they reach the builder's
            // properties.
            var builder = new SqlConnectionStringBuilder
                              {
                                  DataSource = dataSource ?? string.Empty,
                                  UserID = userId ?? string.Empty,
                                  Password = password ?? string.Empty,
                                  InitialCatalog = initialCatalog ?? string.Empty
                              };
            var conn = new SqlConnection
                           {
                               ConnectionString = builder.ConnectionString
                           };
            try
            {

                conn.Open();

                // A failed Open throws instead of returning false. The finally block closes and
                // disposes the connection on both paths.
                return conn.State == ConnectionState.Open;
            }
            finally
            {

                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Records the id in ConfigConstString, loads that machine's record for the current
        /// platform, marks its configuration status Success and saves it back.
        /// </summary>
        public bool InstallLocalMachineId(string localMachineId)
        {
            ConfigConstString.LocalMachineId = localMachineId;

            ServiceComputer serviceComputer =
                PlatSettingProvider.Instance.GetServiceComputer(ConfigConstString.PlatId, localMachineId);

            serviceComputer.ComputerConfigStatus = ComputerConfigStatus.Success;
            PlatSettingProvider.Instance.ModifyServiceComputer(ConfigConstString.PlatId, serviceComputer);
            ConfigConstString.LocalMachineId = localMachineId;
            return true;
        }

        /// <summary>
        /// CreateDataBase calls Go only on the pipe channel from getService, never on this object,
        /// where it throws NotSupportedException.
        /// </summary>
        [Obsolete("这个方法不能使用，因为已经在GTP.Console.Install中实现过了")]
        public void Go(string dbScriptPath, string dbSetpuXml)
        {
            throw new NotSupportedException();

        }
        /// <summary>
        /// Like Go, this is reached only through the remote channel. Locally it throws
        /// NotSupportedException.
        /// </summary>
        [Obsolete("这个方法不能使用，因为已经在GTP.Console.Install中实现过了")]
        public void GoAsync(ExecSqlQueue execSqlQueue)
        {
            throw new NotSupportedException();
        }
    }
}
