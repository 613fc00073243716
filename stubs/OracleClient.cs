// Oracle 客户端的替身：此处没有适用于 net48 的 Oracle 数据提供程序。
// Open 以 TCP 连接监听地址；没有 Oracle 服务器应答，因此无法确认表空间。
using System;
using System.Net.Sockets;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// Oracle 连接（替身：只检查监听地址）
    /// </summary>
    public class OracleClient : IDisposable
    {
        private const int DefaultListenerPort = 1521;
        private readonly string _address;
        private TcpClient _client;

        public OracleClient(string dataSource, string userId, string password, string address, string tableSpaceName)
        {
            _address = address;
        }

        /// <summary>
        /// 连接监听地址（host 或 host:port），无应答时抛出异常
        /// </summary>
        public void Open()
        {
            string[] parts = (_address ?? "").Split(':');
            try
            {
                _client = new TcpClient(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : DefaultListenerPort);
            }
            catch (SocketException ex)
            {
                throw new Exception("Oracle 监听地址无应答:" + _address + " " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 表空间是否存在：没有 Oracle 服务器可查询，始终为 false
        /// </summary>
        public bool CheckTableSpace(string tableSpaceName)
        {
            return false;
        }

        public void Dispose()
        {
            if (_client != null) _client.Close();
        }
    }
}
