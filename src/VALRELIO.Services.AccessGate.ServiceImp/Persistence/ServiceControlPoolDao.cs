/*
 * Persists and queries queued start/stop operations on computer-service relations in
 * T_TPM_SERVICE_CONTROL_POOL, against the data source chosen for a platform id. Add enqueues a row
 * and IsExistsInProcess checks for a still-waiting duplicate. Update records an outcome and then
 * carries it over to the relation's run status through RelComputerServiceDao. Rows are grouped
 * into batches by a tick value, and the readers select them by status, by batch, by newest batch
 * per relation, or by power dependency. OverdueTheNodoPools voids every waiting row in one
 * statement. All readers map rows through OnPoolRecordMappers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.AccessGate.Common;
namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class ServiceControlPoolDao
    {
        internal static bool Add(int platId, ServiceControlPool pool)
        {
            string sql = @"INSERT INTO T_TPM_SERVICE_CONTROL_POOL (F_POOLID
                   ,F_REL_ID,F_TIMETICK_BATCH
                   ,F_OPERATE_FLAG
                   ,F_STATUS
                   ,F_ADD_TIME
                   ,F_OPERATE_NOTE) VALUES (:F_POOLID
                   ,:F_REL_ID,:F_TIMETICK_BATCH
                   ,:F_OPERATE_FLAG
                   ,:F_STATUS
                   ,:GETDATE
                   ,:F_OPERATE_NOTE)";
            ParameterMapper ps = delegate(IParameterSet a)
            {
                // An empty PoolId gets a new GUID here. The GUID is only sent to the database, so
                // pool.PoolId on the caller's object stays empty.
                a.AddWithValue("F_POOLID", (string.IsNullOrEmpty(pool.PoolId))?Guid.NewGuid().ToString():pool.PoolId);
                a.AddWithValue("F_REL_ID", pool.RelId);
                // A batch below 1 is replaced by the current DateTime ticks, in 100-nanosecond
                // units. Rows only land in one batch when the caller gives them the same positive
                // value.
                a.AddWithValue("F_TIMETICK_BATCH", (pool.TimeTickBatch<1? DateTime.Now.Ticks:pool.TimeTickBatch));
                a.AddWithValue("F_OPERATE_FLAG", (int)pool.OperateFlag);
                a.AddWithValue("F_STATUS", (int)pool.Status);
                a.AddWithValue("F_OPERATE_NOTE", pool.OperateNote);
                // The add time comes from the application's clock, passed through the :GETDATE
                // parameter.
                a.AddWithValue("GETDATE", DateTime.Now);
            };
            return LiteDB.ExecuteNonQuery(sql, ps, false,null, Utility.GetDataSourceKey(platId)) > 0;
        }
        internal static bool IsExistsInProcess(int platId, string relId, OperateFlag operateFlag)
        {
            // Returns "1" when at least one Waitting row exists for this relation and operation.
            // Otherwise the scalar is null and the method returns false. Done, Error and Overdue
            // rows do not count.
            string ret= LiteDB.ExecuteScalar<string>("select 1 FROM T_TPM_SERVICE_CONTROL_POOL where F_REL_ID=:F_REL_ID and F_OPERATE_FLAG=:F_OPERATE_FLAG and F_STATUS=:F_STATUS", a =>
            {
                a.AddWithValue("F_REL_ID", relId);
                a.AddWithValue("F_OPERATE_FLAG", (int)operateFlag);
                a.AddWithValue("F_STATUS",(int)ControlPoolStatus.Waitting);
            },null, Utility.GetDataSourceKey(platId));
            return ret == "1";
        }
        internal static bool Update(int platId, ServiceControlPool pool)
        {
            if (!string.IsNullOrEmpty(pool.OperateNote))
            {
                // The note is cut to its first 1000 characters on the caller's own object before
                // it is written.
                if (pool.OperateNote.Length> 1000) pool.OperateNote = pool.OperateNote.Substring(0, 1000);
            }
            bool update = LiteDB.ExecuteNonQuery(@"UPDATE T_TPM_SERVICE_CONTROL_POOL
                   SET F_OPERATE_FLAG = :F_OPERATE_FLAG
                      ,F_STATUS = :F_STATUS
                      ,F_DONE_TIME = :F_DONE_TIME
                      ,F_OPERATE_NOTE = :F_OPERATE_NOTE
                 WHERE F_POOLID=:F_POOLID",
                a =>
                {
                    a.AddWithValue("F_POOLID", pool.PoolId);
                    a.AddWithValue("F_DONE_TIME", DateTime.Now);
                    a.AddWithValue("F_OPERATE_FLAG", (int)pool.OperateFlag);
                    a.AddWithValue("F_STATUS", (int)pool.Status);
                    a.AddWithValue("F_OPERATE_NOTE", pool.OperateNote);
                    
                }, false,null, Utility.GetDataSourceKey(platId)) > 0;
            // The relation's run status changes only when a pool row matched PoolId. An unknown id
            // returns false and leaves the relation untouched.
            if (update)
            {
                //如果是停止服务成功，要把 T_TPM_REL_COMPUTER_SERVICE 状态置为 3，
                //如果是启动服务成功，要把 T_TPM_REL_COMPUTER_SERVICE 状态置为 1
                RunProcessedStatus runStatus = RunProcessedStatus.NonWork;
                // Stop with Done gives NonWork and Stop with Error gives Unknown. Start with Done
                // gives Running and Start with Error gives Error. Any other combination keeps the
                // NonWork default and still writes it.
                if(pool.OperateFlag== OperateFlag.Stop)
                {
                    if (pool.Status == ControlPoolStatus.Done) runStatus = RunProcessedStatus.NonWork;
                    if (pool.Status == ControlPoolStatus.Error) runStatus = RunProcessedStatus.Unknown;
                } else if (pool.OperateFlag == OperateFlag.Start)
                {
                    if (pool.Status == ControlPoolStatus.Done) runStatus = RunProcessedStatus.Running;
                    if (pool.Status == ControlPoolStatus.Error)
                    {
                        runStatus = RunProcessedStatus.Error;
                    }
                }
                // The final result is the relation update's result, so true means both updates
                // affected a row.
                return RelComputerServiceDao.UpdateRunStatus(platId, pool.RelId, runStatus);
            }
            return false;
        }
        internal static bool Delete(int platId, string[] poolId)
        {
            string[] paramNames = new string[poolId.Length];
            // Builds one named parameter per id. Two ids give "in (:F_POOLID0,:F_POOLID1)".
            for (int i = 0; i < poolId.Length; i++) paramNames[i] = ":F_POOLID" + i;
            return LiteDB.ExecuteNonQuery("DELETE FROM T_TPM_SERVICE_CONTROL_POOL WHERE F_POOLID in (" + string.Join(",", paramNames) + ");",
                a =>
                {
                    // Leading and trailing single quotes are stripped, so "'abc'" and "abc" delete
                    // the same row.
                    for (int i = 0; i < poolId.Length; i++) a.AddWithValue(paramNames[i], poolId[i].Trim('\''));
                }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }
        internal static bool OverdueTheNodoPools(int platId)
        {
            // Every Waitting row becomes Overdue and is stamped with the current time and a fixed
            // note. The note says this runs to void old tasks before the master control service
            // starts.
            return LiteDB.ExecuteNonQuery("UPDATE T_TPM_SERVICE_CONTROL_POOL set F_STATUS=:F_STATUS_Overdue,F_DONE_TIME=:F_DONE_TIME,F_OPERATE_NOTE='启动主控服务前,作废并清理旧处理任务' WHERE F_STATUS=:F_STATUS",
                a => {
                    a.AddWithValue("F_STATUS_Overdue", ControlPoolStatus.Overdue.ToInt());
                    a.AddWithValue("F_STATUS", ControlPoolStatus.Waitting.ToInt());
                    a.AddWithValue("F_DONE_TIME", DateTime.Now);
                }, false, null, Utility.GetDataSourceKey(platId))>0;
        }
        internal static List<ServiceControlPool> ListServiceControlPool(int platId)
        {
            return LiteDB.ExecuteAndGetInstanceList<ServiceControlPool>("SELECT * FROM T_TPM_SERVICE_CONTROL_POOL ", OnPoolRecordMappers,
                null,null, Utility.GetDataSourceKey(platId));
        }
        internal static List<ServiceControlPool> ListServiceControlPool(int platId, ControlPoolStatus status)
        {
            return LiteDB.ExecuteAndGetInstanceList<ServiceControlPool>("SELECT * FROM T_TPM_SERVICE_CONTROL_POOL WHERE F_STATUS=:F_STATUS",
                OnPoolRecordMappers,
                delegate(IParameterSet a) {
                    a.AddWithValue(":F_STATUS", (int)status);
            }, null, Utility.GetDataSourceKey(platId));
        }

        internal static ServiceControlPool GetServiceControlPool(int platId, string poolId)
        {
            return LiteDB.ExecuteAndGetInstance<ServiceControlPool>("SELECT * FROM T_TPM_SERVICE_CONTROL_POOL WHERE F_POOLID=:F_POOLID", 
                OnPoolRecordMappers, delegate(IParameterSet a) {
                    a.AddWithValue("F_POOLID", poolId);
                }, null, Utility.GetDataSourceKey(platId));
        }
        /// <summary>
        /// An empty table gives NULL and returns 0. Otherwise the result is the newest batch tick.
        /// </summary>
        internal static long GetMaxPoolBatch(int platId)
        {
            string maxBatch = LiteDB.ExecuteScalar<string>("select MAX(F_TIMETICK_BATCH) FROM T_TPM_SERVICE_CONTROL_POOL", null, null, Utility.GetDataSourceKey(platId));
            if (string.IsNullOrEmpty(maxBatch)) return 0;
            return long.Parse(maxBatch);
        }
        internal static List<ServiceControlPool> ListServiceControlPoolByTimeTickBatch(int platId, long timeTickBatch)
        {
            return LiteDB.ExecuteAndGetInstanceList<ServiceControlPool>("SELECT * FROM T_TPM_SERVICE_CONTROL_POOL WHERE F_TIMETICK_BATCH=:F_TIMETICK_BATCH",
             OnPoolRecordMappers, delegate (IParameterSet a) {a.AddWithValue(":F_TIMETICK_BATCH", timeTickBatch); }, null, Utility.GetDataSourceKey(platId));
        }
        internal static List<ServiceControlPool> ListNewestServiceControlPoolByStatus(int platId, ControlPoolStatus status)
        {
            // First takes each relation's largest batch among rows with the given status. A row
            // with that status is returned when its batch equals any of those maxima, which is not
            // necessarily its own relation's maximum.
            return LiteDB.ExecuteAndGetInstanceList<ServiceControlPool>(@"select * from T_TPM_SERVICE_CONTROL_POOL
                    where F_STATUS=:F_STATUS AND F_TIMETICK_BATCH in(
	                    SELECT max(F_TIMETICK_BATCH) maxBATCH
	                    from T_TPM_SERVICE_CONTROL_POOL where F_STATUS=:F_STATUS group by F_REL_ID --order by maxBATCH DESC
                    )", OnPoolRecordMappers, delegate (IParameterSet a) { a.AddWithValue(":F_STATUS", (int)status); },null, Utility.GetDataSourceKey(platId));
        }
        
        /// <summary>
        /// Starting from the given pool row, finds its service's power-dependency service on the
        /// same computer. It then returns the pool rows with the given status for relations running
        /// that dependency, from any batch.
        /// </summary>
        internal static List<ServiceControlPool> ListPowerDependServicePoolByStatus(int platId, string poolId, ControlPoolStatus status)
        {
            //查电源依赖项是否是已经处理了的，如果处理了就能工作，否则稍后工作
            return LiteDB.ExecuteAndGetInstanceList<ServiceControlPool>(@"	SELECT * FROM T_TPM_SERVICE_CONTROL_POOL spool 
	                INNER JOIN (
		                SELECT F_REL_ID,t.F_TIMETICK_BATCH FROM T_TPM_REL_COMPUTER_SERVICE trcs
		                INNER JOIN (
			                SELECT ttss.F_POWER_DEPEND_SERVICE_ID,ttrs.F_COMPUTER_ID,spool2.F_TIMETICK_BATCH from  T_TPM_SERVICE_STORE ttss,T_TPM_REL_COMPUTER_SERVICE ttrs,T_TPM_SERVICE_CONTROL_POOL spool2
			                WHERE ttrs.F_SERVICE_ID=ttss.F_SERVICE_ID AND spool2.F_REL_ID=ttrs.F_REL_ID AND spool2.F_POOLID=:F_POOLID
		                ) t ON (trcs.F_SERVICE_ID=t.F_POWER_DEPEND_SERVICE_ID AND trcs.F_COMPUTER_ID=t.F_COMPUTER_ID)
	                ) t2 ON t2.F_REL_ID=spool.F_REL_ID --AND spool.F_TIMETICK_BATCH=t2.F_TIMETICK_BATCH --限制本批次内的依赖项
	                WHERE spool.F_STATUS =:F_STATUS
                ", 
                OnPoolRecordMappers, delegate (IParameterSet a) { a.AddWithValue(":F_STATUS", (int)status);a.AddWithValue(":F_POOLID", poolId); }, null, Utility.GetDataSourceKey(platId));
        }
        /// <summary>
        /// The single row mapper behind every reader here, so all of them return fully populated
        /// objects.
        /// </summary>
        static void OnPoolRecordMappers(IDataReader r, ServiceControlPool t) {
            t.PoolId = r.Get<string>("F_POOLID");
            t.RelId = r.Get<string>("F_REL_ID");
            t.TimeTickBatch = r.Get<long>("F_TIMETICK_BATCH");
            t.OperateFlag = (OperateFlag)r.Get<int>("F_OPERATE_FLAG");
            t.Status = (ControlPoolStatus)r.Get<int>("F_STATUS");
            t.AddTime = r.Get<DateTime>("F_ADD_TIME");
            t.DoneTime = r.Get<DateTime>("F_DONE_TIME");
            t.OperateNote = r.Get<string>("F_OPERATE_NOTE");
        }
    }
}
