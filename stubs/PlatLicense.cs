// VALRELIO 加密锁许可服务及其许可读取器的替身：此处无法获得许可服务。
// 始终拒绝：没有许可报文，锁号为 0，任何产品或模块均未许可。没有任何密钥、配置或测试能通过它。
namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// 加密锁许可服务客户端（替身：始终拒绝）
    /// </summary>
    public sealed class PlatLicense
    {
        /// <summary>
        /// 无法连接加密锁服务时的返回值
        /// </summary>
        public const int ServerUnavailable = -1;

        private static readonly PlatLicense instance = new PlatLicense();

        private PlatLicense()
        {
        }

        public static PlatLicense Instance
        {
            get { return instance; }
        }

        public string LicenseServerAddress { get; set; }

        /// <summary>
        /// 读取锁的全部许可信息：始终没有许可报文
        /// </summary>
        public int GetFullLicenseInfo(int languageId, out string licenseXml)
        {
            licenseXml = null;
            return ServerUnavailable;
        }

        /// <summary>
        /// 加密锁号：始终为 0（无锁）
        /// </summary>
        public uint GetLicenseLockID(string serverAddress)
        {
            return 0;
        }

        /// <summary>
        /// 模块许可数据：始终没有
        /// </summary>
        public int GetModuleLicenseData(ushort productId, ushort moduleId, out byte majorVersion, out string orgNumber)
        {
            majorVersion = 0;
            orgNumber = null;
            return ServerUnavailable;
        }
    }

    /// <summary>
    /// 产品/模块许可读取（替身：始终未许可）
    /// </summary>
    public sealed class LicenseReader
    {
        private static readonly LicenseReader instance = new LicenseReader();

        private LicenseReader()
        {
        }

        public static LicenseReader Instance
        {
            get { return instance; }
        }

        public bool GetProductOrModuleLicensed(int productId, int moduleId)
        {
            return false;
        }
    }
}
