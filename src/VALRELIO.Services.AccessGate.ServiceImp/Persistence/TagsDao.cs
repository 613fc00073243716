/*
 * Reads tag data from the platform's data source: one tag with its linked services, an existence
 * check, and the full tag list. Tag text is upper-cased on both the column and the argument, so
 * matching ignores case. GetTagService and GetTagListByPlatId cache their results through
 * CacheManager, while IsTagExist queries on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Services.GSqlWraper;
using System.Data.Common;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class TagsDao
    {
        /// <summary>
        /// 获取服务
        ///  <param name="platId">平台ID</param>
        ///  <param name="tagLabel">tagLabel</param>
        /// </summary>
        internal static Tags GetTagService(int platId, string tagLabel)
        {
           // The key uses tagLabel as passed, before upper-casing, so "abc" and "ABC" get separate
           // cache entries even though they load the same rows.
           string cacheKey=string.Format("{0}_{1}_",platId,tagLabel);
           Tags result = CacheManager<Tags>.Instance.Get(cacheKey);

           // A null cached value counts as a miss.
           if (result != null)
               return result;

           // The first result set is the tag row. The second holds the services linked to that tag
           // that also have at least one computer binding on this platform.
           string sql = @"SELECT * FROM T_TPM_TAGS WHERE upper(F_TAG)=:F_TAG;

                 SELECT ss.* FROM  T_TPM_REL_TAG_SERVICE ts,T_TPM_SERVICE_STORE ss
WHERE ts.F_SERVICE_ID=ss.F_SERVICE_ID 
AND upper(ts.F_TAG)=:F_TAG 
and exists(select 0 from T_TPM_REL_COMPUTER_SERVICE cs where
cs.F_SERVICE_ID=ss.F_SERVICE_ID AND cs.F_PLAT_ID=:F_PLAT_ID)
                ";

           // The first mapper fills the tag from the first result set, and the second appends one
           // ServiceStore per row of the second, which needs Services to already be a list.
           RecordMapper<Tags>[] mappers=new RecordMapper<Tags>[]{
            (record, instance) =>
                {
                    instance.Tag = record.Get<string>("F_Tag");
                    instance.TagName = record.Get<string>("F_Tag_Name");
                },
            (record, t) =>
                {
                    // The service is built inline rather than through
                    // ServiceStoreDao.OnServiceStoreRecordMappers, so PowerDependServiceId and
                    // ParentServiceId stay unset, as do RelComputerService and Tags.
                    t.Services.Add(new ServiceStore()
                    {
                        ServiceId = record.Get<string>("F_SERVICE_ID"),
                        ServiceType = record.Get<int>("F_SERVICE_TYPE"),
                        ServiceCode = record.Get<string>("F_SERVICE_CODE"),
                        ServiceName = record.Get<string>("F_SERVICE_NAME", ""),
                        IsNeedPort = record.Get<int>("F_IS_NEED_PORT") == 1,
                        BlanceType = (BlanceType)record.Get<int>("F_BLANCE_TYPE"),
                        RelyType = (RelyType)record.Get<int>("F_RELY_TYPE"),
                        DistributeFlag = record.Get<int>("F_DISTRIBUTE_FLAG"),
                        Description = record.Get<string>("F_DESCRIPTION"),
                        AddTime = record.Get<DateTime>("F_ADD_TIME"),
                        ModifyTime = record.Get<DateTime>("F_MODIFY_TIME"),
                        LicenseProductId = record.Get<int?>("F_LICENSE_PRODUCT_ID"),
                        LicenseModuleId = record.Get<int?>("F_LICENSE_MODULE_ID")
                    });
                }} ;

           
            result = LiteDB.ExecuteAndGetInstance<Tags>(sql,mappers
               ,ap =>
               {
                   ap.AddWithValue(":F_PLAT_ID", platId);
                    // The tag is upper-cased to match the upper() applied to the columns. A null
                    // tagLabel throws here, after the cache lookup.
                    ap.AddWithValue(":F_TAG", tagLabel.ToUpper());
                }, null, Utility.GetDataSourceKey(platId));

            // The result is cached even when it is null, but a null entry reads as a miss on the
            // next call.
            CacheManager<Tags>.Instance.Set(cacheKey, result, 1);
            return result;
        }

        internal static bool IsTagExist(int platId, string tag)
        {
            // COUNT is read as a string and parsed, so the result is true for a count of 1 or
            // more. Nothing is cached, and a null tag throws at ToUpper.
            return int.Parse(LiteDB.ExecuteScalar<string>("SELECT COUNT(0) FROM  T_TPM_TAGS WHERE upper(F_TAG)=:F_TAG",
            ap =>
            {
                ap.AddWithValue(":F_TAG", tag.ToUpper());
            }, null, Utility.GetDataSourceKey(platId))) > 0;
        }

        /// <summary>
        /// 获取TAG信息
        /// <param name="platId">平台ID</param>
        /// </summary>
        internal static List<Tags> GetTagListByPlatId(int platId)
        {
           // For platform 3 the key is "platId3", inside the CacheManager<List<Tags>> cache.
           var cacheName = "platId" + platId;
           var instanceList = CacheManager<List<Tags>>.Instance.Get(cacheName);
            if (instanceList != null)
                return instanceList;

            // There is no filter, so every tag in the chosen data source is returned.
            string sql = "SELECT * FROM  T_TPM_TAGS";

            instanceList = LiteDB.ExecuteAndGetInstanceList<Tags>(sql, (record, instance) =>
            {
                instance.Tag = record.Get<string>("F_TAG");
                instance.TagName = record.Get<string>("F_TAG_NAME");
            }, (ap) =>
            {
                ap.AddWithValue("", platId);
            }, null, Utility.GetDataSourceKey(platId));
           
            // Later calls get this cached list for as long as the entry is kept. ServiceStoreDao
            // assigns it as Tags on every service it loads for the platform.
            CacheManager<List<Tags>>.Instance.Set(cacheName, instanceList, 1);
            return instanceList;
        }
    }
}
