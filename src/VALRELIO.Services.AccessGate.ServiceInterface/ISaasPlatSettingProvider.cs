/*
 * Platform settings lookup: one PlatSetting can be found by id, name or code, and the code
 * overload accepts an optional network type. ListPlatSetting returns them all.
 */
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceInterface
{
    /// <summary>
    /// SaaS 平台配置服务
    /// </summary>
    public interface ISaasPlatSettingProvider
    {
        void InstallAndIntPlatId(int platId);
        void InstallAndIntLoclServerIp(int platId, string ip);
        PlatSetting GetPlatSetting(int platId);
        PlatSetting GetPlatSettingByName(string platName);
        PlatSetting GetPlatSettingByCode(string platCode, int? netType);
        PlatSetting GetPlatSettingByCode(string platCode);
        List<PlatSetting> ListPlatSetting();
    }
}
