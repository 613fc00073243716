/*
 * Loads server rooms from the data source chosen for a platform id and caches them. GetServerRoom
 * runs two SELECTs in one call: the first fills the room, and the second appends one
 * ServiceComputer for each computer in that room. GetServerRoomList reads every room row without
 * its computers and caches the list per platform.
 */
using System;
using System.Collections.Generic;
using System.Data;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class ServerRoomDao
    {
        public static ServerRoom GetServerRoom(int platId, string roomId)
        {
            // For example, platform 3 and room "r1" give "3_r1", without the trailing underscore
            // used in the group keys.
            var key = string.Format("{0}_{1}", platId, roomId);
            var t = CacheManager<ServerRoom>.Instance.Get(key);
            if (t != null) return t;

            // Both statements filter by room id only; the platform id decides only which data
            // source is queried.
            string sql = @"SELECT * FROM T_TPM_SERVER_ROOM WHERE F_ROOM_ID=:F_ROOM_ID;

                SELECT * FROM T_TPM_SERVICE_COMPUTER WHERE F_ROOM_ID=:F_ROOM_ID
                ";

            // The mappers follow the order of the two statements: the first maps the room row, and
            // the second maps each computer row into the room's list.
            t = LiteDB.ExecuteAndGetInstance<ServerRoom>(
                sql,
                new[]
                {
                    new RecordMapper<ServerRoom>(OnServerRoomRecordMapper),
                    new RecordMapper<ServerRoom>((r, room) =>
                    {
                        room.ServiceComputers.Add(new ServiceComputer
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
                            Position = r.Get<string>("F_POSITION"),
                            Description = r.Get<string>("F_DESCRIPTION"),
                            AddTime = r.Get<DateTime>("F_ADD_TIME"),
                            ModifyTime = r.Get<DateTime>("F_MODIFY_TIME")
                        });
                    })
                },
                a => a.AddWithValue(":F_ROOM_ID", roomId),
                dataSourceName: Utility.GetDataSourceKey(platId));

            // Stored with no lifetime argument; later calls with the same key return this object
            // without querying.
            CacheManager<ServerRoom>.Instance.Set(key, t);

            return t;
        }
        /// <summary>
        /// Maps only room id, name and rack; computers are added by GetServerRoom.
        /// </summary>
        private static void OnServerRoomRecordMapper(IDataReader a, ServerRoom b)
        {
            b.RoomId = a.Get<string>("F_ROOM_ID");
            b.RoomName = a.Get<string>("F_ROOM_NAME");
            b.Rack = a.Get<string>("F_RACK");
        }
        internal static List<ServerRoom> GetServerRoomList(int platId)
        {
            var key = string.Format("{0}_", platId);
            var t = CacheManager<List<ServerRoom>>.Instance.Get(key);
            if (t != null) return t;

            //1.获取所有机房
            t = LiteDB.ExecuteAndGetInstanceList<ServerRoom>(
                "SELECT * FROM  T_TPM_SERVER_ROOM",
                OnServerRoomRecordMapper,
                dataSourceName: Utility.GetDataSourceKey(platId)
                );

            CacheManager<List<ServerRoom>>.Instance.Set(key, t);

            return t;
        }
    }
}
