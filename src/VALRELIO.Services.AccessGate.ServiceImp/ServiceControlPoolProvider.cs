/*
 * Gives callers one shared, stateless instance for adding, updating, deleting, querying and
 * expiring a plat's service control pool records, mostly by passing straight through to the static
 * ServiceControlPoolDao. Only two places add logic. Delete turns each id into a single-quoted
 * literal before handing the array on. ListPreprocessingServiceControlPool takes the newest
 * Preprocessing pools and recursively hangs each pool's Preprocessing power-dependent pools under
 * PowerDependService, using a shared visited list that stops cycles and repeated pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceImp.Persistence;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    public sealed class ServiceControlPoolProvider : IServiceControlPoolProvider
    {
        /// <summary>
        /// 单体模式唯一实例
        /// </summary>
        private static readonly ServiceControlPoolProvider instance = new ServiceControlPoolProvider();

        /// <summary>
        /// 动作池处理
        /// </summary>
        private ServiceControlPoolProvider()
        {

        }

        /// <summary>
        /// 动作池服务静态实例
        /// </summary>
        public static ServiceControlPoolProvider Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// 更新动作池
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="pool">池对象</param>
        /// <returns>操作是否成功</returns>
        public bool Update(int platId, ServiceControlPool pool)
        {
            return ServiceControlPoolDao.Update(platId, pool);
        }

        /// <summary>
        /// 动作池中是否存在
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="relId">关联ID</param>
        /// <param name="operateFlag">操作标识</param>
        /// <returns>是否存在</returns>
        public bool IsExistsInProcess(int platId, string relId, OperateFlag operateFlag)
        {
            return ServiceControlPoolDao.IsExistsInProcess(platId, relId, operateFlag);
        }

        /// <summary>
        /// 动作池添加
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="pool">池对象</param>
        /// <returns>操作是否成功</returns>
        public bool Add(int platId, ServiceControlPool pool)
        {
            return ServiceControlPoolDao.Add(platId, pool);
        }

        /// <summary>
        /// 动作池删除
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="poolId">池对象ID(s)</param>
        /// <returns>操作是否成功</returns>
        public bool Delete(int platId, string[] poolId)
        {
            // Each id has surrounding single quotes trimmed and inner quotes doubled, then is
            // wrapped in single quotes, e.g. ab'c becomes 'ab''c' and 'x' stays 'x'.
            return ServiceControlPoolDao.Delete(platId, poolId.Select(s => string.Format("'{0}'", s.Trim('\'').Replace("'", "''"))).ToArray());
        }

        /// <summary>
        /// 获取指定动作池对象
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="poolId">池对象ID</param>
        /// <returns>动作池对象</returns>
        public ServiceControlPool GetServiceControlPool(int platId, string poolId)
        {
            return ServiceControlPoolDao.GetServiceControlPool(platId, poolId);
        }

        /// <summary>
        /// 获取指定状态的动作池列表
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <param name="status">池对象状态</param>
        /// <returns>动作池对象集合</returns>
        public List<ServiceControlPool> ListServiceControlPool(int platId, ControlPoolStatus status)
        {
            return ServiceControlPoolDao.ListServiceControlPool(platId, status);
        }

        /// <summary>
        /// 获取处理中的动作池列表
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public List<ServiceControlPool> ListPreprocessingServiceControlPool(int platId)
        {
            // The walk starts with an empty visited list that the whole recursion shares.
            var servicePoolList = new List<ServiceControlPool>();

            List<ServiceControlPool> newestList = ListNewestServiceControlPoolByStatus(platId, ControlPoolStatus.Preprocessing);
            return ProcessServiceControlPoolList(newestList, servicePoolList, platId);
        }

        /// <summary>
        /// Returns the pools of newestList not already visited, in input order, each with its
        /// dependency subtree attached. Trace with A depending on B and B on A: A is marked, B is
        /// fetched and marked, and the A fetched under B is skipped because its PoolId is marked.
        /// So B gets no children, A gets [B], and a later top-level B is skipped because B stays
        /// marked.
        /// </summary>
        List<ServiceControlPool> ProcessServiceControlPoolList(List<ServiceControlPool> newestList, List<ServiceControlPool> visitedList, int platId )
        {
            var poolList = new List<ServiceControlPool>();
            if (newestList != null)
            {
                newestList.ForEach(p =>
                {
                    // Matching is by PoolId, so a different object for an already seen pool is
                    // skipped too.
                    if (visitedList.Exists(c => c.PoolId == p.PoolId)) { return; }
                    visitedList.Add(p);//处理中，依赖回到本池时不再递归
                    var powerDependList = ServiceControlPoolDao.ListPowerDependServicePoolByStatus(platId, p.PoolId, ControlPoolStatus.Preprocessing);
                    if (powerDependList != null)
                    {
                         p.PowerDependService = ProcessServiceControlPoolList(powerDependList, visitedList, platId); 
                        // The dependencies stay marked after p's subtree is built, so later
                        // siblings or top-level entries with those ids are not repeated.
                        visitedList.AddRange(powerDependList); 
                    }
                    // Unmarking p lets another pool with p's id appear later, unless an entry with
                    // that id was left marked as a dependency above.
                    visitedList.Remove(p);
                    poolList.Add(p);
                });
            }
            return poolList;
        }

        /// <summary>
        /// 获取最大的Batch
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <returns>最大的TimeTick</returns>
        public long GetMaxPoolBatch(int platId)
        {
            return ServiceControlPoolDao.GetMaxPoolBatch(platId);
        }

        /// <summary>
        /// 根据TimeTickBatch获取池对象集合
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="timeTickBatch"></param>
        /// <returns></returns>
        public List<ServiceControlPool> ListServiceControlPoolByTimeTickBatch(int platId, long timeTickBatch)
        {
            return ServiceControlPoolDao.ListServiceControlPoolByTimeTickBatch(platId, timeTickBatch);
        }

        /// <summary>
        /// 获取状态最新的动作池列表
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public List<ServiceControlPool> ListNewestServiceControlPoolByStatus(int platId, ControlPoolStatus status)
        {
            return ServiceControlPoolDao.ListNewestServiceControlPoolByStatus(platId, status);
        }

        /// <summary>
        /// 单机版 结点机非最后一批次的其他处理中任务标记为已过期
        /// </summary>
        /// <param name="platId">平台ID</param>
        /// <returns>操作是否成功</returns>
        public bool OverdueTheNodoPools(int platId)
        {
            return ServiceControlPoolDao.OverdueTheNodoPools(platId);
        }
    }
}
