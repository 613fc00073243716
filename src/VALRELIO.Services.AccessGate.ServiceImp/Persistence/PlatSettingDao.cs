/*
 * Loads a platform's settings and its computer-service relations, and caches the combined result
 * per platform and network type. The cache is checked first. On a miss, one two-statement query
 * fills a PlatSetting through two row mappers. Each relation then gets its network-type data from
 * RelServiceNetTypeDao, and the result is stored under the same key.
 */
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;
using System.Data;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class PlatSettingDao
    {
        public static PlatSetting GetPlatSetting(int platId, int? netType)
        {
            // With platId 7 and netType 2 the key is "7_2", while a null netType gives "7_", so
            // each network type, including none, has its own cache entry.
            string platSettingKey = string.Format("{0}_{1}", platId, netType);
            PlatSetting cached = CacheManager<PlatSetting>.Instance.Get(platSettingKey);
            if (cached != null)
                return cached;

            string strsql = @"SELECT * FROM T_TPM_PLAT_SETTING where F_PLAT_ID=:F_PLAT_ID;

                SELECT rel.* FROM T_TPM_REL_COMPUTER_SERVICE rel,T_TPM_PLAT_SETTING plat WHERE plat.F_PLAT_ID=rel.F_PLAT_ID AND plat.F_PLAT_ID=:F_PLAT_ID;
                ";
            // The mappers are listed in the same order as the two SELECT statements: the first
            // copies platform columns onto the instance, the second adds one relation per row.
            var platSetting = LiteDB.ExecuteAndGetInstance(strsql, new[]
                  {
                      new RecordMapper<PlatSetting>(OnRecordMapper),
                      new RecordMapper<PlatSetting>(OnRelComputerMapper)
                  }, parameters =>
                  {
                      // Both statements share this one parameter, so the relations are limited to
                      // the requested platform.
                      parameters.AddWithValue(":F_PLAT_ID", platId);
                  }, null, Utility.GetDataSourceKey(platId), null);

            if (platSetting != null && platSetting.RelComputerService != null)
            {
                platSetting.RelComputerService.ForEach(relService =>
                {
                    // netType is passed through, so a cached entry holds relation data for that
                    // network type only.
                    relService.RelServiceNetType = RelServiceNetTypeDao.GetRelServiceNetTypeByServiceRelId(platId, relService.RelId, netType);
                });
            }

            // The entry uses absolute expiry, so it is reloaded after the fixed period however
            // often it is read.
            CacheManager<PlatSetting>.Instance.Set(platSettingKey, platSetting, 1d, ExpireType.Absolute);
            return platSetting;
        }
        static private void OnRelComputerMapper(IDataReader r, PlatSetting t)
        {
            t.RelComputerService.Add(new RelComputerService()
            {
                RelId = r.Get<string>("F_REL_ID"),
                PlatId = r.Get<int>("F_PLAT_ID"),
                ServiceId = r.Get<string>("F_SERVICE_ID"),
                ComputerId = r.Get<string>("F_COMPUTER_ID", ""),
                ListenPort = r.Get<int>("F_LISTEN_PORT"),
                IsOpen = r.Get<int>("F_IS_OPEN") == 1,
                RunStatus = (RunProcessedStatus)r.Get<int>("F_RUNSTATUS")
            });
        }

        private static void OnRecordMapper(IDataReader r, PlatSetting t)
        {
            t.CustomId = r.Get<int>("F_PLAT_ID");
            t.PlatCode = r.Get<string>("F_PLAT_CODE");
            t.PlatName = r.Get<string>("F_PLAT_NAME", "");
            t.IsSaasPlat = r.Get<int>("F_IS_SAAS") == 1;
            t.SaasPath = r.Get<string>("F_SAAS_PATH", "");
            t.PlatVersion = r.Get<string>("F_PLAT_VERSION");
            t.ConfigVersion = r.Get<string>("F_CONFIG_VERSION");
            t.DataSourceKey = r.Get<string>("F_DATA_SOURCE_KEY");
            // The stored integer is cast straight to DeployType with no check that it names a
            // defined member.
            t.DeployType = (DeployType)r.Get<int>("F_DEPLOY_TYPE");
        }
    }
}
