/*
 * Forwards console-service requests from this process to the console service over a local
 * named-pipe WCF channel. The class is a singleton reached through Instance. Each public method
 * passes its arguments unchanged to the same operation on a shared client proxy and returns that
 * call's result. The proxy lives in one static field and is built lazily by ThisService, which
 * reuses it while it is usable and rebuilds it after it faults or closes. Exceptions from the
 * remote call reach the caller unchanged.
 */
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface;
using System.ServiceModel;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.LogTracker;
using System.Transactions;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    /// <summary>
    /// 用于控制台服务的物理实现
    /// </summary>
    public partial class ConsoleServiceProvider: IConsoleServiceProvider
    {
        #region 单例模式
        /// <summary>
        /// 定义一个静态变量来保存类的实例。
        /// </summary>
        private static readonly ConsoleServiceProvider instance = new ConsoleServiceProvider();

        /// <summary>
        /// 用于客户端的服务代理
        /// </summary>
        private static IConsoleServiceProvider _thisService;

        /// <summary>
        ///创建私有构造函数，防止类外实例化。
        /// </summary>
        private ConsoleServiceProvider()
        {
          
        }

        /// <summary>
        /// The empty static constructor stops the compiler from marking the type beforefieldinit,
        /// so the instance field is set up when the class is first used and not at an earlier point
        /// the runtime picks.
        /// </summary>
        static ConsoleServiceProvider()
        {
            
        }

        #endregion

        public static ConsoleServiceProvider Instance
        { 
            get
            {
                return instance;
            } 
        }
        /// <summary>
        /// 当前调用端
        /// </summary>
        private static IConsoleServiceProvider ThisService
        {
            get
            {
                //沿用已打开的通道，出错或已关闭时释放并重建
                var channel = _thisService as ICommunicationObject;
                // A channel in any state other than Faulted or Closed is reused, including Created
                // and Opening. On the first call _thisService is null, so this test fails, no
                // Abort runs, and a new channel is created.
                if (channel != null && channel.State != CommunicationState.Faulted && channel.State != CommunicationState.Closed)
                    return _thisService;
                // Abort is used instead of Close because a faulted channel cannot close cleanly.
                // Aborting releases it before the static field is overwritten.
                if (channel != null) channel.Abort();
                var netBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                _thisService = ChannelFactory<IConsoleServiceProvider>.CreateChannel(netBinding, new EndpointAddress(string.Format("net.pipe://localhost/{0}/IConsoleServiceProvider", ConfigConstString.PlatId)));
                return _thisService;
            }
        }

        #region 获取，设置控制台异常消息

        /// <summary>
        /// A failed remote call leaves the channel Faulted. The next access to ThisService then
        /// discards it and builds a new channel, so callers can retry without resetting anything.
        /// </summary>
        public void SetConsoleServiceMainException(WcfException exception)
        {
            ThisService.SetConsoleServiceMainException(exception);
        }

        public void AddConsoleServiceException(string key, WcfException exception)
        {
                ThisService.AddConsoleServiceException(key, exception);
        }

        public void RemoveConsoleServiceException(string key)
        {
            ThisService.RemoveConsoleServiceException(key);
        }
        #endregion


        /// <summary>
        /// 尝试打开控制台服务
        /// </summary>
        public void TryConsoleServiceStart()
        {
           // SystemResourceProvider.SetUpLockServer calls this after changing the lock server
           // address and ignores any exception it throws.
           ThisService.TryConsoleServiceStart();
        }

        /// <summary>
        /// 处理群集子服务节点池
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public bool ProcessLocalNodoPool(int platId)
        {
            return ThisService.ProcessLocalNodoPool(platId);
        }

        /// <summary>
        /// 设置服务节点可用
        /// </summary>
        /// <param name="serviceId"></param>
        /// <param name="relComputerServiceIds">关联的计算机服务,如果为null或空,则该服务不是群集服务,如果有数据则更新其它关联服务.如果为空数组则清空关联服务</param>
        public bool SetServiceComputerUp(int platId, string serviceId, string[] relComputerServiceIds)
        {
            return ThisService.SetServiceComputerUp(platId, serviceId, relComputerServiceIds);
        }

        /// <summary>
        /// 开启或关闭所有服务
        /// </summary>
        public bool PowerOrStopAllService(int platId, bool isOpen)
        {
            return ThisService.PowerOrStopAllService(platId, isOpen);
        }


        /// <summary>
        /// 开启或关闭指定的计算机上的服务
        /// </summary>
        /// <param name="isOpen"></param>
        /// <param name="relId"></param>
        public bool PowerOrStopServiceByRelId(int platId, bool isOpen, string relId)
        {
            return ThisService.PowerOrStopServiceByRelId(platId, isOpen, relId);
        }

        /// <summary>
        /// 重置所有服务，并根据参数判断是否开启所有
        /// isPower==false表明不开启，为true意思开启
        /// </summary>
        /// <param name="isPower"></param>
        public void ReSetAllService(int platId, bool isPower)
        {
            ThisService.ReSetAllService(platId, isPower);
        }
        /// <summary>
        /// Unlike PowerOrStopServiceByRelId, which has the same parameters, this calls the remote
        /// OpenOrCloseService operation. The two are separate operations on the service.
        /// </summary>
        public bool OpenOrCloseService(int platId, bool isOpen, string relId)
        {
            return ThisService.OpenOrCloseService(platId, isOpen, relId);
        }

        /// <summary>
        /// 刷新单个服务状态
        /// </summary>
        /// <param name="relServiceId"></param>
        public RunningStatus RefreshServiceStatusByRelId(int platId, string relServiceId)
        {
            return ThisService.RefreshServiceStatusByRelId(platId, relServiceId);
        }

        /// <summary>
        /// 刷新服务所有状态
        /// </summary>
        /// <returns></returns>
        public bool RefreshServiceStatus(int platId)
        {
            return ThisService.RefreshServiceStatus(platId);
        }

        /// <summary>
        /// 重设IIS
        /// </summary>
        public bool ResetIIS(int platId, string computerId)
        {
            return ThisService.ResetIIS(platId, computerId);
        }
    }
}
