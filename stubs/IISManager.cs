// IIS（Windows 网站宿主）的替身：此处无法获得 IIS。
// 只在内存中保存各网站的状态，不启动也不停止任何网站服务器。
using System.Collections.Generic;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// IIS 网站状态
    /// </summary>
    public enum IISStatus
    {
        Stopped,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused,
        Started
    }

    /// <summary>
    /// IIS 网站管理（替身：状态保存在内存中）
    /// </summary>
    public sealed class IISManager
    {
        private static readonly IISManager instance = new IISManager();
        private readonly Dictionary<string, IISStatus> _sites = new Dictionary<string, IISStatus>();

        private IISManager()
        {
        }

        public static IISManager Instance
        {
            get { return instance; }
        }

        public void Start(string siteName)
        {
            lock (_sites) _sites[siteName] = IISStatus.Started;
        }

        public void Stop(string siteName)
        {
            lock (_sites) _sites[siteName] = IISStatus.Stopped;
        }

        /// <summary>
        /// 网站状态，未启动过的网站为 Stopped
        /// </summary>
        public IISStatus Status(string siteName)
        {
            IISStatus status;
            lock (_sites) return _sites.TryGetValue(siteName, out status) ? status : IISStatus.Stopped;
        }

        /// <summary>
        /// 重置 IIS：所有网站停止后重新启动
        /// </summary>
        public void ResetIIS()
        {
            lock (_sites)
            {
                foreach (string site in new List<string>(_sites.Keys)) _sites[site] = IISStatus.Started;
            }
        }
    }
}
