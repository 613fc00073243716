/*
 * Reads and writes storage-node rows in T_TPM_FILE_STORE, sending every query to the data source
 * that Utility.GetDataSourceKey picks from the platform id. The single-node and per-platform list
 * reads check CacheManager first, fill a FileStore through the shared OnRecordMapper on a miss,
 * and store the result under a key built from the platform id. Insert, status change, delete and
 * max-index queries go straight to the database. They report success as an affected-row count
 * greater than zero.
 */
#region
using System;
using System.Collections.Generic;
using System.Data;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.AccessGate.Common;
#endregion

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    /// <summary>
    /// 存储节点数据访问对象
    /// </summary>
    internal class FileStoreDao
    {
        /// <summary>
        /// 获取存储节点实体
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="fileStoreId"></param>
        /// <returns></returns>
        internal static FileStore GetFileStore(int platId, string fileStoreId)
        {
            // The key is platform id and store id joined by underscores with a trailing
            // underscore, e.g. platId 3 and "abc" give "3_abc_". The platform id is only in the
            // key and the data source, not in the SQL filter.
            var fileStore = CacheManager<FileStore>.Instance.Get(string.Format("{0}_{1}_", platId, fileStoreId));
            // A null from the cache counts as a miss, so a store that was not found is queried
            // again on the next call.
            if (fileStore != null)
                return fileStore;

            fileStore = LiteDB.ExecuteAndGetInstance<FileStore>(
                    @"SELECT * FROM T_TPM_FILE_STORE WHERE F_STORE_ID=:F_STORE_ID;
                ",
                    OnRecordMapper,
                    a => { a.AddWithValue(":F_STORE_ID", fileStoreId); }
                    , null, Utility.GetDataSourceKey(platId)
                    );

            CacheManager<FileStore>.Instance.Set(string.Format("{0}_{1}_", platId, fileStoreId), fileStore);

            return fileStore;
        }

        /// <summary>
        /// Shared row mapper for both reads. F_STATUS is stored as an int and cast to
        /// RunningStatus, and F_STORE_INDEX fills IIsWebVirtualDirIndex.
        /// </summary>
        private static void OnRecordMapper(IDataReader a, FileStore fileStore)
        {
            fileStore.StoreId = a.Get<string>("F_STORE_ID");
            fileStore.StoreAlias = a.Get<string>("F_STORE_ALIAS");
            fileStore.StorePath = a.Get<string>("F_STORE_PATH");
            fileStore.Status = (RunningStatus)a.Get<int>("F_STATUS");
            fileStore.AddTime = a.Get<DateTime>("F_ADD_TIME");
            fileStore.ModifyTime = a.Get<DateTime>("F_MODIFY_TIME");
            fileStore.IIsWebVirtualDirIndex = a.Get<int>("F_STORE_INDEX");
        }

        /// <summary>
        /// 获取某平台下的存储节点列表
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        internal static List<FileStore> GetFileStoreListByPlatId(int platId)
        {
            // The list is cached under the bare platform id, e.g. "3", and holds every row of the
            // platform's table, newest F_ADD_TIME first.
            var fileStores = CacheManager<List<FileStore>>.Instance.Get(platId.ToString());
            if (fileStores != null) return fileStores;

            fileStores = LiteDB.ExecuteAndGetInstanceList<FileStore>(@"SELECT * FROM T_TPM_FILE_STORE Order By F_ADD_TIME desc",
                OnRecordMapper, null, null, Utility.GetDataSourceKey(platId));

            CacheManager<List<FileStore>>.Instance.Set(platId.ToString(), fileStores);

            return fileStores;
        }

        /// <summary>
        /// 新增存储节点
        /// </summary>
        /// <param name="fileStore"></param>
        /// <returns></returns>
        public static bool AddFileStore(int platId, FileStore fileStore)
        {
            return LiteDB.ExecuteNonQuery(
                    @"INSERT INTO T_TPM_FILE_STORE
                    (F_STORE_ID,F_STORE_ALIAS,F_STORE_PATH,F_STORE_INDEX,F_STATUS,F_ADD_TIME,F_MODIFY_TIME)
                    VALUES
                    (:F_STORE_ID,:F_STORE_ALIAS,:F_STORE_PATH,:F_STORE_INDEX,:F_STATUS,:F_ADD_TIME,:F_MODIFY_TIME)",
                a =>
                {
                    // An empty or null StoreId gets a new GUID. Both timestamps come from the
                    // server clock, so any AddTime or ModifyTime on the object is ignored.
                    a.AddWithValue("F_STORE_ID", string.IsNullOrEmpty(fileStore.StoreId) ? Guid.NewGuid().ToString() : fileStore.StoreId);
                    a.AddWithValue("F_STORE_ALIAS", fileStore.StoreAlias);
                    a.AddWithValue("F_STORE_PATH", fileStore.StorePath);
                    a.AddWithValue("F_STORE_INDEX", fileStore.IIsWebVirtualDirIndex);
                    a.AddWithValue("F_STATUS", (int)fileStore.Status);
                    a.AddWithValue("F_ADD_TIME", DateTime.Now);
                    a.AddWithValue("F_MODIFY_TIME", DateTime.Now);
                }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }

        /// <summary>
        /// 修改存储节点状态
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="storeId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool ChangeFileStoreStatus(int platId, string storeId, RunningStatus status)
        {
            return LiteDB.ExecuteNonQuery(@"UPDATE T_TPM_FILE_STORE SET F_STATUS=:F_STATUS WHERE F_STORE_ID=:F_STORE_ID",
                a =>
                {
                    a.AddWithValue("F_STORE_ID", storeId);
                    a.AddWithValue("F_STATUS", (int)status);
                }, false, null, Utility.GetDataSourceKey(platId)) > 0;
        }

        /// <summary>
        /// 删除存储节点
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="storeId"></param>
        /// <returns></returns>
        public static bool DeleteFileStore(int platId, string[] storeId)
        {
            // Each id has all leading and trailing single quotes stripped, e.g. "'ab'" becomes
            // "ab". A null array or a null element throws here.
            storeId = Array.ConvertAll(storeId, a =>
            {
                if (a.StartsWith("'") || a.EndsWith("'"))
                    a = a.Trim('\'');
                return a;
            });

            // One numbered placeholder per id keeps the values out of the SQL text, e.g. three ids
            // build "in (:F_STORE_ID0,:F_STORE_ID1,:F_STORE_ID2)".
            var parameterNames = new string[storeId.Length];
            for (var i = 0; i < storeId.Length; i++)
                parameterNames[i] = ":F_STORE_ID" + i;

            return LiteDB.ExecuteNonQuery
                (
                    @"DELETE FROM T_TPM_FILE_STORE WHERE F_STORE_ID in (" + string.Join(",", parameterNames) + @");",
                    a =>
                    {
                        // Binds each name to the id at the same position, so both arrays must stay
                        // the same length and order.
                        for (var i = 0; i < storeId.Length; i++)
                            a.AddWithValue(parameterNames[i], storeId[i]);
                    }, false, null,
                    Utility.GetDataSourceKey(platId)
                ) > 0;
        }

        /// <summary>
        /// 获取当前最大起始索引号
        /// </summary>
        /// <param name="platId"></param>
        public static int GetMaxStoreIndex(int platId)
        {

            // The CASE turns an empty table into 0 instead of NULL, e.g. indexes 1, 4 and 2 give
            // "4". The scalar is read as a string and parsed to int.
            return int.Parse(LiteDB.ExecuteScalar<string>("SELECT CASE when MAX(F_STORE_INDEX) is null then 0 else MAX(F_STORE_INDEX) end FROM T_TPM_FILE_STORE", null, null
                , Utility.GetDataSourceKey(platId)));
        }
    }
}
