/*
 * Reads and writes storage definitions in T_FS_STORAGE and the links between apps and storages in
 * T_FS_STORAGE_APP. Each call goes to the data source that Utility.GetDataSourceKey(platId) picks.
 * The write methods run one parameterised statement and report success as at least one affected
 * row. The read methods first look in CacheManager under a key built from platId and the lookup
 * value, query only on a miss, then store the result. OnRecordMapper and
 * FileStorageApp_OnRecordMapper are the column-to-property mappers shared by all reads.
 */
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;
using System;
using System.Collections.Generic;
using System.Data;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class FileStorageDao
    {
        /// <summary>
        /// Inserts one storage row; both time columns come from the clock here, so any AddTime or
        /// ModifyTime already on fileStore is ignored.
        /// </summary>
        internal static bool AddFileStorage(int platId, FileStorage fileStore)
        {
            int res = LiteDB.ExecuteNonQuery(@"INSERT INTO T_FS_STORAGE
                    (F_STORAGE_ID,F_STORAGE_PATH,F_STORAGE_TITLE,F_STATUS,F_ADD_TIME,F_MODIFY_TIME)
                    VALUES
                    (:F_STORAGE_ID,:F_STORAGE_PATH,:F_STORAGE_TITLE,:F_STATUS,:F_ADD_TIME,:F_MODIFY_TIME)",
                 delegate (IParameterSet a)
                 {
                     a.AddWithValue("F_STORAGE_ID", fileStore.StorageId);
                     a.AddWithValue("F_STORAGE_TITLE", fileStore.Title);
                     a.AddWithValue("F_STORAGE_PATH", fileStore.Path);
                     a.AddWithValue("F_STATUS", fileStore.Status);
                     // Formatting the time to whole seconds and parsing it back drops the
                     // fraction, e.g. 10:15:30.537 becomes 10:15:30; each column reads the clock
                     // separately.
                     a.AddWithValue("F_ADD_TIME", Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                     a.AddWithValue("F_MODIFY_TIME", Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                 }
                 , false, default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            return res > 0;
        }

        /// <summary>
        /// Overwrites path, title, status and modify time of the row whose F_STORAGE_ID equals
        /// fileStore.StorageId, keeps the stored add time, and returns false when no row has that
        /// id.
        /// </summary>
        internal static bool ModifyFileStorage(int platId, FileStorage fileStore)
        {
            int res = LiteDB.ExecuteNonQuery(@"UPDATE T_FS_STORAGE SET F_STORAGE_PATH=:F_STORAGE_PATH,F_STORAGE_TITLE=:F_STORAGE_TITLE,F_STATUS=:F_STATUS,F_MODIFY_TIME=:F_MODIFY_TIME WHERE F_STORAGE_ID=:F_STORAGE_ID",
                delegate (IParameterSet a)
                {
                    a.AddWithValue("F_STORAGE_ID", fileStore.StorageId);
                    a.AddWithValue("F_STORAGE_PATH", fileStore.Path);
                    a.AddWithValue("F_STORAGE_TITLE", fileStore.Title);
                    a.AddWithValue("F_STATUS", fileStore.Status);
                    // Unlike the insert, the modify time is taken from the caller's object, not
                    // from the clock.
                    a.AddWithValue("F_MODIFY_TIME", fileStore.ModifyTime);
                }
                  , false, default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            return res > 0;
        }

        /// <summary>
        /// Changes only F_STATUS, leaving F_MODIFY_TIME as it was; returns false when no row
        /// matches storeId.
        /// </summary>
        internal static bool ChangeFileStoreStatus(int platId, string storeId, int status)
        {
            int res = LiteDB.ExecuteNonQuery(@"UPDATE T_FS_STORAGE SET F_STATUS=:F_STATUS WHERE F_STORAGE_ID=:F_STORAGE_ID",
                delegate (IParameterSet a)
                {
                    a.AddWithValue("F_STORAGE_ID", storeId);
                    a.AddWithValue("F_STATUS", status);
                }
                  , false, default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            return res > 0;
        }

        internal static FileStorage GetFileStorage(int platId, string storageId)
        {
            // The key is platId and storageId, each followed by an underscore, so platId 3 and id
            // "S1" give "3_S1_".
            string fsCacheKey = string.Format("{0}_{1}_", platId, storageId);
            FileStorage fs = CacheManager<FileStorage>.Instance.Get(fsCacheKey);
            if (fs != null)
            {
                return fs;
            }
            // One command returns two result sets: the storage row, then every app row pointing at
            // it; the mapper array below follows the same order.
            string sql = @"SELECT * FROM T_FS_STORAGE WHERE F_STORAGE_ID=:F_STORAGE_ID;
SELECT * FROM T_FS_STORAGE_APP WHERE F_STORAGE_ID=:F_STORAGE_ID;
                ";
            fs = LiteDB.ExecuteAndGetInstance<FileStorage>(sql, new RecordMapper<FileStorage>[]{
                    new RecordMapper<FileStorage>(OnRecordMapper),
                    new RecordMapper<FileStorage>((r,t)=>{
                        FileStorageApp fsa= new FileStorageApp();
                        FileStorageApp_OnRecordMapper(r,fsa);
                        // Each app row of the second set is mapped into a new FileStorageApp and
                        // appended to the storage's StoragedApp.
                        t.StoragedApp.Add(fsa);
                    })
                    },
                 a =>
                 {
                     a.AddWithValue(":F_STORAGE_ID", storageId);
                 }
                , default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            CacheManager<FileStorage>.Instance.Set(fsCacheKey, fs, 1, ExpireType.Now);
            return fs;
        }

        internal static List<FileStorage> ListFileStorage(int platId)
        {
            string fsCacheKey = string.Format("{0}_", platId);
            List<FileStorage> listStore = CacheManager<List<FileStorage>>.Instance.Get(fsCacheKey);
            if (listStore != null)
            {
                return listStore;
            }
            string sql = "SELECT * FROM T_FS_STORAGE order by F_ADD_TIME";
            listStore = LiteDB.ExecuteAndGetInstanceList<FileStorage>(sql, OnRecordMapper, default(ParameterMapper), default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            // Fills StoragedApp through the per-storage ListFileStorageApp, which has its own
            // cache; with nothing cached, 3 storages cost 1 list query plus 3 app queries.
            listStore.ForEach(a => { a.StoragedApp = ListFileStorageApp(platId, a.StorageId); });
            CacheManager<List<FileStorage>>.Instance.Set(fsCacheKey, listStore, 1, ExpireType.Now);
            return listStore;
        }

        /// <summary>
        /// Copies the six T_FS_STORAGE columns onto b; also used for the storage rows read
        /// alongside app links.
        /// </summary>
        static void OnRecordMapper(IDataReader a, FileStorage b)
        {
            b.StorageId = a.Get<string>("F_STORAGE_ID");
            b.Title = a.Get<string>("F_STORAGE_TITLE");
            b.Path = a.Get<string>("F_STORAGE_PATH");
            b.Status = a.Get<int>("F_STATUS");
            b.AddTime = a.Get<DateTime>("F_ADD_TIME");
            b.ModifyTime = a.Get<DateTime>("F_MODIFY_TIME");
        }
        /// <summary>
        /// Copies namespace, title and storage id of one link row onto t; it does not set
        /// t.FileStorage.
        /// </summary>
        static void FileStorageApp_OnRecordMapper(IDataReader a, FileStorageApp t)
        {
            t.AppNameSpace = a.Get<string>("F_APP_NAMESPACE");
            t.AppTitle = a.Get<string>("F_APP_TITLE");
            t.StorageId = a.Get<string>("F_STORAGE_ID");
        }

        internal static FileStorageApp GetFileStorageApp(int platId, string appNameSpace)
        {
            string fsaCacheKey = string.Format("{0}_{1}_", platId, appNameSpace);
            FileStorageApp fsa = CacheManager<FileStorageApp>.Instance.Get(fsaCacheKey);
            if (fsa != null)
            {
                return fsa;
            }
            // The second statement filters on sa.F_APP_NAMESPACE, so despite the LEFT JOIN only
            // the storage linked to this namespace comes back.
            string sql = @"SELECT * FROM T_FS_STORAGE_APP WHERE F_APP_NAMESPACE=:F_APP_NAMESPACE;
SELECT s.* FROM T_FS_STORAGE s LEFT JOIN T_FS_STORAGE_APP sa ON sa.F_STORAGE_ID=s.F_STORAGE_ID WHERE sa.F_APP_NAMESPACE=:F_APP_NAMESPACE;
";
            fsa = LiteDB.ExecuteAndGetInstance<FileStorageApp>(sql,
                new RecordMapper<FileStorageApp>[]{
                    new RecordMapper<FileStorageApp>(FileStorageApp_OnRecordMapper),
                    new RecordMapper<FileStorageApp>((r,t)=>{
                        // Fills the fields of the object already held in t.FileStorage instead of
                        // assigning a new one, so that property must reference an instance when
                        // this runs.
                        FileStorageDao.OnRecordMapper(r,t.FileStorage);
                    })
                    }
                ,
                a => { a.AddWithValue(":F_APP_NAMESPACE", appNameSpace); }
                , default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            CacheManager<FileStorageApp>.Instance.Set(fsaCacheKey, fsa, 1, ExpireType.Now);
            return fsa;
        }

        internal static List<FileStorageApp> ListFileStorageApp(int platId, string storageId)
        {
            // Same key format as GetFileStorage, but the entry lives in the List<FileStorageApp>
            // cache.
            string fsaCacheKey = string.Format("{0}_{1}_", platId, storageId);
            List<FileStorageApp> listApp = CacheManager<List<FileStorageApp>>.Instance.Get(fsaCacheKey);
            if (listApp != null)
            {
                return listApp;
            }
            string sql = "SELECT * FROM T_FS_STORAGE_APP WHERE F_STORAGE_ID=:F_STORAGE_ID";
            listApp = LiteDB.ExecuteAndGetInstanceList<FileStorageApp>(sql, FileStorageApp_OnRecordMapper, a => { a.AddWithValue(":F_STORAGE_ID", storageId); }, default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            CacheManager<List<FileStorageApp>>.Instance.Set(fsaCacheKey, listApp, 1, ExpireType.Now);
            return listApp;
        }

        internal static List<FileStorageApp> ListFileStorageApp(int platId)
        {
            string fsaCacheKey = string.Format("{0}_", platId);
            List<FileStorageApp> listApp = CacheManager<List<FileStorageApp>>.Instance.Get(fsaCacheKey);
            if (listApp != null)
            {
                return listApp;
            }
            //查询所有的app存储关系
            string sql = "SELECT * FROM T_FS_STORAGE_APP";
            listApp = LiteDB.ExecuteAndGetInstanceList<FileStorageApp>(sql, FileStorageApp_OnRecordMapper, default(ParameterMapper), default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            //查询所有的存储数据
            List<FileStorage> listStore = LiteDB.ExecuteAndGetInstanceList<FileStorage>("SELECT * FROM T_FS_STORAGE", OnRecordMapper, default(ParameterMapper), default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            // Links apps to storages with a nested loop on StorageId, so 2 storages and 5 apps
            // make 10 comparisons; an app matching no storage keeps the FileStorage it was built
            // with, and these storages get no StoragedApp.
            listStore.ForEach(a =>
            {
                foreach (FileStorageApp app in listApp)
                {
                    if (a.StorageId == app.StorageId)
                    {
                        app.FileStorage = a;
                    }
                }
            });
            //缓存多个对象
            CacheManager<List<FileStorageApp>>.Instance.Set(fsaCacheKey, listApp, 1, ExpireType.Now);
            return listApp;
        }

        /// <summary>
        /// 单个更新app存储关系的存储id
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="appNameSpace"></param>
        /// <param name="storageId"></param>
        /// <returns></returns>
        internal static bool UpdateAppNameSpaceStorageId(int platId, string appNameSpace, string storageId)
        {
            // Repoints every link row with this namespace to storageId and returns true if any row
            // changed; storageId is not checked against T_FS_STORAGE here.
            int res = LiteDB.ExecuteNonQuery(@"UPDATE T_FS_STORAGE_APP SET F_STORAGE_ID=:F_STORAGE_ID WHERE F_APP_NAMESPACE=:F_APP_NAMESPACE",
                delegate (IParameterSet a)
                {
                    a.AddWithValue("F_APP_NAMESPACE", appNameSpace);
                    a.AddWithValue("F_STORAGE_ID", storageId);
                }
                  , false, default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            return res > 0;
        }
    }
}
