/*
 * Reads and writes server-computer rows and their service links for a platform, with every call
 * sent to the data source that Utility.GetDataSourceKey picks for the platId. Read methods first
 * check a CacheManager entry keyed from their arguments, and only on a miss run SQL through
 * LiteDB. They map each row with OnServiceComputerRecordMapper, stamp PlatId on the result and
 * store it back under the same key with absolute expiry. Write methods run parameterised UPDATE,
 * INSERT or DELETE statements and report success as an affected-row count above zero. They do not
 * touch the cache, so cached reads can return older data until the entry expires.
 */
using VALRELIO.Runtime.GSql.Client.ADO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.AccessGate.Common;

using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using System.ServiceModel;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    /// <summary>
    /// Static data-access helper with no state of its own: the only shared state is the
    /// CacheManager entries its read methods fill and return by reference.
    /// </summary>
    class ServiceComputerDao
    {

        /// <summary>
        /// 返回所有服务器总数量。
        /// </summary>
        internal static int GetCurrentComputerCount(int platId)
        {
            // Counts every row in the computer table of the chosen data source; platId only
            // selects the data source and is not a filter. The scalar is read as a string and
            // parsed, so a non-numeric scalar makes int.Parse throw.
            return int.Parse(LiteDB.ExecuteScalar<string>("Select Count(-1) From T_TPM_SERVICE_COMPUTER",dataSourceName: Utility.GetDataSourceKey(platId)));
        }
        /// <summary>
        /// 返回指定ComputerId对象的一个ServiceComputer对象实例。
        /// 注意：Cache的使用是引用型的，所以不要修改结果的值。否则会Cache的结果也会跟着变化.
        /// </summary>
        public static ServiceComputer GetServiceComputer(int platId, string computerId)
        {
            // For platId 3 and id "abc" the key is "3_abc_"; GetServiceComputerByName builds keys
            // in the same shape from the name.
            string cacheKey = string.Format("{0}_{1}_", platId, computerId);
            var result = CacheManager<ServiceComputer>.Instance.Get(cacheKey);

            // A cache hit returns the cached instance itself, which is why callers must not modify
            // it.
            if (result != null)
            {
                return result;
            }

            // Two statements in one batch: the first returns the computer row and the second
            // returns its link rows in T_TPM_REL_COMPUTER_SERVICE, joined back on F_COMPUTER_ID.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_ID=:F_COMPUTER_ID;

                SELECT rel.* FROM T_TPM_REL_COMPUTER_SERVICE rel,T_TPM_SERVICE_COMPUTER comp
                WHERE comp.F_COMPUTER_ID=rel.F_COMPUTER_ID AND comp.F_COMPUTER_ID=:F_COMPUTER_ID
                ";

            // The two mappers are listed in the same order as the two SELECTs. The first fills the
            // computer's own fields and the second appends each link row to RelComputerService.
            result = LiteDB.ExecuteAndGetInstance<ServiceComputer>(SQL,
                new RecordMapper<ServiceComputer>[]{
                     OnServiceComputerRecordMapper, OnComputerRecordMapper },
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_COMPUTER_ID", computerId);
                }
               , dataSourceName: Utility.GetDataSourceKey(platId)
                );

            // The computer row has no platform column the mapper reads, so PlatId is set here
            // before the object is cached.
            if (result != null)
            {
                result.PlatId = platId;
            }

            // The entry is written with an absolute expiry of 1, in whatever unit CacheManager
            // uses, so it is not extended by later reads.
            CacheManager<ServiceComputer>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }


        /// <summary>
        /// 返回主服务器的ServiceComputer对象实例。
        /// 注意：Cache的使用是引用型的，所以不要修改结果的值。否则会Cache的结果也会跟着变化.
        /// </summary>
        public static ServiceComputer GetMasterServiceComputer(int platId)
        {
            // Only one master entry is cached per platform, under "{platId}_MasterServer".
            string cacheKey = string.Format("{0}_MasterServer", platId);
            var result = CacheManager<ServiceComputer>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // Selects by server type alone. If several rows carry the master type,
            // ExecuteAndGetInstance decides which one is mapped.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_SERVER_TYPE=:F_SERVER_TYPE;";

            // Only the computer mapper is passed, so the master's RelComputerService list is not
            // filled here, unlike GetServiceComputer.
            result = LiteDB.ExecuteAndGetInstance<ServiceComputer>(SQL,
                OnServiceComputerRecordMapper,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_SERVER_TYPE", ServerType.Master.ToInt());
                }
               , dataSourceName: Utility.GetDataSourceKey(platId)
                );
            if (result != null)
            {
                result.PlatId = platId;
            }

            CacheManager<ServiceComputer>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }

        /// <summary>
        /// 设置指定服务器的角色。
        /// </summary>
        public static bool SetServerRole(int platId, string computerId, ServerType serverType)
        {
            string SQL = "";
            // Making a computer master is a two-step update: the target row gets the master type,
            // then every other row is set to General. This leaves at most one master in the table.
            if (serverType == ServerType.Master)
            {
                SQL = @"UPDATE T_TPM_SERVICE_COMPUTER SET F_SERVER_TYPE=:F_SERVER_TYPE WHERE F_COMPUTER_ID=:F_COMPUTER_ID;
                    UPDATE T_TPM_SERVICE_COMPUTER SET F_SERVER_TYPE=:F_SERVER_TYPE2 WHERE F_COMPUTER_ID!=:F_COMPUTER_ID;";
            }
            // Setting a computer to General only updates that one row, so the table may be left
            // with no master.
            if (serverType == ServerType.General)//设置备服务器
            {
                SQL = "UPDATE T_TPM_SERVICE_COMPUTER SET F_SERVER_TYPE=:F_SERVER_TYPE WHERE F_COMPUTER_ID=:F_COMPUTER_ID;";
            }
            // F_SERVER_TYPE2 is added only for the master case because only the master SQL refers
            // to it. The result is true when the batch reports at least one affected row.
            return LiteDB.ExecuteNonQuery(SQL, a =>
                {
                    a.AddWithValue("F_COMPUTER_ID", computerId);

                    //设置服务器角色
                    a.AddWithValue("F_SERVER_TYPE", (int)serverType);
                    if (serverType == ServerType.Master)
                    {
                        a.AddWithValue("F_SERVER_TYPE2", (int)ServerType.General);
                    }
                }, true, dataSourceName: Utility.GetDataSourceKey(platId)) > 0;
        }


        /// <summary>
        /// 返回指定ComputerName对象的一个ServiceComputer对象实例。
        /// 注意：缓存的使用是引用型的，所以不要修改结果的值。否则会cache的结果也会跟着变化.
        /// </summary>
        public static ServiceComputer GetServiceComputerByName(int platId, string computerName)
        {
            // Same key shape as GetServiceComputer, but built from the server name instead of the
            // id.
            string cacheKey = string.Format("{0}_{1}_", platId, computerName);
            var result = CacheManager<ServiceComputer>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // Same two-result-set pattern as GetServiceComputer, with both statements matching on
            // F_SERVER_NAME instead of F_COMPUTER_ID.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_SERVER_NAME=:F_SERVER_NAME;

                SELECT rel.* FROM T_TPM_REL_COMPUTER_SERVICE rel,T_TPM_SERVICE_COMPUTER comp
                WHERE comp.F_COMPUTER_ID=rel.F_COMPUTER_ID AND comp.F_SERVER_NAME=:F_SERVER_NAME
                ";

            result = LiteDB.ExecuteAndGetInstance<ServiceComputer>(SQL,
                new RecordMapper<ServiceComputer>[]{
                     OnServiceComputerRecordMapper, OnComputerRecordMapper }
                ,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_SERVER_NAME", computerName);
                }
                , dataSourceName: Utility.GetDataSourceKey(platId));

            if (result != null)
            {
                result.PlatId = platId;
            }

            CacheManager<ServiceComputer>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }

        /// <summary>
        /// 服务平台下的服务器记录映射。
        /// </summary>
        private static void OnComputerRecordMapper(IDataReader r, ServiceComputer t)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            // Called once per link row of the second result set and appends to
            // t.RelComputerService, so that list must already exist on the instance being filled.
            t.RelComputerService.Add(new RelComputerService()
            {
                RelId = r.Get<string>("F_REL_ID"),
                PlatId = r.Get<int>("F_PLAT_ID"),
                ServiceId = r.Get<string>("F_SERVICE_ID"),
                ComputerId = r.Get<string>("F_COMPUTER_ID", ""),
                ListenPort = r.Get<int>("F_LISTEN_PORT"),
                IsOpen = r.Get<int>("F_IS_OPEN") == 1,
                RunStatus = (RunProcessedStatus)(r.Get<int>("F_RUNSTATUS")),

            });
