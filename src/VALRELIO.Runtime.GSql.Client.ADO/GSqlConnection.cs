using System.Data.Common;

namespace VALRELIO.Runtime.GSql.Client.ADO
{
    /// <summary>
    /// 调用方已打开的数据库连接，交给 LiteDB 在其上执行命令（LiteDB 不关闭它）
    /// </summary>
    public class GSqlConnection
    {
        public GSqlConnection(DbConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// ADO.NET 连接
        /// </summary>
        public DbConnection Connection { get; private set; }
    }
}
