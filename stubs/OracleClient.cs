// Stand-in for an Oracle client: no Oracle data provider for net48 is served here.
// Open tries the listener address over TCP; no table space can be confirmed, since no Oracle server speaks to it.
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
