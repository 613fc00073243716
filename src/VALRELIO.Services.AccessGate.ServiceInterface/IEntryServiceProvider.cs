/*
 * Routing contract for gateway entries. The two Process methods resolve a platform by code or by
 * id and return the EntryBase root, whose four derived types carry the kind-specific fields. Tag
 * requests answer with a PlatInfo, and the network type travels as a nullable int.
 */
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;

namespace VALRELIO.Services.AccessGate.ServiceInterface
{
    /// <summary>
    /// 服务请求入口分发及服务路由
    /// </summary>
    public interface IEntryServiceProvider
    {
        void ClearCache();
        void SetupAccessGateCache(int platId);
        List<string> EntryRequestTypeStrList();
        bool IsEntryRequestTag(string tag);
        EntryBase ProcessEntryServiceStrByCode(string platCode, string[] otherInfo, int? netType);
        EntryBase ProcessEntryServiceStrById(int platId, string[] otherInfo, int? netType);
        string ProsessServiceNameForServiceUrl(int platId, string serviceName, int? netType);
        PlatInfo ProsessTagService(int platId, string tag, int? netType);
    }
}