#pragma warning restore CS0618 // Type or member is obsolete
        }
        /// <summary>
        /// 服务器信息记录映射。
        /// </summary>
        private static void OnServiceComputerRecordMapper(IDataReader r, ServiceComputer t)
        {
            // Fills every mapped column of one T_TPM_SERVICE_COMPUTER row. Every SELECT that uses
            // this mapper must therefore return all of these columns.
            t.ComputerId = r.Get<string>("F_COMPUTER_ID");
            t.RoomId = r.Get<string>("F_ROOM_ID");
            t.ServerType = (ServerType)(r.Get<int>("F_SERVER_TYPE"));
            // Only the value 1 maps to true; 0 or any other number maps to false.
            t.IsCluster = r.Get<int>("F_IS_CLUSTER") == 1;
            t.ParentId = r.Get<string>("F_PARENT_ID");
            t.ServerName = r.Get<string>("F_SERVER_NAME");
            t.ServerAlias = r.Get<string>("F_SERVER_ALIAS");
            t.LocalIP = r.Get<string>("F_LOCAL_IP");
            t.InternetIP = r.Get<string>("F_INTERNET_IP");
            // Read as a nullable int, so a NULL console port stays null instead of becoming 0.
            t.ConsolPort = r.Get<int?>("F_CONSOL_PORT");

            // The online and configuration statuses are cast from their stored integers without
            // range checks.
            t.ComputerOnlineStatus = (ComputerOnlineStatus)r.Get<int>("F_SERVER_STATUS");
            t.ComputerConfigStatus = (ComputerConfigStatus)r.Get<int>("F_COMPUTER_CONFIG_STATUS");

            t.Position = r.Get<string>("F_POSITION");
            t.Description = r.Get<string>("F_DESCRIPTION");

            t.AddTime = r.Get<DateTime>("F_ADD_TIME");
            t.ModifyTime = r.Get<DateTime>("F_MODIFY_TIME");
        }

        /// <summary>
        /// 返回指定平台下部署了服务的ServiceComputer对象实例集合。
        /// 注意：由于cache的使用是引用型的，所以不要修改结果的值。否则会cache的结果也会跟着变化.
        /// </summary>
        public static List<ServiceComputer> ListServiceComputerByPlatId(int platId)
        {
            // The key "{platId}_" holds the list of computers that have at least one service link
            // on the platform.
            string cacheKey = string.Format("{0}_", platId);
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // EXISTS keeps each computer once even when it has several link rows for the platform.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER comp WHERE EXISTS(
            SELECT 0 FROM T_TPM_REL_COMPUTER_SERVICE ser WHERE comp.F_COMPUTER_ID =ser.F_COMPUTER_ID AND F_PLAT_ID=:F_PLAT_ID)
            ";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_PLAT_ID", platId);
                }
               , dataSourceName: Utility.GetDataSourceKey(platId)
                );

            // Each list element is stamped with PlatId before caching, since the mapper does not
            // read it.
            result.ForEach(a => { a.PlatId = platId; });
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }

        /// <summary>
        /// 返回指定平台的所有ServiceComputer对象实例。
        /// 注意：由于cache的使用是引用型的，所以不要修改结果的值。否则会cache的结果也会跟着变化.
        /// </summary>
        public static List<ServiceComputer> ListAllServiceComputerByPlatId(int platId)
        {
            // The key suffix "_All" keeps this full list apart from the filtered list cached by
            // ListServiceComputerByPlatId.
            string cacheKey = string.Format("{0}_All", platId);
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // Returns every computer row in the data source without a filter. The F_PLAT_ID
            // parameter added below does not appear in this SQL.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_PLAT_ID", platId);
                }, dataSourceName: Utility.GetDataSourceKey(platId)
                );

            result.ForEach(a => { a.PlatId = platId; });
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }


        /// <summary>
        /// Returns the computers that host the given service on the platform, cached per platId and
        /// serviceId.
        /// </summary>
        public static List<ServiceComputer> ListServiceComputerByServiceId(int platId,string serviceId)
        {
            string cacheKey = string.Format("{0}_{1}_", platId,serviceId);
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // The IN subquery yields each matching computer once, even if it has several link rows
            // for the service.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_ID IN 
                (SELECT F_COMPUTER_ID FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_SERVICE_ID=:F_SERVICE_ID AND F_PLAT_ID=:F_PLAT_ID)
            ";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_SERVICE_ID", serviceId);
                    a.AddWithValue(":F_PLAT_ID", platId);

                }
               , dataSourceName: Utility.GetDataSourceKey(platId)
                );

            result.ForEach(a => { a.PlatId = platId; });
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }

        /// <summary>
        /// 返回指定子服务器下的云服务器集合.
        /// </summary>
        public static List<ServiceComputer> GetServiceComputerListByParentId(int platId, string parentId)
        {
            // The key is "{platId}_{parentId}", with no trailing underscore.
            string cacheKey = string.Format("{0}_{1}", platId, parentId);
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // Returns only non-cluster computers (F_IS_CLUSTER=0) whose parent is the given id.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_PARENT_ID IS NOT NULL AND F_IS_CLUSTER=0 AND F_PARENT_ID=:F_PARENT_ID

                ";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_PARENT_ID", parentId);
                }
               , dataSourceName: Utility.GetDataSourceKey(platId));

            result.ForEach(a => { a.PlatId = platId; });
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }
        /// <summary>
        /// 返回所有根服务器集合
        /// </summary>
        public static List<ServiceComputer> GetRootServiceComputerList(int platId)
        {
            // The key is built from platId and the numeric value of
            // ComputerOnlineStatus.WaitForConfig, not from any value in the query.
            string cacheKey = string.Format("{0}_{1}", platId,(int)ComputerOnlineStatus.WaitForConfig);
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // A computer counts as a root when its parent id is NULL or an empty string. The query
            // takes no parameters, so null is passed as the parameter mapper.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_PARENT_ID IS NULL OR F_PARENT_ID=''";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
               null
               , dataSourceName: Utility.GetDataSourceKey(platId)
               );

            result.ForEach(a => { a.PlatId = platId;});
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }
        /// <summary>
        /// 返回指定配置状态的服务器列表
        /// </summary>
        public static List<ServiceComputer> ListServiceComputerByStatus(int platId, ComputerConfigStatus computerStatus)
        {
            // Each configuration status gets its own key, e.g. "3_Status_2" for platform 3 and a
            // status whose ToInt() is 2.
            string cacheKey = string.Format("{0}_Status_{1}", platId, computerStatus.ToInt());
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_CONFIG_STATUS=:F_COMPUTER_CONFIG_STATUS";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
                 a =>
                 {
                     a.AddWithValue(":F_COMPUTER_CONFIG_STATUS", computerStatus.ToInt());
                 }
                , dataSourceName: Utility.GetDataSourceKey(platId)
                );

            result.ForEach(a => { a.PlatId = platId;});
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }
        /// <summary>
        /// Returns the computers whose F_GROUP_ID equals groupId, cached under
        /// "{platId}_{groupId}".
        /// </summary>
        public static List<ServiceComputer> GetServiceComputerListByGroupId(int platId, string groupId)
        {
            string cacheKey = string.Format("{0}_{1}", platId, groupId);
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // The IS NOT NULL test is combined with an equality match, so only rows whose group id
            // equals the parameter are returned.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_GROUP_ID IS NOT NULL AND F_GROUP_ID=:F_GROUP_ID";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
              a =>
              {
                  a.AddWithValue(":F_GROUP_ID", groupId);
              }
               , dataSourceName: Utility.GetDataSourceKey(platId));

            result.ForEach(a => { a.PlatId = platId;});
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }

        /// <summary>
        /// 删除一组服务器
        /// </summary>
        public static bool DeleteServiceComputer(int platId,string[] computerId)
        {
            //如果是虚拟机删除，解除父子机关系、解除子机与服务关系、删除机器信息
            //如果是服务器机器删除，解除服务关系,服务删除，仅删除机器信息
            string[] names = computerId.Select((id, i) => ":P" + i).ToArray();
            // For three ids the placeholders are ":P0", ":P1" and ":P2", so inList is
            // ":P0,:P1,:P2". Every id goes in as a bound parameter and is never placed into the
            // SQL text.
            string inList = string.Join(",", names);
            // The order matters. Children of the deleted computers are detached first, then
            // net-type rows for their links are removed, then the links, and last the computers.
            // Each step's subquery still finds rows that a later step deletes. The result is true
            // if the batch reports any affected row.
            return LiteDB.ExecuteNonQuery(@"UPDATE T_TPM_SERVICE_COMPUTER Set F_PARENT_ID=null where F_PARENT_ID in (" + inList + @");DELETE FROM T_TPM_RELSERVICE_NETTYPE
                   WHERE F_REL_ID IN (SELECT F_REL_ID FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_COMPUTER_ID IN
                   (" + inList + @") );DELETE FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_COMPUTER_ID IN
                   (" + inList + @"); DELETE FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_ID in (" + inList + ");", a =>
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        // Single quotes are stripped from both ends of each id before binding, so
                        // "'abc'" binds as "abc". A null id stays null.
                        a.AddWithValue(names[i], computerId[i]?.Trim('\''));
                    }
                }, dataSourceName: Utility.GetDataSourceKey(platId)) > 0;
        }


        /// <summary>
        ///返回不属于分组中所有计算机集合
        /// </summary>
        public static List<ServiceComputer> ListNotInGroupServiceComputerByPlatId(int platId)
        {
            // Cached per platform under the "_NotInGroup" suffix.
            string cacheKey = string.Format("{0}_NotInGroup", platId);
            var result = CacheManager<List<ServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // Returns only root computers (NULL parent) that either have no group id or a group id
            // not listed in T_TPM_SERVER_GROUP for this platform.
            string SQL = @"SELECT * FROM T_TPM_SERVICE_COMPUTER comp WHERE F_PARENT_ID IS NULL AND ((F_GROUP_ID IS NULL OR F_GROUP_ID='') OR F_GROUP_ID NOT IN (
                SELECT F_GROUP_ID FROM T_TPM_SERVER_GROUP WHERE F_PLAT_ID=:F_PLAT_ID) )
                ";

            result = LiteDB.ExecuteAndGetInstanceList<ServiceComputer>(SQL, OnServiceComputerRecordMapper,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_PLAT_ID", platId);
                }
               , dataSourceName: Utility.GetDataSourceKey(platId)
                );

            result.ForEach(a => { a.PlatId = platId;});
            CacheManager<List<ServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }

        /// <summary>
        /// 修改机器控制台端口
        /// </summary>
        internal static bool ModifyServiceComputerConsolPort(int platId, string computerId, int consolPort)
        {
            // Updates only the console port of one computer; other columns, including
            // F_MODIFY_TIME, are left unchanged.
            string sql = @"update T_TPM_SERVICE_COMPUTER set F_CONSOL_PORT=:F_CONSOL_PORT Where F_COMPUTER_ID=:F_COMPUTER_ID";

            int result = LiteDB.ExecuteNonQuery(sql,
                parameterMapper: a =>
                {
                    a.AddWithValue(":F_CONSOL_PORT", consolPort);
                    a.AddWithValue(":F_COMPUTER_ID", computerId);
                }, dataSourceName: Utility.GetDataSourceKey(platId));

            return result > 0;
        }

        /// <summary>
        /// Writes every editable column of the computer back to its row, matched by ComputerId, and
        /// returns true when a row was updated.
        /// </summary>
        internal static bool ModifyServiceComputer(int platId, ServiceComputer computer)
        {
            // For any configuration status other than Normal, the online status is forced to
            // Unknown. This changes the passed object itself as well as the stored row.
            if (computer.ComputerConfigStatus != ComputerConfigStatus.Normal)
            { //如果不是已经配置
                computer.ComputerOnlineStatus = ComputerOnlineStatus.Unknown;
            }

            // F_ADD_TIME is not in the SET list, so the original add time is kept.
            string sql = @"UPDATE T_TPM_SERVICE_COMPUTER
                        SET F_ROOM_ID=:F_ROOM_ID
                        ,F_PARENT_ID=:F_PARENT_ID
                        ,F_SERVER_TYPE=:F_SERVER_TYPE
                        ,F_SERVER_NAME=:F_SERVER_NAME
                        ,F_SERVER_ALIAS=:F_SERVER_ALIAS
                        ,F_LOCAL_IP=:F_LOCAL_IP
                        ,F_INTERNET_IP=:F_INTERNET_IP
                        ,F_CONSOL_PORT=:F_CONSOL_PORT
                        ,F_SERVER_STATUS=:F_SERVER_STATUS,F_COMPUTER_CONFIG_STATUS=:F_COMPUTER_CONFIG_STATUS
                        ,F_POSITION=:F_POSITION
                        ,F_DESCRIPTION=:F_DESCRIPTION
                        ,F_MODIFY_TIME=:F_MODIFY_TIME
                        ,F_IS_CLUSTER=:F_IS_CLUSTER WHERE F_COMPUTER_ID=:F_COMPUTER_ID;";

            int result = LiteDB.ExecuteNonQuery(sql,
                   parameterMapper: a =>
                   {
                       a.AddWithValue("F_COMPUTER_ID", computer.ComputerId);
                       a.AddWithValue("F_ROOM_ID", computer.RoomId);
                       a.AddWithValue("F_PARENT_ID", computer.ParentId);
                       a.AddWithValue("F_SERVER_TYPE", computer.ServerType.ToInt());
                       a.AddWithValue("F_SERVER_NAME", computer.ServerName);
                       a.AddWithValue("F_SERVER_ALIAS", computer.ServerAlias);
                       a.AddWithValue("F_LOCAL_IP", computer.LocalIP);
                       a.AddWithValue("F_INTERNET_IP", computer.InternetIP);
                       a.AddWithValue("F_CONSOL_PORT", computer.ConsolPort);
                       a.AddWithValue("F_SERVER_STATUS", computer.ComputerOnlineStatus.ToInt());
                       a.AddWithValue("F_COMPUTER_CONFIG_STATUS", computer.ComputerConfigStatus.ToInt());
                       a.AddWithValue("F_POSITION", computer.Position);
                       a.AddWithValue("F_DESCRIPTION", computer.Description);
                       // The modify time comes from the server's local clock at the moment of the
                       // update, not from the object's ModifyTime.
                       a.AddWithValue("F_MODIFY_TIME", DateTime.Now);
                       a.AddWithValue("F_IS_CLUSTER", computer.IsCluster ? 1 : 0);
                   }, dataSourceName: Utility.GetDataSourceKey(platId)
                   );

            return result > 0;
        }
        /// <summary>
        /// Inserts a new computer row and returns true when the insert reports an affected row.
        /// </summary>
        internal static bool AddServiceComputer(int platId, ServiceComputer computer)
        {
            // When no position is given, the rack of the computer's room is used. If the room is
            // not found, the fixed text "暂无" is stored instead.
            if (string.IsNullOrEmpty(computer.Position))
            {
                var room = ServerRoomDao.GetServerRoom(platId, computer.RoomId);
                computer.Position = room != null ? room.Rack : "暂无";
            }

            string sql = @"INSERT INTO T_TPM_SERVICE_COMPUTER
           (F_COMPUTER_ID
           ,F_ROOM_ID
           ,F_PARENT_ID
           ,F_SERVER_TYPE
           ,F_SERVER_NAME
           ,F_SERVER_ALIAS
           ,F_LOCAL_IP
           ,F_INTERNET_IP
           ,F_CONSOL_PORT,F_SERVER_STATUS,F_COMPUTER_CONFIG_STATUS
           ,F_POSITION
           ,F_DESCRIPTION
           ,F_ADD_TIME
           ,F_MODIFY_TIME
           ,F_IS_CLUSTER)
     VALUES
           (:F_COMPUTER_ID
           ,:F_ROOM_ID
           ,:F_PARENT_ID
           ,:F_SERVER_TYPE
           ,:F_SERVER_NAME
           ,:F_SERVER_ALIAS
           ,:F_LOCAL_IP
           ,:F_INTERNET_IP
           ,:F_CONSOL_PORT,:F_SERVER_STATUS,:F_COMPUTER_CONFIG_STATUS
           ,:F_POSITION
           ,:F_DESCRIPTION
           ,:F_ADD_TIME
           ,:F_MODIFY_TIME
           ,:F_IS_CLUSTER)";

            int result = LiteDB.ExecuteNonQuery(sql,
                   parameterMapper: a =>
                   {
                       // A new Guid string is generated when ComputerId is null or empty. It is
                       // only sent to the database, so computer.ComputerId stays empty on the
                       // passed object.
                       a.AddWithValue("F_COMPUTER_ID", string.IsNullOrEmpty(computer.ComputerId) ? Guid.NewGuid().ToString() : computer.ComputerId);
                       a.AddWithValue("F_ROOM_ID", computer.RoomId);
                       a.AddWithValue("F_PARENT_ID", computer.ParentId);
                       a.AddWithValue("F_SERVER_TYPE", computer.ServerType.ToInt());
                       a.AddWithValue("F_SERVER_NAME", computer.ServerName);
                       a.AddWithValue("F_SERVER_ALIAS", computer.ServerAlias);
                       a.AddWithValue("F_LOCAL_IP", computer.LocalIP);
                       a.AddWithValue("F_INTERNET_IP", computer.InternetIP);
                       a.AddWithValue("F_CONSOL_PORT", computer.ConsolPort);
                       a.AddWithValue("F_SERVER_STATUS", (int)computer.ComputerOnlineStatus);
                       a.AddWithValue("F_COMPUTER_CONFIG_STATUS", (int)computer.ComputerConfigStatus);
                       a.AddWithValue("F_POSITION", computer.Position);
                       a.AddWithValue("F_DESCRIPTION", computer.Description);
                       a.AddWithValue("F_SERVER_NAME", computer.ServerName);
                       // Both the add time and the modify time are set from the same local clock
                       // during insert.
                       a.AddWithValue("F_ADD_TIME", DateTime.Now);
                       a.AddWithValue("F_MODIFY_TIME", DateTime.Now);
                       a.AddWithValue("F_IS_CLUSTER", computer.IsCluster ? 1 : 0);
                   }, dataSourceName: Utility.GetDataSourceKey(platId));

            return result > 0;
        }

        

        /// <summary>
        /// 业务实例服务器的映射。
        /// </summary>
        private static void OnIMServiceComputerRecordMapper(IDataReader r, IMServiceComputer t)
        {
            // Fills the lighter IMServiceComputer shape that GetServiceComputerList returns,
            // including the instance address and port from the net-type table.
            t.ComputerId = r.Get<string>("F_COMPUTER_ID");
            t.IsCluster = r.Get<int>("F_IS_CLUSTER") == 1;
            t.ServerName = r.Get<string>("F_SERVER_NAME");
            t.ServerAlias = r.Get<string>("F_SERVER_ALIAS");
            t.RunStatus = (RunProcessedStatus)r.Get<int>("F_RUNSTATUS");
            t.InstanceAddress= r.Get<string>("F_INSTANCE_ADDRESS");
            // A NULL instance port stays null.
            t.InstancePort = r.Get<int?>("F_INSTANCE_PORT");
        }

        /// <summary>
        /// 返回指定类型的服务器列表：包括公网IP/内网IP
        /// </summary>
        public static List<IMServiceComputer> GetServiceComputerList(int platId, string serviceCode)
        {
            //缓存
            string cacheKey = $"{platId}_{serviceCode}_";
            // Lists are cached per platform and service code under "{platId}_{serviceCode}_".
            var result = CacheManager<List<IMServiceComputer>>.Instance.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            // Walks computer, then service link, then service store to match the service code,
            // then adds the net-type row of each link with F_NETTYPE_ID 0. A computer appears once
            // for each matching link.
            result = LiteDB.ExecuteAndGetInstanceList<IMServiceComputer>(@"SELECT
c.F_COMPUTER_ID,c.F_SERVER_NAME,c.F_SERVER_ALIAS,
cs.F_RUNSTATUS,
rn.F_INSTANCE_ADDRESS,
rn.F_INSTANCE_PORT
FROM T_TPM_SERVICE_COMPUTER c
INNER JOIN T_TPM_REL_COMPUTER_SERVICE cs ON cs.F_COMPUTER_ID=c.F_COMPUTER_ID
INNER JOIN T_TPM_SERVICE_STORE ss ON ss.F_SERVICE_ID=cs.F_SERVICE_ID
INNER JOIN T_TPM_RELSERVICE_NETTYPE rn ON (rn.F_REL_ID=cs.F_REL_ID AND rn.F_NETTYPE_ID=0)
WHERE ss.F_SERVICE_CODE=:F_SERVICE_CODE
", OnIMServiceComputerRecordMapper,
    parameterMapper: a =>
    {
        a.AddWithValue(":F_SERVICE_CODE", serviceCode);
    }
   , dataSourceName: Utility.GetDataSourceKey(platId)
                );

            // Unlike the other list readers, PlatId is not stamped on these items before they are
            // cached.
            CacheManager<List<IMServiceComputer>>.Instance.Set(cacheKey, result, 1, ExpireType.Absolute);

            return result;
        }
    }
}
