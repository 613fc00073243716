/*
 * Installs and reads platform settings rows. The install methods stamp a platform id onto the rows
 * coded 'default' and onto every row of the computer-service and server-group tables, and they
 * write a lock server IP. The lookups by id, code or name, and the full listing, all run SELECT *
 * against the SaaS settings table and turn each row into a PlatSetting through one shared mapper.
 * The single-argument lookup by code keeps its result in a cache for 50 seconds, and when that
 * entry is removed it queries the table again to refill it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Caching;
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class SaasPlatSettingDao
    {
        #region Install
        internal static void InstallAndIntPlatId(int platId)
        {
            // All four UPDATE statements run as one command and bind the same F_PLAT_ID value. The
            // first two change only rows whose code is 'default', while the last two have no WHERE
            // clause, so every row in those two tables gets the id.
            LiteDB.ExecuteNonQuery(@"
                UPDATE T_TPM_SAAS_PLAT_SETTING Set F_PLAT_ID=:F_PLAT_ID where F_PLAT_CODE='default';
                UPDATE T_TPM_PLAT_SETTING      Set F_PLAT_ID=:F_PLAT_ID where F_PLAT_CODE='default';
                UPDATE T_TPM_REL_COMPUTER_SERVICE Set F_PLAT_ID=:F_PLAT_ID;
                UPDATE T_TPM_SERVER_GROUP Set F_PLAT_ID=:F_PLAT_ID;
                ", a =>
            {
                a.AddWithValue("F_PLAT_ID", platId);
            }, true);
        }
        /// <summary>
        /// Sets F_LOCK_SERVER_IP in the general settings table, not the SaaS one, on the row found
        /// by platform id. If the default row only gets this id from InstallAndIntPlatId, that call
        /// has to come first.
        /// </summary>
        internal static void InstallAndIntLoclServerIp(int platId, string ip)
        {
            LiteDB.ExecuteNonQuery(@"
                UPDATE T_TPM_PLAT_SETTING Set F_LOCK_SERVER_IP=:ip where F_PLAT_ID=:F_PLAT_ID;
                ", a =>
                {
                    a.AddWithValue(":ip", ip);
                    a.AddWithValue("F_PLAT_ID", platId);
                }, true);
        }
        #endregion
        /// <summary>
        /// 获取平台配置信息
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public static PlatSetting GetPlatSetting(int platId)
        {
            return LiteDB.ExecuteAndGetInstance<PlatSetting>(
                "SELECT * FROM T_TPM_SAAS_PLAT_SETTING where F_PLAT_ID=:F_PLAT_ID",
                OnRecordMapper,
                a => a.AddWithValue("F_PLAT_ID", platId));
        }
        /// <summary>
        /// 获取平台配置信息
        /// </summary>
        /// <param name="platCode"></param>
        /// <param name="netType">0无网1内网2外网</param>
        /// <returns></returns>
        public static PlatSetting GetPlatSettingByCode(string platCode, int? netType)
        {
            string sql = "SELECT * FROM T_TPM_SAAS_PLAT_SETTING where F_PLAT_CODE=:F_PLAT_CODE;";
            return LiteDB.ExecuteAndGetInstance<PlatSetting>(
                sql,
                new[] { new RecordMapper<PlatSetting>(OnRecordMapper) },
                a => a.AddWithValue(":F_PLAT_CODE", platCode));
        }
        /// <summary>
        /// 映射数据实体
        /// </summary>
        /// <param name="r"></param>
        /// <param name="t"></param>
        private static void OnRecordMapper(IDataReader r, PlatSetting t)
        {
            // F_PLAT_ID is stored in CustomId. Only F_PLAT_NAME and F_SAAS_PATH are read with an
            // empty-string default; the other strings are read without one.
            t.CustomId = r.Get<int>("F_PLAT_ID");
            t.PlatCode = r.Get<string>("F_PLAT_CODE");
            t.PlatName = r.Get<string>("F_PLAT_NAME", "");
            // Only the value 1 counts as SaaS; 0, 2 or any other number gives false.
            t.IsSaasPlat = (r.Get<int>("F_IS_SAAS") == 1);
            t.SaasPath = r.Get<string>("F_SAAS_PATH", "");
            t.PlatVersion = r.Get<string>("F_PLAT_VERSION");
            t.ConfigVersion = r.Get<string>("F_CONFIG_VERSION");
            t.DataSourceKey = r.Get<string>("F_DATA_SOURCE_KEY");
            // The stored integer is cast straight to DeployType, with no check that it names a
            // defined member.
            t.DeployType = (DeployType)r.Get<int>("F_DEPLOY_TYPE");
        }
        /// <summary>
        /// 获取平台配置信息byname
        /// </summary>
        /// <param name="platName"></param>
        /// <returns></returns>
        public static PlatSetting GetPlatSettingByName(string platName)
        {
            return LiteDB.ExecuteAndGetInstance<PlatSetting>(
                "SELECT * FROM T_TPM_SAAS_PLAT_SETTING where F_PLAT_NAME=:F_PLAT_NAME",
                OnRecordMapper,
                a => a.AddWithValue("F_PLAT_NAME", platName));
        }
        /// <summary>
        /// 获取平台配置信息bycode
        /// </summary>
        /// <param name="platCode"></param>
        /// <returns></returns>
        public static PlatSetting GetPlatSettingByCode(string platCode)
        {
            // For example, code "default" gives the key "platCode$default". The removal callback
            // splits the key on '$' to get the code back.
            var key = "platCode$" + platCode;

            var t = CacheManager<PlatSetting>.Instance.Get(key);
            if (t != null) return t;

            t = LiteDB.ExecuteAndGetInstance<PlatSetting>(
                "SELECT * FROM T_TPM_SAAS_PLAT_SETTING where F_PLAT_CODE=:F_PLAT_CODE",
                OnRecordMapper,
                a => a.AddWithValue("F_PLAT_CODE", platCode));

            // The entry lives for 50 seconds, and OnCacheEntryRemovedCallback runs when it is
            // removed.
            CacheManager<PlatSetting>.Instance.Set(key, t,
                new TimeSpan(0, 0, 50), OnCacheEntryRemovedCallback);
            return t;
        }
        /// <summary>
        /// 当缓存到期时执行，重新填充缓存数据
        /// </summary>
        /// <param name="a"></param>
        private static void OnCacheEntryRemovedCallback(CacheEntryRemovedArguments a)
        {
            // Runs the lookup again with the code taken from the key. If the entry is gone, this
            // queries the table and stores a new 50-second entry with this same callback, so the
            // refresh cycle repeats.
            GetPlatSettingByCode(a.CacheItem.Key.Split('$')[1]);
        }
        /// <summary>
        /// 查询SAAS平台配置数据
        /// </summary>
        /// <returns></returns>
        public static List<PlatSetting> ListPlatSetting()
        {
            // No filter and no cache, so every call reads every row of the table.
            return LiteDB.ExecuteAndGetInstanceList<PlatSetting>(
                "SELECT * FROM T_TPM_SAAS_PLAT_SETTING",
                OnRecordMapper);
        }
    }
}
