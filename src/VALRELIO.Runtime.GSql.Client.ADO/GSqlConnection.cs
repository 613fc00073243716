namespace VALRELIO.Runtime.GSql.Client.ADO
{
    /// <summary>
    /// GSql 客户端连接（DAO 均传 default(GSqlConnection)，LiteDB 按数据源名称自行打开连接）
    /// </summary>
    public class GSqlConnection
    {
    }
}
