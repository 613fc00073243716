/*
 * Loads server groups together with the computers assigned to them, and creates, renames, deletes
 * and reassigns groups, using the data source that Utility.GetDataSourceKey picks for the platform
 * id. GetServerGroup runs two SELECTs in one call: the group is filled from the first, and one
 * ServiceComputer is appended for each row of the second. The result is then cached by platform
 * and group id. GetServerGroupListByPlatId reads all groups of a platform, fills each group's
 * computers through GetServerGroup, and caches the list per platform. The write methods go
 * straight to the database, return true when the affected count is above zero, and do not touch
 * these cache entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class ServerGroupDao
    {
        internal static ServerGroup GetServerGroup(int platId, string groupId)
        {
            // For example, platform 3 and group "g1" give the key "3_g1_".
            var key = string.Format("{0}_{1}_", platId, groupId);
            var t = CacheManager<ServerGroup>.Instance.Get(key);
            if (t != null) return t;

            // The second SELECT picks computers whose group id matches the requested group, and
            // only when that group exists under this platform. The mappers below are listed in the
            // same order as the two statements.
            string sql = @"SELECT * FROM T_TPM_SERVER_GROUP WHERE F_PLAT_ID=:F_PLAT_ID AND F_GROUP_ID=:F_GROUP_ID;

                 SELECT * FROM T_TPM_SERVICE_COMPUTER comp WHERE comp.F_GROUP_ID is not null AND EXISTS(
                    SELECT 0 FROM T_TPM_SERVER_GROUP g WHERE g.F_GROUP_ID=:F_GROUP_ID AND g.F_PLAT_ID=:F_PLAT_ID AND g.F_GROUP_ID=comp.F_GROUP_ID)
                ";

            t = LiteDB.ExecuteAndGetInstance<ServerGroup>(
                sql,
                new[]
                {
                    new RecordMapper<ServerGroup>(OnRecordMapper),
                    new RecordMapper<ServerGroup>(
                    (r, group) =>
                    {
                        var serviceComputer = new ServiceComputer
                                                  {
                                                      ComputerId = r.Get<string>("F_COMPUTER_ID"),
                                                      RoomId = r.Get<string>("F_ROOM_ID"),
                                                      ServerType = (ServerType)r.Get<int>("F_SERVER_TYPE"),
                                                      IsCluster = r.Get<int>("F_IS_CLUSTER") == 1,
                                                      ParentId = r.Get<string>("F_PARENT_ID"),
                                                      ServerName = r.Get<string>("F_SERVER_NAME"),
                                                      ServerAlias = r.Get<string>("F_SERVER_ALIAS"),
                                                      LocalIP = r.Get<string>("F_LOCAL_IP"),
                                                      InternetIP = r.Get<string>("F_INTERNET_IP"),
                                                      ConsolPort = r.Get<int?>("F_CONSOL_PORT"),
                                                      ComputerOnlineStatus =
                                                          (ComputerOnlineStatus) r.Get<int>("F_SERVER_STATUS"),
                                                      Position = r.Get<string>("F_POSITION"),
                                                      Description = r.Get<string>("F_DESCRIPTION"),
                                                      AddTime = r.Get<DateTime>("F_ADD_TIME"),
                                                      ModifyTime = r.Get<DateTime>("F_MODIFY_TIME"),
                                                  };
                        // The computer query does not map F_PLAT_ID, so the platform id is taken
                        // from the argument.
                        serviceComputer.PlatId = platId;

                        group.ServiceComputer.Add(serviceComputer);
                    })
                },
                a =>
                {
                    a.AddWithValue(":F_PLAT_ID", platId);
                    a.AddWithValue(":F_GROUP_ID", groupId);
                },
                dataSourceName: Utility.GetDataSourceKey(platId));

            // Stored with no lifetime argument, unlike the 50-second platform settings entry.
            CacheManager<ServerGroup>.Instance.Set(key, t);
            return t;
        }
        /// <summary>
        /// Fills only the group's own columns; its ServiceComputer collection is filled by
        /// GetServerGroup.
        /// </summary>
        private static void OnRecordMapper(IDataReader a, ServerGroup b)
        {
            b.GroupId = a.Get<string>("F_GROUP_ID");
            b.PlatId = a.Get<int>("F_PLAT_ID");
            b.GroupName = a.Get<string>("F_GROUP_NAME");
            b.Description = a.Get<string>("F_DESCRIPTION");

        }
        internal static List<ServerGroup> GetServerGroupListByPlatId(int platId)
        {
            // For example, platform 3 gives "3_", which differs from the "3_g1_" form used for
            // single-group keys.
            var key = string.Format("{0}_", platId);
            var t = CacheManager<List<ServerGroup>>.Instance.Get(key);
            if (t != null) return t;

            //1.获取所有组
            t = LiteDB.ExecuteAndGetInstanceList<ServerGroup>(
                "SELECT * FROM T_TPM_SERVER_GROUP WHERE F_PLAT_ID=:F_PLAT_ID",
                OnRecordMapper,
                a => a.AddWithValue("F_PLAT_ID", platId), dataSourceName: Utility.GetDataSourceKey(platId));

            // Each group's computers come from GetServerGroup. A group that is already cached
            // costs no query; an uncached one costs one more round trip and is also added to the
            // single-group cache.
            t.ForEach(a => { a.ServiceComputer = GetServerGroup(platId, a.GroupId).ServiceComputer; });
            CacheManager<List<ServerGroup>>.Instance.Set(key, t);
            return t;
        }
        public static bool AddServerGroup(int platId, ServerGroup group)
        {
            return LiteDB.ExecuteNonQuery(
                @"INSERT INTO T_TPM_SERVER_GROUP
                    (F_GROUP_ID,F_PLAT_ID,F_GROUP_NAME,F_DESCRIPTION)
                    VALUES
                    (:F_GROUP_ID,:F_PLAT_ID,:F_GROUP_NAME,:F_DESCRIPTION)",
                a =>
                {
                    // A missing group id is replaced by a new GUID string. The generated value is
                    // not written back to group, so the caller cannot read it from there.
                    a.AddWithValue("F_GROUP_ID", string.IsNullOrEmpty(group.GroupId) ? Guid.NewGuid().ToString() : group.GroupId);
                    a.AddWithValue("F_DESCRIPTION", group.Description);
                    a.AddWithValue("F_GROUP_NAME", group.GroupName);
                    a.AddWithValue("F_PLAT_ID", platId);
                }, dataSourceName: Utility.GetDataSourceKey(platId)) > 0;
        }

        public static bool ModifyServerGroup(int platId, ServerGroup group)
        {
            // The row is matched by group id alone; platId only selects the data source.
            return LiteDB.ExecuteNonQuery(
                "UPDATE T_TPM_SERVER_GROUP SET F_GROUP_NAME=:F_GROUP_NAME,F_DESCRIPTION=:F_DESCRIPTION where F_GROUP_ID=:F_GROUP_ID",
                a =>
                {
                    a.AddWithValue("F_GROUP_ID", group.GroupId);
                    a.AddWithValue("F_DESCRIPTION", group.Description);
                    a.AddWithValue("F_GROUP_NAME", group.GroupName);
                }, dataSourceName: Utility.GetDataSourceKey(platId)) > 0;
        }
        public static bool DeleteServerGroup(int platId, string[] serverGroupId)
        {
            // Builds one named parameter per id; for example, two ids give
            // ":F_GROUP_ID0,:F_GROUP_ID1". Both statements use the same list, so they bind the
            // same values.
            var inList = string.Join(",", serverGroupId.Select((id, i) => ":F_GROUP_ID" + i).ToArray());
            // Group rows are deleted first, then computers that pointed at those groups get
            // F_GROUP_ID set to null. The returned count is compared with zero.
            return LiteDB.ExecuteNonQuery(
                "DELETE FROM T_TPM_SERVER_GROUP WHERE F_GROUP_ID in (" + inList + "); UPDATE T_TPM_SERVICE_COMPUTER Set F_GROUP_ID=null where F_GROUP_ID in (" + inList + ");",
                a =>
                {
                    for (var i = 0; i < serverGroupId.Length; i++)
                        a.AddWithValue("F_GROUP_ID" + i, serverGroupId[i] == null ? null : serverGroupId[i].Trim('\''));
                }, dataSourceName: Utility.GetDataSourceKey(platId)) > 0;
        }
        public static bool SaveServerGroup(int platId, string serverId, string groupId, string parentId)
        {
            string sql = "UPDATE T_TPM_SERVICE_COMPUTER SET ";
            // Every branch appends the same clause and exactly one of them runs for any input, so
            // the statement always sets both F_GROUP_ID and F_PARENT_ID.
            if (String.IsNullOrEmpty(groupId) && String.IsNullOrEmpty(parentId))
                sql += @" F_GROUP_ID=:F_GROUP_ID,F_PARENT_ID=:F_PARENT_ID";
            if (!String.IsNullOrEmpty(groupId))
                sql += @" F_GROUP_ID=:F_GROUP_ID,F_PARENT_ID=:F_PARENT_ID";
            else if (!String.IsNullOrEmpty(parentId))
                sql += @"F_GROUP_ID=:F_GROUP_ID,F_PARENT_ID=:F_PARENT_ID";
            sql += " WHERE F_COMPUTER_ID=:F_COMPUTER_ID;";

            return LiteDB.ExecuteNonQuery(
                sql,
                a =>
                {
                    // Empty strings bind as null, so groupId "g1" with parentId "" sets the group
                    // to "g1" and clears the parent.
                    a.AddWithValue("F_GROUP_ID", string.IsNullOrEmpty(groupId) ? null : groupId);
                    a.AddWithValue("F_PARENT_ID", string.IsNullOrEmpty(parentId) ? null : parentId);
                    a.AddWithValue("F_COMPUTER_ID", serverId);

                }, dataSourceName: Utility.GetDataSourceKey(platId)) > 0;
        }
    }
}
