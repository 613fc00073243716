/*
 * All thirteen members are [OperationContract] operations, so each is exposed over the WCF
 * channel. The operations from ProcessLocalNodoPool onward take the platform id first, and they
 * pass the open-or-stop choice as a bool rather than an OperateFlag.
 */
using System.ServiceModel;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceInterface
{
    /// <summary>
    /// 控制台服务（WCF 命名管道契约）
    /// </summary>
    [ServiceContract]
    public interface IConsoleServiceProvider
    {
        [OperationContract]
        void SetConsoleServiceMainException(WcfException exception);

        [OperationContract]
        void AddConsoleServiceException(string key, WcfException exception);

        [OperationContract]
        void RemoveConsoleServiceException(string key);

        [OperationContract]
        void TryConsoleServiceStart();

        [OperationContract]
        bool ProcessLocalNodoPool(int platId);

        [OperationContract]
        bool SetServiceComputerUp(int platId, string serviceId, string[] relComputerServiceIds);

        [OperationContract]
        bool PowerOrStopAllService(int platId, bool isOpen);

        [OperationContract]
        bool PowerOrStopServiceByRelId(int platId, bool isOpen, string relId);

        [OperationContract]
        void ReSetAllService(int platId, bool isPower);

        [OperationContract]
        bool OpenOrCloseService(int platId, bool isOpen, string relId);

        /// <summary>
        /// Returns RunningStatus, the refreshed state, not the stored RunProcessedStatus.
        /// </summary>
        [OperationContract]
        RunningStatus RefreshServiceStatusByRelId(int platId, string relServiceId);

        [OperationContract]
        bool RefreshServiceStatus(int platId);

        [OperationContract]
        bool ResetIIS(int platId, string computerId);
    }
}
