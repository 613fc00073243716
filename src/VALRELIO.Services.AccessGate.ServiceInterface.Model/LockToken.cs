/*
 * Describes one lock token as reached through an IP: platform identity and credentials, the
 * server-count limit, and a list of licensed modules, each with its own extended attributes.
 */
using System.Collections.Generic;

namespace VALRELIO.Services.AccessGate.ServiceInterface.Model
{
    /// <summary>
    /// 加密锁信息
    /// </summary>
    public class LockToken
    {
        public string Ip { get; set; }
        public int PlatId { get; set; }
        public int OrgNumber { get; set; }
        public string KeyCode { get; set; }
        public string PlatCode { get; set; }
        public string PassWord { get; set; }
        /// <summary>
        /// 许可的服务器数，0 表示不限
        /// </summary>
        public int SupportServerCount { get; set; }
        /// <summary>
        /// Starts empty, so a token with no modules still has a list that can be iterated.
        /// </summary>
        public List<ValrelioAuthModule> LicenseList { get; set; } = new List<ValrelioAuthModule>();
    }

    /// <summary>
    /// 加密锁授权的模块
    /// </summary>
    public class ValrelioAuthModule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<ExtendAttr> ExtendAttr { get; set; } = new List<ExtendAttr>();
    }

    /// <summary>
    /// 授权模块的扩展属性
    /// </summary>
    public class ExtendAttr
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string LicenseType { get; set; }
        /// <summary>
        /// Kept as a string; nothing here parses it into a date.
        /// </summary>
        public string TrialExpire { get; set; }
        public string Value { get; set; }
    }
}
