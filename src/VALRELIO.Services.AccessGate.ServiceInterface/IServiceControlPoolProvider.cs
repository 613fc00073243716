/*
 * Create, read, update and delete contract for the service action pool, scoped by platform id on
 * every member. Because Waitting and Preprocessing share 0, asking ListServiceControlPool for
 * either status passes the same value. Delete takes an array, so several pool ids go in one call.
 */
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceInterface
{
    /// <summary>
    /// 服务动作池
    /// </summary>
    public interface IServiceControlPoolProvider
    {
        bool Update(int platId, ServiceControlPool pool);
        bool IsExistsInProcess(int platId, string relId, OperateFlag operateFlag);
        bool Add(int platId, ServiceControlPool pool);
        bool Delete(int platId, string[] poolId);
        ServiceControlPool GetServiceControlPool(int platId, string poolId);
        List<ServiceControlPool> ListServiceControlPool(int platId, ControlPoolStatus status);
        List<ServiceControlPool> ListPreprocessingServiceControlPool(int platId);
        long GetMaxPoolBatch(int platId);
        List<ServiceControlPool> ListServiceControlPoolByTimeTickBatch(int platId, long timeTickBatch);
        List<ServiceControlPool> ListNewestServiceControlPoolByStatus(int platId, ControlPoolStatus status);
        bool OverdueTheNodoPools(int platId);
    }
}
