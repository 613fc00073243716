using VALRELIO.Services.AccessGate.ServiceImp;
using Xunit;

namespace ServiceImp.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void PlatformSettingsReadBack()
        {
            Db.Reset();
            Db.Exec("INSERT INTO T_TPM_SAAS_PLAT_SETTING (F_PLAT_CODE, F_PLAT_ID, F_PLAT_NAME, F_IS_SAAS, F_DATA_SOURCE_KEY, F_DEPLOY_TYPE) VALUES ('p1', 1, 'Plat One', 0, 'default', 0)");
            Db.Exec("INSERT INTO T_TPM_PLAT_SETTING (F_PLAT_CODE, F_PLAT_ID, F_PLAT_NAME, F_IS_SAAS, F_DATA_SOURCE_KEY, F_DEPLOY_TYPE) VALUES ('p1', 1, 'Plat One', 0, 'default', 1)");
            Db.Exec("INSERT INTO T_TPM_REL_COMPUTER_SERVICE (F_REL_ID, F_PLAT_ID, F_SERVICE_ID, F_COMPUTER_ID, F_LISTEN_PORT, F_IS_OPEN, F_RUNSTATUS) VALUES ('r1', 1, 's1', 'c1', 80, 1, 1)");

            var saas = SaasPlatSettingProvider.Instance.GetPlatSettingByCode("p1");
            Assert.Equal(1, saas.CustomId);
            Assert.Equal("Plat One", saas.PlatName);

            var plat = PlatSettingProvider.Instance.GetPlatSetting(1, null);
            Assert.Equal("p1", plat.PlatCode);
            Assert.Single(plat.RelComputerService);
            Assert.Equal(80, plat.RelComputerService[0].ListenPort);
        }
    }
}
