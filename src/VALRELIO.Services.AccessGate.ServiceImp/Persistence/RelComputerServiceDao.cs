/*
 * Reads and writes rows of T_TPM_REL_COMPUTER_SERVICE, each linking a service to a computer with a
 * listen port, an open flag and a run status. Every query goes through LiteDB against the data
 * source that Utility.GetDataSourceKey picks for the platform. The two list readers first check
 * CacheManager under a key built from platform, service and net type. On a miss they query, set
 * PlatId on each row, attach net-type records from RelServiceNetTypeDao, and cache the list with a
 * lifetime of 1 in ExpireType.Min units. The single-record reader instead loads net types in the
 * same batch and the computer from ServiceComputerDao, while the remaining methods run uncached
 * inserts, updates and scalar checks.
 */
namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    using VALRELIO.Services.AccessGate.ServiceInterface.Model;
    using VALRELIO.Services.GSqlWraper;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Caching;
    using VALRELIO.Services.AccessGate.Common;
    using System.Data;
    internal class RelComputerServiceDao
    {
        internal static List<RelComputerService> GetRelComputerServiceByServiceId(int platId, string serviceId, int? netType = null)
        {
            // A null netType formats as an empty string, so platId 3, serviceId "A" and no net
            // type give the key "3_A_". netType plays no part in the SQL and only narrows the
            // net-type records attached below.
            string key = string.Format("{0}_{1}_{2}",platId,serviceId,netType);
            List<RelComputerService> cacheData = CacheManager<List<RelComputerService>>.Instance.Get(key);
            // An empty list is still non-null, so a cached empty result counts as a hit and skips
            // the database.
            if (cacheData != null)
            {
                return cacheData;
            }

            List<RelComputerService> results = LiteDB.ExecuteAndGetInstanceList<RelComputerService>
                      ("SELECT * FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_SERVICE_ID=:F_SERVICE_ID AND F_PLAT_ID=:F_PLAT_ID;",
                      OnRelRecordMappers, a =>
                      {
                          a.AddWithValue(":F_SERVICE_ID", serviceId);
                          a.AddWithValue(":F_PLAT_ID", platId);
                      }, null, Utility.GetDataSourceKey(platId));
            if (results != null)
            {
                // PlatId is set from the argument, replacing the value the mapper read from
                // F_PLAT_ID.
                results.ForEach(q => {
                    q.PlatId = platId;
                    // Each row costs one more RelServiceNetTypeDao lookup, keyed by its RelId and
                    // filtered by netType.
                    q.RelServiceNetType= RelServiceNetTypeDao.GetRelServiceNetTypeByServiceRelId(platId, q.RelId,netType);
                });
            }

             // The list is stored under the same key checked above, so repeat calls within the
             // lifetime return this same instance.
             CacheManager<List<RelComputerService>>.Instance.Set(key, results, 1, ExpireType.Min);
            return results;
        }
        internal static List<RelComputerService> ListRelComputerService(int platId,int?netType)
        {
            // The service slot holds 0 to stand for all services, so platId 3 and netType 2 give
            // "3_0_2".
            string key = string.Format("{0}_{1}_{2}", platId, 0, netType);
            List<RelComputerService> cacheData = CacheManager<List<RelComputerService>>.Instance.Get(key);
            if (cacheData != null)
            {
                return cacheData;
            }


            List<RelComputerService> results = LiteDB.ExecuteAndGetInstanceList<RelComputerService>
                 ("SELECT * FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_PLAT_ID=:F_PLAT_ID;",
                 OnRelRecordMappers, a =>
                 {
                    a.AddWithValue(":F_PLAT_ID", platId);
                }, null, Utility.GetDataSourceKey(platId));
            if (results != null)
            {
                results.ForEach(q => {
                    q.RelServiceNetType = RelServiceNetTypeDao.GetRelServiceNetTypeByServiceRelId(platId, q.RelId, netType);
                    q.PlatId = platId;
                });
            }
            CacheManager<List<RelComputerService>>.Instance.Set(key, results, 1, ExpireType.Min);
            return results;
        }
        /// <summary>
        /// Maps one reader row onto a RelComputerService. It is shared by both list queries and is
        /// the first mapper in GetRelComputerService.
        /// </summary>
        static void OnRelRecordMappers(IDataReader r, RelComputerService t)
        {
            t.RelId = r.Get<string>("F_REL_ID");
            t.PlatId = r.Get<int>("F_PLAT_ID");
            t.ServiceId = r.Get<string>("F_SERVICE_ID");
            // The second argument is the fallback handed to Get for this column.
            t.ComputerId = r.Get<string>("F_COMPUTER_ID", "");
            t.ListenPort = r.Get<int>("F_LISTEN_PORT");
            // Only a stored 1 reads as open; any other number gives false.
            t.IsOpen = r.Get<int>("F_IS_OPEN") == 1;
            // The stored integer is cast straight to the enum, with no check that it names a
            // defined member.
            t.RunStatus = (RunProcessedStatus)r.Get<int>("F_RUNSTATUS");
        }

        internal static RelComputerService GetRelComputerService(int platId, string relId)
        {
            // Two statements share the F_REL_ID parameter. The mapper array below follows their
            // order: the first fills the record and the second adds one net-type entry per row of
            // the second result.
            string sql = @"SELECT * FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_REL_ID=:F_REL_ID;
                      SELECT * FROM T_TPM_RELSERVICE_NETTYPE WHERE F_REL_ID=:F_REL_ID";
            var result = LiteDB.ExecuteAndGetInstance<RelComputerService>(sql
                , new RecordMapper<RelComputerService>[] {
                    OnRelRecordMappers,
                    (r,t)=>{
                        // The entries go into the list already on the instance, so this mapper
                        // depends on RelServiceNetType being non-null when the first mapper runs.
                        t.RelServiceNetType.Add(new RelServiceNetType{
                        RelNetTypeId= r.Get<string>("F_REL_TYPEID"),
                        RelId=r.Get<string>("F_REL_ID"),
                        NetTypeId=r.Get<int>("F_NETTYPE_ID"),
                        InstanceAddress=r.Get<string>("F_INSTANCE_ADDRESS"),
                        InstancePort=r.Get<int?>("F_INSTANCE_PORT"),
                        Enabled=r.Get<int>("F_ENABLED")==1,
                        AddTime=r.Get<DateTime>("F_ADD_TIME"),
                        ModifyTime=r.Get<DateTime>("F_MODIFY_TIME")
                        });
                    }
                }, a =>
                {
                    a.AddWithValue("F_REL_ID", relId);
                },null, Utility.GetDataSourceKey(platId));
            result.PlatId = platId;
            // The linked computer is loaded with a separate call, using the ComputerId read by the
            // first mapper.
            result.ServiceComputer = ServiceComputerDao.GetServiceComputer(platId, result.ComputerId);
            return result;
        }

        /// <summary>
        /// Returns the F_REL_ID of a row matching both service and computer, which is what callers
        /// get when the pair is already linked. platId only selects the data source and is not part
        /// of the filter.
        /// </summary>
        internal static string CheckRelComputerServiceExist(int platId, string serviceId, string computerId)
        {
            return LiteDB.ExecuteScalar<string>(@"select F_REL_ID FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_SERVICE_ID=:F_SERVICE_ID AND F_COMPUTER_ID=:F_COMPUTER_ID",
                a=> {
                    a.AddWithValue("F_SERVICE_ID", serviceId);
                    a.AddWithValue("F_COMPUTER_ID", computerId);
                }, null, Utility.GetDataSourceKey(platId));
        }

        internal static bool CheckNeedPort(int platId, string relId)
        {
            string result= LiteDB.ExecuteScalar<string>(@"Select F_IS_NEED_PORT From T_TPM_SERVICE_STORE s WHERE 
EXISTS(SELECT * FROM T_TPM_REL_COMPUTER_SERVICE 
WHERE F_SERVICE_ID=s.F_SERVICE_ID AND F_REL_ID=:F_REL_ID)", a =>
             {
                 a.AddWithValue("F_REL_ID", relId);
             }, null, Utility.GetDataSourceKey(platId));
            // Only the exact string "1" means a port is needed, so a missing service row or any
            // other value gives false.
            return result == "1";
        }

        internal static bool AddRelComputerService(int platId, RelComputerService relComputerService)
        {
            return LiteDB.ExecuteNonQuery(@"INSERT INTO T_TPM_REL_COMPUTER_SERVICE
                    (F_REL_ID,F_PLAT_ID,F_SERVICE_ID,F_COMPUTER_ID,F_LISTEN_PORT,F_IS_OPEN,F_RUNSTATUS)
                    VALUES
                    (:F_REL_ID,:F_PLAT_ID,:F_SERVICE_ID,:F_COMPUTER_ID,:F_LISTEN_PORT,:F_IS_OPEN,:F_RUNSTATUS)",
                a => {
                    // When RelId is empty a new GUID is inserted, but it is not written back to
                    // relComputerService. Callers that need the id afterwards must set RelId
                    // themselves.
                    a.AddWithValue("F_REL_ID", string.IsNullOrEmpty(relComputerService.RelId)? Guid.NewGuid().ToString():relComputerService.RelId);
                    a.AddWithValue("F_PLAT_ID", relComputerService.PlatId);
                    a.AddWithValue("F_SERVICE_ID", relComputerService.ServiceId);
                    a.AddWithValue("F_COMPUTER_ID", relComputerService.ComputerId);
                    a.AddWithValue("F_LISTEN_PORT", relComputerService.ListenPort);
                    a.AddWithValue("F_IS_OPEN", relComputerService.IsOpen? 1:0);
                    a.AddWithValue("F_RUNSTATUS", (int)relComputerService.RunStatus);
                },false,null, Utility.GetDataSourceKey(platId))>0;
        }
        internal static bool ChangeRelComputerService(int platId, string relId, bool isOpen, RunProcessedStatus? runProcessedStatus=null)
        {
            // An explicit status wins. Without one, isOpen true gives Running and false gives
            // NonWork, so opening a link also marks it running.
            int runStatus = 0;
            if (runProcessedStatus.HasValue)
            {
                runStatus = (int)runProcessedStatus.Value;

            }
            else
            {
                runStatus = (int)(isOpen ? RunProcessedStatus.Running : RunProcessedStatus.NonWork);
            }
            return LiteDB.ExecuteNonQuery("UPDATE T_TPM_REL_COMPUTER_SERVICE SET F_IS_OPEN=:F_IS_OPEN,F_RUNSTATUS=:F_RUNSTATUS WHERE F_REL_ID=:F_REL_ID",
                     a =>
                     {
                         a.AddWithValue("F_REL_ID", relId);
                         a.AddWithValue("F_IS_OPEN", isOpen?1:0);
                         a.AddWithValue("F_RUNSTATUS", runStatus);
                     }, true, null, Utility.GetDataSourceKey(platId))>0;
        }

        internal static int GetCanBeUsedRelComputerServiceCount(int platId)
        {
            // Counts rows that are open, on a computer whose F_SERVER_STATUS is 1, and whose run
            // status equals the literal bound below.
            string sql = @"Select COUNT(0) From T_TPM_REL_COMPUTER_SERVICE serv,T_TPM_SERVICE_COMPUTER comp 
                  WHERE serv.F_COMPUTER_ID=comp.F_COMPUTER_ID AND F_IS_OPEN=:F_IS_OPEN AND comp.F_SERVER_STATUS=:F_SERVER_STATUS AND F_PLAT_ID=:F_PLAT_ID AND serv.F_RUNSTATUS=:F_RUNSTATUS";
            var count=LiteDB.ExecuteScalar<string>(sql, a =>
              {
                  a.AddWithValue("F_PLAT_ID", platId);
                  a.AddWithValue("F_IS_OPEN", 1);
                  a.AddWithValue("F_SERVER_STATUS", 1);
                  a.AddWithValue("F_RUNSTATUS", 2);
              }, null, Utility.GetDataSourceKey(platId));
            // ExecuteScalar returns the COUNT as a string, and int.Parse turns it back into a
            // number.
            return int.Parse(count);
              
        }

        /// <summary>
        /// Returns true only when at least one row with this relId was updated.
        /// </summary>
        internal static bool UpdateRunStatus(int platId, string relId, RunProcessedStatus status)
        {
            string sql = @"UPDATE T_TPM_REL_COMPUTER_SERVICE 
                SET F_RUNSTATUS =:F_RUNSTATUS WHERE F_REL_ID=:F_REL_ID";
            return LiteDB.ExecuteNonQuery(sql, a =>
              {
                  a.AddWithValue("F_REL_ID", relId);
                  a.AddWithValue("F_RUNSTATUS", (int)status);
              },false, null, Utility.GetDataSourceKey(platId))>0;
        }

        /// <summary>
        /// Finds the link by service code and computer instead of by relId. The subquery joins
        /// T_TPM_SERVICE_STORE to turn the code into a service; if nothing matches, no row is
        /// updated and the method returns false.
        /// </summary>
        internal static bool UpdateRunStatus(int platId, string serviceCode,string computerId, RunProcessedStatus status)
        {
            string sql = @"UPDATE T_TPM_REL_COMPUTER_SERVICE 
SET F_RUNSTATUS =:F_RUNSTATUS
WHERE F_REL_ID=(
SELECT F_REL_ID FROM T_TPM_REL_COMPUTER_SERVICE rc INNER JOIN T_TPM_SERVICE_STORE ss ON  
rc.F_SERVICE_ID=ss.F_SERVICE_ID 
WHERE ss.F_SERVICE_CODE=:F_SERVICE_CODE
AND F_COMPUTER_ID=:F_COMPUTER_ID )";
            return LiteDB.ExecuteNonQuery(sql, a =>
            {
                a.AddWithValue("F_COMPUTER_ID", computerId);
                a.AddWithValue("F_SERVICE_CODE", serviceCode);
                a.AddWithValue("F_RUNSTATUS", (int)status);
            }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }

        internal static bool UpdateListenPort(int platId, string relId, int? listenPort)
        {
            // A port of 0 becomes null, so 0 and null both clear F_LISTEN_PORT, while 8080 is
            // stored as given.
            if (listenPort.HasValue)
            {
                if (listenPort.Value == 0)
                     listenPort = null;
            }
            return LiteDB.ExecuteNonQuery("UPDATE T_TPM_REL_COMPUTER_SERVICE SET F_LISTEN_PORT =:F_LISTEN_PORT WHERE F_REL_ID=:F_REL_ID",
                 a =>
                 {
                     a.AddWithValue("F_REL_ID", relId);
                     a.AddWithValue("F_LISTEN_PORT", listenPort);

                 }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }
    }
}
