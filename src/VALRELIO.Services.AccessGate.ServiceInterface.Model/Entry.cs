/*
 * Request and response shapes for the entry gateway. EntryBase carries the platform id and network
 * type shared by the four request kinds, and each subclass adds only what its kind needs: URL
 * parameters plus a target service name, a tag, or nothing. PlatInfo answers a tag request with
 * platform versions, the update server and a flat list of Service addresses.
 */
using System.Collections.Generic;

namespace VALRELIO.Services.AccessGate.ServiceInterface.Model
{
    /// <summary>
    /// 入口服务基类
    /// </summary>
    public class EntryBase
    {
        public int PlatId { get; set; }
        public string NetType { get; set; }
    }

    /// <summary>
    /// Web 请求入口
    /// </summary>
    public class EntryWeb : EntryBase
    {
        /// <summary>
        /// The list starts empty, so a new instance never exposes a null list unless a caller
        /// assigns one.
        /// </summary>
        public List<string> UrlParams { get; set; } = new List<string>();
        public string WebServiceName { get; set; }
    }

    /// <summary>
    /// Url 请求入口（重定向到指定服务）
    /// </summary>
    public class EntryUrl : EntryBase
    {
        public List<string> UrlParams { get; set; } = new List<string>();
        public string RedirectServiceName { get; set; }
    }

    /// <summary>
    /// Tag 请求入口
    /// </summary>
    public class EntryTag : EntryBase
    {
        public string Tag { get; set; }
    }

    /// <summary>
    /// website 与 corehost 通讯交互入口
    /// </summary>
    public class EntryWs : EntryBase
    {
    }

    /// <summary>
    /// Tag 请求返回的平台信息
    /// </summary>
    public class PlatInfo
    {
        public int CustomId { get; set; }
        public string Name { get; set; }
        public string PlatVer { get; set; }
        public string ConfigVer { get; set; }
        public string Deploy { get; set; }
        public UpdateServer UpdateServer { get; set; }
        public List<Service> Services { get; set; } = new List<Service>();
    }

    /// <summary>
    /// PC 客户端更新服务地址
    /// </summary>
    public class UpdateServer
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Port { get; set; }
    }

    /// <summary>
    /// 平台信息中的服务地址
    /// </summary>
    public class Service
    {
        /// <summary>
        /// There is no parameterless constructor, so every Service is created with its Code set;
        /// Code can still be changed afterwards.
        /// </summary>
        public Service(string code)
        {
            Code = code;
        }

        public string Code { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Port { get; set; }
    }
}
