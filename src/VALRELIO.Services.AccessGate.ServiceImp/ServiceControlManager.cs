/*
 * Starts, stops and checks the services of a platform that run on one or more computers, each
 * service-to-computer link being a relation id. Public requests record the wanted change as a
 * Preprocessing pool entry (open or stop) and then run the local pool pass. That pass handles
 * entries whose relation sits on this machine by the service's RelyType and writes the result back
 * onto the entry. For entries on other machines it sends each remote console one HTTP request so
 * that console runs the same pass over its own pool. Status refresh reads the real state locally,
 * or forwards the request to the owning computer, and stores the derived run status on the
 * relation. The static map of memory-mapped services is built once, for the configured platform id
 * only, and is read by the Win32Service branches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using VALRELIO.Services.AccessGate.Api;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.MemoryMappedFileService;
using VALRELIO.Services.AccessGate.ServiceImp.Persistence;
using VALRELIO.Services.AccessGate.LogTracker;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    /// <summary>
    /// Singleton: the constructor is private, and the one instance is created in the static
    /// constructor and exposed through Instance.
    /// </summary>
    public sealed class ServiceControlManager
    {
        /// <summary>
        /// Outer key is the platform id, inner key is the memory-mapped service's ServiceName. Only
        /// ConfigConstString.PlatId is ever added, so indexing with any other platId throws
        /// KeyNotFoundException. In the pool pass that exception is caught and the entry is marked
        /// Fail; in status refresh it reaches the caller.
        /// </summary>
        private static Dictionary<Int32, Dictionary<String, MemoryMappedService>> _memoryMappedServiceList;

        /// <summary>
        /// In the shown code this lock is taken only inside the static constructor, around filling
        /// the map.
        /// </summary>
        private static Object thisLock = new Object();

        private static readonly ServiceControlManager instance;

        /// <summary>
        /// Private, so the type cannot be created outside itself; callers go through Instance.
        /// </summary>
        private ServiceControlManager()
        {
        }


        /// <summary>
        /// The runtime runs this once, before the first use of the type. If it throws (for example
        /// ToDictionary meeting two services with the same ServiceName), the type becomes unusable
        /// and each access raises TypeInitializationException.
        /// </summary>
        static ServiceControlManager()
        {
            // Initial capacity 10 is only a sizing hint; more platforms could be added without
            // error.
            _memoryMappedServiceList = new Dictionary<int, Dictionary<string, MemoryMappedService>>(10);
            instance = new ServiceControlManager();
            int platId = ConfigConstString.PlatId;

            lock (thisLock)
            {
                // Keys are ServiceName, but later lookups use serviceStore.ServiceCode. A
                // Win32Service's service code must therefore equal its memory-mapped ServiceName,
                // or the lookups report the service as not found.
                _memoryMappedServiceList.Add(platId, ServiceEngineManager.Instance.MemoryMappedAppServices.ToDictionary(a => a.ServiceName, b => b));
            }
        }

        /// <summary>
        /// 获取单一实例反射
        /// </summary>
        public static ServiceControlManager Instance
        {
            get { return instance; }
        }


        /// <summary>
        /// 递归处理池
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="poolList"></param>
        /// <param name="localMachineId"></param>
        private void RecursiveProcessLocalNodoPool(int platId,List<ServiceControlPool> poolList,string localMachineId)
        {
            // A null list does nothing: no entries are updated and no remote console is notified.
            if (poolList != null)
            {
                // Keyed by LocalIP, so a remote computer that hosts several entries is contacted
                // once. Each recursive call has its own dictionary, so the same computer can still
                // be contacted once per nesting level.
                Dictionary<string, int?> giveNotice = new Dictionary<string, int?>(10);
                // Each pool entry is handled here. Because the lambda's return only ends the
                // current item, the return statements inside move on to the next entry; the loop
                // and the remote notices still run.
                poolList.ForEach(a =>
                {
                    // PowerDependService entries are processed, recursively and depth-first,
                    // before the entry that owns them, so dependencies are acted on first.
                    if (a.PowerDependService != null)
                    {
                        RecursiveProcessLocalNodoPool(platId, a.PowerDependService,localMachineId);
                    }

                    var rel = PlatSettingProvider.Instance.GetRelComputerServiceById(platId, a.RelId);
                    // Machine ids are compared case-insensitively with the invariant culture. Only
                    // relations hosted here are executed directly; the rest are passed to their
                    // owning console.
                    if(rel.ComputerId.Equals(localMachineId,StringComparison.InvariantCultureIgnoreCase))
                    {
                        /*本机器，直接处理*/
                        var serviceStore = PlatSettingProvider.Instance.GetServiceStore(platId, rel.ServiceId);

                        // Entries flagged Nothing are closed as Done straight away. The stop and
                        // open checks below test other flag values, so they skip such an entry.
                        if(a.OperateFlag==OperateFlag.Nothing)
                        {
                            a.OperateNote = "没有必要处理";
                            a.Status = ControlPoolStatus.Done;
                            a.DoneTime = DateTime.Now;
                            ServiceControlPoolProvider.Instance.Update(platId, a);
                        }

                        // A stop entry whose service store is not found is left untouched, so it
                        // stays in its current pool status.
                        if (a.OperateFlag==OperateFlag.StopService&&serviceStore!=null)
                        {
                            try
                            {
                                switch (serviceStore.RelyType)
                                {
                                    case RelyType.WindowsService:
                                        // The controller addresses a Windows service on the local
                                        // machine by its service code and is disposed at the end
                                        // of the using block.
                                        using (ServiceController controller = new ServiceController(serviceStore.ServiceCode))
                                        {
                                            // Stop only when the service accepts stop and is not
                                            // already stopped. WaitForStatus blocks until Stopped
                                            // or OperationTimeout. On timeout it throws
                                            // System.ServiceProcess.TimeoutException, which the
                                            // outer catch records as Fail.
                                            if (controller.CanStop && controller.Status != ServiceControllerStatus.Stopped)

                                            {
                                                controller.Stop();
                                                controller.WaitForStatus(ServiceControllerStatus.Stopped, MemoryMappedService.OperationTimeout);
                                                /*
                                                 * 内存映射文件方式
                                                 * 
                                                 * 非服务型应用，将无法使用OnStart、OnStop之类的托管环境服务支持，所以此类应用将放弃对“关闭”命令的处理工作
                                                 * 
                                                 * 通过请求体信息组取得服务信息查找其内存映射文件名，进而打开共享缓存读取进程ID和缓存中的状态
                                                 * 如果打开进程失败的话，控制台将认为应用程序未启动
                                                 * 
                                                 * 如果进程打开成功，控制台将决定给应用程序缓存内写入停止消息(控制消息),应用程序收到后根据配置使用两种方式关闭自身．
                                                 * 　　１．直接调用Application的Shutdown方法让自己关闭(如果指定了Run="")
                                                 * 　　２．首先缓存设置为关闭中状态，进程等待5秒钟（如果指定了Run="***.exe"）控制台将在5秒钟后杀死指定名称的应用程序实例．
                                                 * 
                                                 * 
                                                 * 无论采用哪种方式关闭自身应用程序都要将进程ID置0并将缓存中的状态设置为关闭．
                                                 * 
                                                 * 如果停止应用程序时未能正确的关闭共享内存导致缓存中的状态依然是打开(非常规控制)控制台将检测最后的心跳时间，如果
                                                 * 此时间超过５分钟则认为应用程序并未监控其心跳，如果此时控制台的应用程序依然存活的，就杀死本应用程序的实例．
                                                 * 
                                                 */
                                            }                                       
                                            else if (controller.Status != ServiceControllerStatus.Stopped)
                                            {
                                                // A running service that refuses stop raises this.
                                                // The outer catch turns it into a Fail entry with
                                                // the message. A service that is already stopped
                                                // passes through to Done.
                                                throw new InvalidOperationException("服务不能接受停止命令:" + serviceStore.ServiceCode);
                                            }
                                        }
                                        break;
                                    case RelyType.Win32Service:
                                        // An unknown service code is logged as a warning and
                                        // thrown. The outer catch marks the entry Fail.
                                        if (!_memoryMappedServiceList[platId].ContainsKey(serviceStore.ServiceCode))
                                        {
                                            var notFoundMessage =
                                                String.Format("未找到当前服务标记或者服务代码无效:{0}",
                                                              serviceStore.ServiceCode);
                                            LoggingWrapper.Write(LogLevel.Warn, notFoundMessage);
                                            throw new ServiceNotFoundException(notFoundMessage);
                                        }
                                        var memoryMappedService = _memoryMappedServiceList[platId][serviceStore.ServiceCode];
                              
                                        // Stays null when ProcessId is null or 0, or when no
                                        // process has that id. All three cases skip the shutdown
                                        // request and end as Done below.
                                        Process process = null;

                                        if (memoryMappedService.ProcessId != null)
                                        {
                                            if (memoryMappedService.ProcessId.Value == 0)
                                            {
                                                /*Do Nothing*/
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    // GetProcessById throws ArgumentException when no
                                                    // process with that id is running. That is only
                                                    // logged, so a process that has already gone counts
                                                    // as stopped.
                                                    process = Process.GetProcessById(memoryMappedService.ProcessId.Value);
                                                }
                                                catch (ArgumentException argumentException)
                                                {
                                                    /*进程未找到*/
                                                    var illegalOperationMessage =
                                                        String.Format("停止服务时没有找到服务Win32进程:{0}",
                                                                      memoryMappedService.MemoryMappedAppServiceConfig
                                                                                         .Run);
                                                    LoggingWrapper.Write(LogLevel.Warn, illegalOperationMessage,
                                                                         argumentException);
                                                }
                                            }
                                        }

                                        if (process != null)
                                        {
                                            // Sends the shutdown behaviour to the application
                                            // through the memory-mapped service. The callback
                                            // writes the outcome: status Unknown marks the entry
                                            // Fail, any other status marks it Done.
                                            memoryMappedService.DoOperationBehaveSync(OperationBehave.ShreadDown, null,
                                                         (o, s) =>
                                                         {
                                                             if (s == StatusBehave.Unknown)
                                                             {
                                                                 a.OperateNote = "停止过程中发生异常，可能操作超时或其他原因造成的";
                                                                 a.Status = ControlPoolStatus.Fail;
                                                                 a.DoneTime = DateTime.Now;
                                                                 ServiceControlPoolProvider.Instance.Update(platId, a);
                                                             }
                                                             else
                                                             {
                                                                 a.OperateNote = "停服务";
                                                                 a.Status = ControlPoolStatus.Done;
                                                                 a.DoneTime = DateTime.Now;
                                                                 ServiceControlPoolProvider.Instance.Update(platId, a);
                                                             }
                                                         });
                                            // Leaves this entry so the shared Done update further
                                            // down does not overwrite what the callback recorded.
                                            return;
                                        }
                                     
                                        break;
                                    case RelyType.IISWebsite:
                                        // The IIS site name is derived from the service code, and
                                        // the site on this machine is stopped.
                                        IISManager.Instance.Stop(ConfigConstString.ServiceName.GetWebsiteNameByServiceName(serviceStore.ServiceCode));
                                        break;
                                    // Virtual services have nothing of their own to stop. They
                                    // fall through to the shared Done update.
                                    case RelyType.Virtual:
                                        /*虚拟型服务属于关系型(父子关系)，无需对自身进行停止处理工作*/
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure in the branches above ends here. The message and
                                // stack trace are stored in OperateNote and the entry becomes
                                // Fail; the return skips the Done update.
                                a.OperateNote = ex.Message + ex.StackTrace;
                                a.Status = ControlPoolStatus.Fail;
                                a.DoneTime = DateTime.Now;
                                ServiceControlPoolProvider.Instance.Update(platId, a);
                                return;
                            }
                            // Reached by WindowsService, IIS, Virtual, and Win32Service with no
                            // live process; each is recorded as a successful stop.
                            a.OperateNote = "停服务";
                            a.Status = ControlPoolStatus.Done;
                            a.DoneTime = DateTime.Now;
                            ServiceControlPoolProvider.Instance.Update(platId, a);
                        }

                        if (a.OperateFlag==OperateFlag.OpenService&&serviceStore!=null)
                        {
                            try
                            {
                                switch (serviceStore.RelyType)
                                {
                                    case RelyType.WindowsService:
                                        using (var controller = new ServiceController(serviceStore.ServiceCode))
                                        {
                                            // Start is only requested, and there is no wait for
                                            // Running, so the entry is marked Done once the start
                                            // call returns. A service already Running is left as
                                            // it is and also counts as Done.
                                            if (controller.Status != ServiceControllerStatus.Running)
                                            {
                                                controller.Start();
                                            }
                                        }
                                        break;
                                    case RelyType.Win32Service:

                                        // Same lookup as the stop branch: a missing service code
                                        // is logged and thrown, and the catch marks the entry
                                        // Fail.
                                        if (!_memoryMappedServiceList[platId].ContainsKey(serviceStore.ServiceCode))
                                          {
                                              var notFoundMessage =
                                                  String.Format("未找到当前服务标记或者服务代码无效:{0}",
                                                                serviceStore.ServiceCode);
                                              LoggingWrapper.Write(LogLevel.Warn, notFoundMessage);
                                              throw new ServiceNotFoundException(notFoundMessage);
                                          }
                                          var  memoryMappedService =  _memoryMappedServiceList[platId][serviceStore.ServiceCode];
                                        // Asks the application to start through the memory-mapped
                                        // service, with no process check first. The callback marks
                                        // the entry Fail on Unknown and Done otherwise.
                                        memoryMappedService.DoOperationBehaveSync(OperationBehave.Startup, null,
                                                     (o, s) =>
                                                     {
                                                         if (s == StatusBehave.Unknown)
                                                         {
                                                             a.OperateNote = "启动过程中发生异常，可能操作超时或其他原因造成的";
                                                             a.Status = ControlPoolStatus.Fail;
                                                             a.DoneTime = DateTime.Now;
                                                             ServiceControlPoolProvider.Instance.Update(platId, a);
                                                         }
                                                         else
                                                         {
                                                             a.OperateNote = "启动服务成功";
                                                             a.Status = ControlPoolStatus.Done;
                                                             a.DoneTime = DateTime.Now;
                                                             ServiceControlPoolProvider.Instance.Update(platId, a);
                                                         }
                                                     });
                                        // Skips the shared Done update so only the callback's
                                        // result is stored.
                                        return;
                                    case RelyType.IISWebsite:
                                        // Starts the IIS site whose name is derived from the
                                        // service code.
                                        IISManager.Instance.Start(ConfigConstString.ServiceName.GetWebsiteNameByServiceName(serviceStore.ServiceCode));
                                        break;
                                    case RelyType.Virtual:
                                        /*虚拟型服务属于关系型(父子关系)，无需对自身进行启动处理工作*/
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Same failure handling as for stop: the message and stack trace
                                // are stored, and the entry becomes Fail.
                                a.OperateNote = ex.Message + ex.StackTrace;
                                a.Status = ControlPoolStatus.Fail;
                                a.DoneTime = DateTime.Now;
                                ServiceControlPoolProvider.Instance.Update(platId, a);
                                return;
                            }
                            // Reached by WindowsService, IIS and Virtual open requests that did
                            // not throw.
                            a.OperateNote = "启动服务";
                            a.Status = ControlPoolStatus.Done;
                            a.DoneTime = DateTime.Now;
                            ServiceControlPoolProvider.Instance.Update(platId, a);
                            return;
                        }

                    }
                    else
                    {
                        /*非本机器，搜集IP通知*/
                        if (!giveNotice.ContainsKey(rel.ServiceComputer.LocalIP))
                        {
                            // The first relation seen for an IP decides the console port used.
                            // Later entries on the same IP are not added again.
                            giveNotice.Add(rel.ServiceComputer.LocalIP, rel.ServiceComputer.ConsolPort);
                        }
                    }
                });
                // Runs after all entries at this level. Each remote console is asked to run
                // ProcessLocalNodoPool for the same platform. A failed request is only logged and
                // does not change any pool entry.
                foreach (KeyValuePair<string, int?> item in giveNotice)
                {
                    try
                    {
                        // The query string names the handler operation and platform; the remote
                        // side then reads its own Preprocessing entries.
                        HttpData.GetConsoleHandlerHtml(item.Key, item.Value, "OperaterType=ProcessLocalNodoPool&platId=" + platId);
                    }
                    catch (Exception ex)
                    {
                        LoggingWrapper.Write(LogLevel.Warn, "通知远程控制台处理操作池时出现异常:" + item.Key, ex);
                    }
                }
            }
        }

        /// <summary>
        /// 处理本机中的控制台的操作池
        /// </summary>
        public bool ProcessLocalNodoPool(int platId)
        {
            // Resolves which computer this process runs on for the platform; the assertion rejects
            // an empty id before any pool work starts.
            string localMachineId = Utility.GetLocalMachineId(platId);
            ArgumentHelper.AssertNotEmpty(localMachineId, "获取本机编号不能为空");
            // Only entries still in the preprocessing state are loaded. The recursive pass walks
            // them together with their nested dependencies.
            List<ServiceControlPool> list = ServiceControlPoolProvider.Instance.ListPreprocessingServiceControlPool(
                platId);

            /*＊＊＊＊＊＊＊＊＊
             * 得到池后
             * 1、对池中的依托于其他节点的未完成模型项目进行分析
             * 2、如果依托的节点就在本机上如果进程存在则按照原型将进程加入到本机处理的队伍当中，然后进入队伍，
             * 所谓的本台机器的队伍里的任务也是存活的进程
             * 3、如果依托的节点存在于其他机器上，则将本机的进程池加入到远程的控制台
             * 4、在远程的控制台允许时停止／启动本机上本进程允许的进程
             */

            RecursiveProcessLocalNodoPool(platId,list,localMachineId);

            // Returns true whenever the pass completes. Per-entry failures are recorded on the
            // pool entries, not in this result.
            return true;
        }

        /// <summary>
        /// 设置服务启用的节点计算机
        ///  如果全部为Null就说明服务没启动起来
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="serviceId">指定的服务编号</param>
        /// <param name="relComputerServiceIds">指定的关系编号</param>
        /// <returns></returns>
        public bool SetServiceComputerUp(int platId, string serviceId, String[] relComputerServiceIds)
        {
            // The service store is read through ServiceStoreDao. An unknown service id yields
            // false at the end without changes.
            var serviceStore = ServiceStoreDao.GetServiceStore(platId, serviceId);

            // An unlicensed service gets no pool entries and no relation changes.
            if(serviceStore != null && !serviceStore.IsLicensed)
            {
                return false;
            }

            if (serviceStore != null)
            {
                var platSettingService = PlatSettingProvider.Instance;


                #region 计算什么关闭什么

                /*
                 * 　计算生成控制台池项目
                 * 
                 * 　１．１没启动的，可用的工作计算机列表；
                 * 
                 * 　１．２正在启动的 ;
                 * 
                 * 　２．１启动中的，不可用的计算机
                 * 
                 * 　２．２已经停止中的;
                 * 
                 * 
                 * 　１ ＝ 关启动－操作 
                 * 　２  =  关停止－操作
                 */
                Boolean isOpen = true;
                // With no relation ids given, the call means switch the service off. isOpen
                // becomes false, and the id list is replaced by every relation of the service, so
                // each relation is marked closed below.
                if (relComputerServiceIds == null || relComputerServiceIds.Length == 0)
                {
                    isOpen = false;
                    var list = platSettingService.GetRelComputerServiceByServiceId(platId, serviceId);
                    if (list != null)
                    {
                        relComputerServiceIds = list.Select(a => a.RelId).ToArray();
                    }
                }

                // This snapshot of Preprocessing entries is taken once and is used to skip
                // duplicates. Entries added later in this call are not in it.
                var poolCollect =
                    ServiceControlPoolProvider.Instance.ListServiceControlPool(platId,
                                                                                   ControlPoolStatus.Preprocessing);

                // Every entry added in this call shares the same tick value, which groups them as
                // one batch.
                var timeBatch = DateTime.Now.Ticks;
                Array.ForEach(relComputerServiceIds, 
                    a =>
                        {
                            // For example, if relation R1 already has a Preprocessing OpenService
                            // entry, no second one is added, but R1's open flag below is still
                            // updated.
                            if (!poolCollect.Exists(x => x.RelId == a && x.OperateFlag == OperateFlag.OpenService))
                            {
                                ServiceControlPoolProvider.Instance.Add(platId, new ServiceControlPool()
                                    {
                                        TimeTickBatch = timeBatch,
                                        Status = ControlPoolStatus.Preprocessing,
                                        OperateFlag = OperateFlag.OpenService,
                                        RelId = a
                                    }
                                    );
                                // 设置状态。
                            }
                            // Runs for every listed id, whether or not an entry was added.
                            platSettingService.ChangeRelComputerService(platId, a, isOpen);
                        });

                // Relations of the service that are not in the list get a StopService entry
                // (unless one is already pending) and are marked closed. For example, with
                // relations R1, R2 and R3 and ids {R1}: R1 gets an open entry, and R2 and R3 get
                // stop entries. When the list was filled with all relations, nothing is added
                // here.
                serviceStore.RelComputerService.ForEach(a =>
                {
                    if ((!relComputerServiceIds.Contains(a.RelId)) &&
                        !poolCollect.Exists(x => x.RelId == a.RelId && x.OperateFlag == OperateFlag.StopService))
                    {
                        ServiceControlPoolProvider.Instance.Add(platId, new ServiceControlPool()
                            {
                                TimeTickBatch = timeBatch,
                                Status = ControlPoolStatus.Preprocessing,
                                OperateFlag = OperateFlag.StopService,
                                RelId = a.RelId
                            }
                            );
                        // 设置状态。
                        platSettingService.ChangeRelComputerService(platId, a.RelId, false);
                    }
                });

                #endregion


                //最后处理
                ProcessLocalNodoPool(platId);
                // True means pool entries were written and the local pass ran. The outcome of each
                // operation lives in the pool entries.
                return true;
            }
            // Only reached when no service store exists for serviceId.
            return false;
        }

        /// <summary>
        /// 批量打开或者关闭所有的服务
        /// </summary>
        /// <param name="isOpen">是打开吗</param>
        /// <returns>成功或者失败</returns>
        public bool PowerOrStopAllService(int platId, bool isOpen)
        {
            // The platform id must be at least 1.
            ArgumentHelper.AssertInRange("platId", platId, 1, Int32.MaxValue);

            var platSettingService = PlatSettingProvider.Instance;

            var setting = platSettingService.GetPlatSetting(platId);

            // A missing platform setting fails here, before any relation is touched.
            ArgumentHelper.AssertValuesNotNull(setting);

            Boolean needProcess = false;

            var timeBatch = DateTime.Now.Ticks;

            // The master is found by comparing the master computer's id with
            // ConfigConstString.LocalMachineId, using current-culture case-insensitive comparison.
            // Other methods here use Utility.GetLocalMachineId with the invariant culture instead.
            Boolean isMaster =
                platSettingService.GetMasterServiceComputer(platId).ComputerId.Equals(
                    ConfigConstString.LocalMachineId, StringComparison.CurrentCultureIgnoreCase);

            // Each relation of the platform is considered; the returns below only skip the current
            // relation.
            setting.RelComputerService.ForEach(a =>
            {

                // When opening, relations of unlicensed services are skipped. Stopping is not
                // checked against the license.
                if (isOpen)
                {
                    var serviceStore = ServiceStoreDao.GetServiceStore(platId, a.ServiceId);
                    if (!serviceStore.IsLicensed)
                    {
                        return;
                    }
                }

                // When opening, relations whose open flag is off are never started by this bulk
                // call.
                if (isOpen && !a.IsOpen)
                {
                    /*打开操作不计算未开启的服务*/
                    return;
                }

                // The four clauses reduce to two cases: opening when RunStatus is already UP, or
                // stopping when it is already Down. For example, isOpen=false with RunStatus Down
                // skips the relation. The first and third clauses are special cases of the second
                // and fourth.
                if (a.IsOpen && isOpen != false && a.RunStatus == RunProcessedStatus.UP || (isOpen && a.RunStatus==RunProcessedStatus.UP)
                    ||
                    (!a.IsOpen && !isOpen && a.RunStatus == RunProcessedStatus.Down)
                    || (!isOpen && a.RunStatus == RunProcessedStatus.Down))
                {
                    /*关闭状态的服务不计算全关操作
                     * 设置为已开启的状态下重复设置
                     */
                    return;
                }
                // Writes the relation's current IsOpen back, so this bulk call never changes a
                // relation's open flag.
                platSettingService.ChangeRelComputerService(platId, a.RelId, a.IsOpen);
                
                var operate = isOpen ? OperateFlag.OpenService : OperateFlag.StopService;

                // No entry is added if the same operation is already in process for this relation.
                if (!ServiceControlPoolProvider.Instance.IsExistsInProcess(platId, a.RelId, operate))
                {
                    // The master queues the operation for relations on any computer. Others queue
                    // only for relations on their own machine.
                    if (isMaster)
                    {
                        ServiceControlPoolProvider.Instance.Add(platId, new ServiceControlPool()
                        {
                            TimeTickBatch = timeBatch,
                            Status = ControlPoolStatus.Preprocessing,
                            OperateFlag = operate,
                            RelId = a.RelId
                        });
                        // Marks that at least one entry was queued, so the pool pass runs after
                        // the loop.
                        needProcess = true;
                    }
                    else
                    {
                        if(a.ComputerId.Equals(ConfigConstString.LocalMachineId,StringComparison.CurrentCultureIgnoreCase))
                        {
                              ServiceControlPoolProvider.Instance.Add(platId, new ServiceControlPool()
                              {
                                  TimeTickBatch = timeBatch,
                                  Status = ControlPoolStatus.Preprocessing,
                                  OperateFlag = operate,
                                  RelId = a.RelId
                              });
                              needProcess = true;
                        }
                    }
                }
            });
            // The pool pass runs only when this call queued something.
            if (needProcess)
            {
               ProcessLocalNodoPool(platId);
            }
            // True whenever no exception was thrown, including when nothing needed doing.
            return true;

        }

        /// <summary>
        /// 打开或者关闭指定的服务
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="isOpen"></param>
        /// <param name="relId"></param>
        /// <returns></returns>
        public bool PowerOrStopServiceByRelId(int platId,  bool isOpen, String relId)
        {
            var platSettingService = PlatSettingProvider.Instance;

            // The relation is fetched first; its ServiceId, IsOpen and RunStatus decide everything
            // below.
            var rs = platSettingService.GetRelComputerServiceById(platId, relId);

            // The license is checked only for opening; an unlicensed service returns false with no
            // change.
            if (isOpen)
            {
                var serviceStore = ServiceStoreDao.GetServiceStore(platId, rs.ServiceId);
                if (!serviceStore.IsLicensed)
                {
                    return false;
                }
            }

            // Relations whose open flag is off are never started or stopped here. The call still
            // reports true.
            if (!rs.IsOpen)
            {
                return true;
            }

            // Already in the target state (opening while UP, or stopping while Down), so true is
            // returned with no change.
            if (isOpen && rs.RunStatus == RunProcessedStatus.UP || (!isOpen && rs.RunStatus == RunProcessedStatus.Down))
            {
                return true;
            }

            // The waiting status is stored before queueing, so the relation shows as pending until
            // a refresh replaces it.
            RunProcessedStatus dest = isOpen ? RunProcessedStatus.WaittingUp : RunProcessedStatus.WaittingDown;

            platSettingService.UpdateRunStatus(platId, rs.RelId, dest);

            var timeBatch = DateTime.Now.Ticks;

            // The duplicate check uses ServiceControlPoolDao directly, while the add goes through
            // ServiceControlPoolProvider.
            if (
                !ServiceControlPoolDao.IsExistsInProcess(platId, rs.RelId,
                                                         isOpen ? OperateFlag.OpenService : OperateFlag.StopService))
            {
                ServiceControlPoolProvider.Instance.Add(platId, new ServiceControlPool
                    {
                        TimeTickBatch = timeBatch,
                        Status = ControlPoolStatus.Preprocessing,
                        OperateFlag = isOpen ? OperateFlag.OpenService : OperateFlag.StopService,
                        RelId = rs.RelId
                    });
            }
            // The pass runs even when no new entry was added, so an entry that is already pending
            // is processed again.
            ProcessLocalNodoPool(platId);
            return true;
        }

        /// <summary>
        /// 打开或者关闭指定的服务
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="isOpen"></param>
        /// <param name="relId"></param>
        /// <returns></returns>
        public bool OpenOrCloseService(int platId, Boolean isOpen, string relId)
        {
            // The platform id must be at least 1.
            ArgumentHelper.AssertInRange("platId", platId, 1, Int32.MaxValue);
            var platSettingService = PlatSettingProvider.Instance;

            var rs = platSettingService.GetRelComputerServiceById(platId, relId);

            // Unlike PowerOrStopServiceByRelId, the license is checked for both open and close.
            var serviceStore = ServiceStoreDao.GetServiceStore(platId, rs.ServiceId);

            if(!serviceStore.IsLicensed)
            {
                return false;
            }

            // If the open flag already matches the request, nothing is queued and true is
            // returned.
            if (rs.IsOpen == isOpen)
            {
                return true;
            }

            // The open flag is changed before the entry is queued and processed.
            platSettingService.ChangeRelComputerService(platId, relId, isOpen);

            var timeBatch = DateTime.Now.Ticks;

            // Added without checking for a pending entry, so repeated requests can queue more than
            // one.
            ServiceControlPoolProvider.Instance.Add(platId, new ServiceControlPool()
                {
                    TimeTickBatch = timeBatch,
                    Status = ControlPoolStatus.Preprocessing,
                    OperateFlag = isOpen ? OperateFlag.OpenService : OperateFlag.StopService,
                    RelId = relId
                });
            // Processes the local pool at once so the new entry is acted on within this call.
            ProcessLocalNodoPool(platId);
            return true;
        }

        /// <summary>
        /// 检测指定服务是否存在
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        private Boolean ServiceIsExists(String serviceName)
        {
            // Gets one ServiceController for each service installed on the local machine.
            var services = ServiceController.GetServices();
            try
            {
                // The match on ServiceName is exact and case-sensitive.
                return services.Any(service => service.ServiceName == serviceName);
            }
            finally
            {
                // Every controller from GetServices is disposed, even when the Any call throws.
                Array.ForEach(services, service => service.Dispose());
            }
        }

        /// <summary>
        /// 根据服务关系服务具体化实体刷新服务状态
        /// 
        ///  该方法为同步方法，将会启动对应服务器上的同名处理方法
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="relServiceId">服务关系ID</param>
        /// <returns>刷新得到的结果</returns>
        public RunningStatus RefreshServiceStatusByRelId(int platId, String relServiceId)
        {
            var platSettingService = PlatSettingProvider.Instance;
            // The relation is looked up by its id and must exist; the assertion below rejects
            // null.
            var relService = platSettingService.GetRelComputerServiceById(platId, relServiceId);

            ArgumentHelper.AssertValuesNotNull(relService);
            // The local machine id decides whether the status is read here or requested from
            // another computer.
            var localMachineId = Utility.GetLocalMachineId(platId);

            ArgumentHelper.AssertNotEmpty(localMachineId, "本地服务器编号:localMachineId");

            // None is what a case returns when it matches no known state. Virtual services and
            // unlicensed services also keep None as their result.
            var result = RunningStatus.None;
            // A relation on another computer is not inspected here. That computer's console is
            // asked to refresh the relation itself and write the status.
            if (!relService.ComputerId.Equals(localMachineId, StringComparison.InvariantCultureIgnoreCase))
            {
                var param = String.Format("OperaterType=RefreshServiceStatus&platId={0}&relId={1}", platId, relServiceId);

                try
                {
                    var remoteComputer = platSettingService.GetServiceComputer(platId, relService.ComputerId);
                    HttpData.GetConsoleHandlerHtml(remoteComputer.LocalIP, remoteComputer.ConsolPort, param);
                }
                catch (Exception ex)
                {
                    // If the request fails, the error is logged and the relation's run status is
                    // set to Down, keeping its open flag. Either way the call returns Unknown.
                    var message = "在同步刷新服务状态时，发送给指定机器RefreshServiceStatus处理时出现异常 Post数据:" + param;
                    LoggingWrapper.Write(LogLevel.Error, message, ex);
                    platSettingService.ChangeRelComputerService(platId, relService.RelId, relService.IsOpen, RunProcessedStatus.Down);
                }

                /*使用新的逻辑：
                 * 如果是本机器，那么原来的流程不管。　如果不是本机器．则直接设置为未知状态
                 * 等待该机器将状态刷新
                 */
                return RunningStatus.Unknown;
            }


            // The service store supplies the license flag, RelyType and service code used below.
            var serviceStore = platSettingService.GetServiceStore(platId, relService.ServiceId);

            RunProcessedStatus? runProcessedStatus = null;
            // Unlicensed services skip every check and end with run status Down.
            if (serviceStore.IsLicensed)
            {

                switch (serviceStore.RelyType)
                {
                    case RelyType.WindowsService:
                        //we only query local machine only
                        if (!ServiceIsExists(serviceStore.ServiceCode))
                        {
                            // A Windows service not installed here returns Unknown at once, and
                            // the stored status is not updated.
                            return RunningStatus.Unknown;
                        }

                        using (var controller = new ServiceController(serviceStore.ServiceCode))
                        {
                            // Refresh reloads the service's current state before it is read.
                            controller.Refresh();
                            if (controller.Status == ServiceControllerStatus.Stopped ||
                                controller.Status == ServiceControllerStatus.Paused ||
                                controller.Status == ServiceControllerStatus.StopPending)
                            {
                                // Stopped, Paused and StopPending count as Down.
                                result = RunningStatus.Down;
                            }

                            if (controller.Status == ServiceControllerStatus.Running ||
                                controller.Status == ServiceControllerStatus.ContinuePending ||
                                controller.Status == ServiceControllerStatus.StartPending)
                            {
                                // Running, ContinuePending and StartPending count as UP, since the
                                // service is serving or about to.
                                result = RunningStatus.UP;
                            }

                            if (controller.Status == ServiceControllerStatus.PausePending)
                            {
                                // PausePending maps to None, so the stored run status is left
                                // unset by the mapping below.
                                result = RunningStatus.None;
                            }
                        }

                        break;

                    case RelyType.Win32Service:
                        /*内存映射文件方式:详见PowerOrClose注释*/

                        if (!_memoryMappedServiceList[platId].ContainsKey(serviceStore.ServiceCode))
                        {
                            // An unknown service code is logged and thrown to the caller; no
                            // status is written.
                            var notFoundMessage = string.Format("未找到当前服务标记或者服务代码无效:{0}", serviceStore.ServiceCode);
                            LoggingWrapper.Write(LogLevel.Warn, notFoundMessage);
                            throw new ServiceNotFoundException(notFoundMessage);
                        }
                        // This is the shared object from the static map, so the Status and
                        // StatusMsg set below stay on it for later calls.
                        var memoryMappedService = _memoryMappedServiceList[platId][serviceStore.ServiceCode];

                        /*＊＊如果服务意外终止＊＊
                         * 因为停止服务时有两种方式，一种由应用程序自动关闭，
                         *  另一种由控制台杀死进程，如果控制台本身错误或者应用程序自身无法自动关闭，而应用程序的ServiceCachet
                         *  并没有成功设置为关闭状态，那么刷新状态时将会导致出现意外的正在运行中
                         *  
                         *  此时应该设置状态为未知
                         *  因此方法独立，无法直接修改配置数据库此状态将会作为一个返回值
                         *  
                         *  所以外部调用类应该处理意外状态
                         *  具体为：此api将作为mule引擎启发逻辑使用，所以应该将意外状态
                         *  设置为正确的数据    
                         * */

                        try
                        {
                            // A debug trace of the shared-memory state is written to the service's
                            // own map log before the liveness checks.
                            LoggingWrapper.Write(memoryMappedService.ServiceMapName, LogLevel.Debug,
                                                 String.Format("共享内存状态：{0}[{1}] ProcessId:{2}[{3}] \r\n",
                                                               memoryMappedService.ServiceName,
                                                               memoryMappedService.Status,
                                                               memoryMappedService.LastActivateTime,
                                                               memoryMappedService.ProcessId));
                            // A heartbeat older than five minutes counts as dead. For example, a
                            // last activity at 10:00 checked at 10:06 gives 10:05 < 10:06, so it
                            // throws.
                            if (memoryMappedService.LastActivateTime.AddMinutes(5) < DateTime.Now)
                            {
                                throw new Exception("控制台未监视到其心跳,认定死亡.");
                            }
                            // Throws ArgumentException when no process has this id, and
                            // InvalidOperationException when ProcessId is null. Both are caught
                            // below.
                            Process.GetProcessById(memoryMappedService.ProcessId.Value);
                        }
                        catch (Exception ex)
                        {
                            // Any failed check forces the shared status to Down, so the result
                            // becomes Unknown.
                            memoryMappedService.Status = StatusBehave.Down;
                            memoryMappedService.StatusMsg = "控制台未找到其应用程序实例";
                        }

                        // Only Up maps to UP. Every other status gives Unknown, which the mapping
                        // below stores as Down.
                        result = memoryMappedService.Status == StatusBehave.Up ? RunningStatus.UP : RunningStatus.Unknown;
                        break;
                    case RelyType.IISWebsite:
                        var status = IISManager.Instance.Status(ConfigConstString.ServiceName.GetWebsiteNameByServiceName(serviceStore.ServiceCode));

                        // Stopped, StopPending, PausePending and Paused count as Down.
                        if (status == IISStatus.Stopped || status == IISStatus.StopPending || status == IISStatus.PausePending || status == IISStatus.Paused)
                        {

                            result = RunningStatus.Down;
                        }


                        /*
                         * 进行中或者已经开始状态，将被视为开启状态，因为他们均可以提供服务
                         */

                        switch (status)
                        {
                            case IISStatus.Started:
                            case IISStatus.ContinuePending:
                            case IISStatus.Running:
                                // For the platform web server, Running alone is not enough. A
                                // time-stamped value is sent to the master's test page, and the
                                // site is UP only if the same text comes back; otherwise the
                                // result is None.
                                if (serviceStore.ServiceCode == ConfigConstString.ServiceName.WebServer)
                                {
                                    var testData = String.Concat("Time=", DateTime.Now);
                                    var response = HttpData.GetHtml(
                                        string.Format("http://{0}:{1}/{2}",
                                                      ConfigConstString.MasterServerLanIp,
                                                      ConfigConstString.MasterServerWebPort,
                                                      ConfigConstString.PlatWebsiteUsableTestPage.TrimStart('/')), testData, null, null);

                                    if (response == testData)
                                    {
                                        result = RunningStatus.UP;
                                    }
                                    else
                                    {
                                        result = RunningStatus.None;
                                    }
                                }
                                else
                                {
                                    // Any other site in a running state counts as UP without a
                                    // request.
                                    result = RunningStatus.UP;
                                }
                                break;
                        }

                        if (status == IISStatus.StartPending)
                        {
                            // StartPending gives Unknown, which the mapping below stores as Down.
                            result = RunningStatus.Unknown;
                        }
                        break;
                    case RelyType.Virtual:
                        // A virtual service has no process of its own, so it starts from the
                        // relation's stored run status.
                        runProcessedStatus = relService.RunStatus;

                        if (!String.IsNullOrEmpty(serviceStore.ParentServiceId))
                        {
                            var parent = platSettingService.GetServiceStore(platId, serviceStore.ParentServiceId);

                            if (parent.RelComputerService != null)
                            {
                                // The parent relation must be on this computer. Here ComputerId is
                                // compared with == (case-sensitive), unlike the case-insensitive
                                // comparisons elsewhere.
                                var pRel=parent.RelComputerService.FirstOrDefault(s => s.ComputerId == localMachineId);
                                if(pRel==null)
                                {
                                    // Raised when the parent has relations but none on this
                                    // computer. It reaches the caller before any status is
                                    // written.
                                    throw new Exception("虚拟服务运行依托方式的服务必须依托于同一服务器上父服务的关系服务实例运行而运行");
                                }

                                // The virtual service takes on its parent's run status on this
                                // machine.
                                runProcessedStatus = pRel.RunStatus;
                            }
                        }
                        break;
                }

                // UP is stored as UP; Down and Unknown are stored as Down. None leaves
                // runProcessedStatus as it was: null for real services, the derived value for
                // virtual ones.
                if (result == RunningStatus.UP)
                {
                    runProcessedStatus = RunProcessedStatus.UP;
                }
                else if (result == RunningStatus.Down || result == RunningStatus.Unknown)
                {
                    runProcessedStatus = RunProcessedStatus.Down;
                }
            }
            else
            {
                runProcessedStatus = RunProcessedStatus.Down;
            }
                   
                    // The relation's open flag is written back unchanged; only the run status
                    // comes from the checks above.
                    platSettingService.ChangeRelComputerService(platId, relService.RelId, relService.IsOpen, runProcessedStatus);

            // The caller gets the raw check result, which can differ from the stored run status.
            // For example, Unknown is returned while Down is stored.
            return result;
        }

        /// <summary>
        /// 刷新全部服务状态，该方法将影响所有服务的状态刷新
        /// </summary>
        public bool RefreshServiceStatus(int platId)
        {
             // Resets the CacheManager entry for List<ServiceStore> before any relation is
             // checked.
             CacheManager<List<ServiceStore>>.Reset();

            var platSettingService = PlatSettingProvider.Instance;

            var setting = platSettingService.GetPlatSetting(platId);

            ArgumentHelper.AssertValuesNotNull(setting);

            // Relations are refreshed one at a time. An exception from one (for example an unknown
            // Win32 service code) stops the loop, and the rest are not refreshed.
            setting.RelComputerService.ForEach(relService =>
            {
                RefreshServiceStatusByRelId(platId, relService.RelId);
            });

            // True whenever every relation was refreshed without an exception.
            return true;
        }



        /// <summary>
        /// 重置IIS
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="computerId"></param>
        /// <returns></returns>
        public bool ResetIIS(int platId, string computerId)
        {
            // The local machine id decides whether the reset runs here or on the named computer.
            string localId = Utility.GetLocalMachineId(platId);

            if (computerId.Equals(localId, StringComparison.InvariantCultureIgnoreCase))
            {
                // A reset of the local IIS runs directly.
                IISManager.Instance.ResetIIS();
            }
            else
            {
                try
                {
                    PlatSettingProvider platSettingService = PlatSettingProvider.Instance;
                    // The target computer's LAN IP and console port come from the platform
                    // settings.
                    ServiceComputer computer = platSettingService.GetServiceComputer(platId, computerId);
                    string param = String.Format("OperaterType=ResetIIS&platId={0}&computerId={1}", platId, computerId);
                    // The remote console is asked to reset IIS on its own machine, naming the
                    // platform and computer.
                    HttpData.GetConsoleHandlerHtml(computer.LocalIP, computer.ConsolPort, param);
                }
                catch (Exception)
                {
                    // Rethrows the same exception unchanged, so a failed remote request reaches
                    // the caller.
                    throw;
                }
            }
            // True once the local reset or the remote request finished without an exception.
            return true;
        }
    }
}
