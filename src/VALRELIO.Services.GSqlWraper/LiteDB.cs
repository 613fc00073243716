/*
 * Runs parameterized SQL against a named data source from the system configuration. Each public
 * query method hands Execute a delegate that reads the command. Execute opens a fresh connection,
 * rewrites the SQL for the target database, binds parameters through ParameterSet, optionally
 * wraps the call in a local transaction, and disposes everything before returning. SQL names its
 * parameters as :NAME, and only names found in the text can be bound. No connection is kept
 * between calls. TestConnect uses the same connection factory without reading the configuration.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Transactions;
using Npgsql;
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.AccessGate.Common.SysConfig.ConfigValue;

namespace VALRELIO.Services.GSqlWraper
{
    /// <summary>
    /// 轻量数据访问：按数据源名称（default 或 SaaS 平台的数据源）执行 :NAME 参数化 SQL
    /// </summary>
    public static class LiteDB
    {
        /// <summary>
        /// Matches :NAME only when the colon follows neither a word character nor another colon, so
        /// a::int casts and text like 12:30 stay untouched; in WHERE ID = :ID the match yields ID.
        /// </summary>
        private static readonly Regex ParameterPattern = new Regex(@"(?<![:\w]):(\w+)");
        /// <summary>
        /// For PostgreSQL, SELECT TOP 5 A FROM T; becomes SELECT A FROM T LIMIT 5; the lazy body
        /// stops at the first semicolon or the end of the text, and the match ignores case.
        /// </summary>
        private static readonly Regex TopPattern = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+([^;]*?)\s*(;|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// 执行命令，返回影响行数
        /// </summary>
        public static int ExecuteNonQuery(string sql, ParameterMapper parameterMapper = null, bool inTransaction = false,
            OutputParameterMapper outputParameterMapper = null, string dataSourceName = null, GSqlConnection connection = null)
        {
            // This is the only entry point that passes inTransaction through; the other readers
            // always run without a local transaction.
            return Execute(sql, parameterMapper, dataSourceName, inTransaction, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// 执行命令，返回第一行第一列
        /// </summary>
        public static T ExecuteScalar<T>(string sql, ParameterMapper parameterMapper = null,
            OutputParameterMapper outputParameterMapper = null, string dataSourceName = null, GSqlConnection connection = null)
        {
            // The raw scalar, which may be null or DBNull, goes to GSqlExtend.ConvertTo together
            // with default(T).
            return Execute(sql, parameterMapper, dataSourceName, false,
                cmd => GSqlExtend.ConvertTo(cmd.ExecuteScalar(), default(T)));
        }

        /// <summary>
        /// Wraps the single mapper in an array, so only the first row of the first result set is
        /// mapped, and extra rows and result sets are left unread.
        /// </summary>
        public static T ExecuteAndGetInstance<T>(string sql, RecordMapper<T> recordMapper, ParameterMapper parameterMapper = null,
            OutputParameterMapper outputParameterMapper = null, string dataSourceName = null, GSqlConnection connection = null) where T : new()
        {
            return ExecuteAndGetInstance(sql, new[] { recordMapper }, parameterMapper, outputParameterMapper, dataSourceName, connection);
        }

        /// <summary>
        /// 第一个映射由结果集0的首行填充实例（无行返回 null），第 i 个映射处理结果集 i 的每一行
        /// </summary>
        public static T ExecuteAndGetInstance<T>(string sql, RecordMapper<T>[] recordMappers, ParameterMapper parameterMapper = null,
            OutputParameterMapper outputParameterMapper = null, string dataSourceName = null, GSqlConnection connection = null) where T : new()
        {
            return Execute(sql, parameterMapper, dataSourceName, false, cmd =>
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // An empty first result set returns default(T), which is null for reference
                    // types, and no later mapper runs.
                    if (!reader.Read()) return default(T);
                    T instance = new T();
                    recordMappers[0](reader, instance);
                    // Stops at whichever runs out first: with three mappers and two result sets,
                    // mapper 2 never runs, and with one mapper every later result set is skipped.
                    for (int i = 1; i < recordMappers.Length && reader.NextResult(); i++)
                    {
                        while (reader.Read()) recordMappers[i](reader, instance);
                    }
                    return instance;
                }
            });
        }

        /// <summary>
        /// 每一行映射为一个实例
        /// </summary>
        public static List<T> ExecuteAndGetInstanceList<T>(string sql, RecordMapper<T> recordMapper, ParameterMapper parameterMapper = null,
            OutputParameterMapper outputParameterMapper = null, string dataSourceName = null, GSqlConnection connection = null) where T : new()
        {
            return Execute(sql, parameterMapper, dataSourceName, false, cmd =>
            {
                // No rows give an empty list, never null.
                var list = new List<T>();
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T instance = new T();
                        recordMapper(reader, instance);
                        list.Add(instance);
                    }
                }
                return list;
            });
        }

        /// <summary>
        /// 测试数据库连接，失败时抛出提供程序的异常
        /// </summary>
        public static void TestConnect(string providerName, DatabaseType databaseType, string dataSource, string initialCatalog, string userId, string password)
        {
            // An empty providerName falls back to the provider mapped from databaseType.
            using (DbConnection conn = CreateConnection(string.IsNullOrEmpty(providerName) ? SysConfigManager.GetSqlProvider(databaseType) : providerName,
                dataSource, initialCatalog, userId, password))
            {
                conn.Open();
            }
        }

        private static DbConnection CreateConnection(string providerName, string dataSource, string initialCatalog, string userId, string password)
        {
            var builder = new DbConnectionStringBuilder();
            // The builder quotes values that contain separators such as a semicolon, so a password
            // with one stays a single value; null parts become empty strings.
            builder["Server"] = dataSource ?? "";
            builder["Database"] = initialCatalog ?? "";
            builder["User Id"] = userId ?? "";
            builder["Password"] = password ?? "";
            // The provider name is matched only against the configured names for PostgreSQL and
            // SQL Server; any other name throws NotSupportedException.
            if (providerName == SysConfigManager.GetSqlProvider(DatabaseType.PostgreSql)) return new NpgsqlConnection(builder.ConnectionString);
            if (providerName == SysConfigManager.GetSqlProvider(DatabaseType.SqlServer)) return new SqlConnection(builder.ConnectionString);
            throw new NotSupportedException("不支持的数据库提供程序:" + providerName);
        }

        private static DbConnection OpenDataSource(string dataSourceName)
        {
            // A null or empty name means the data source called default; the lookup ignores case
            // and takes the first match.
            string name = string.IsNullOrEmpty(dataSourceName) ? "default" : dataSourceName;
            DataSource source = SysConfigManager.Instance.DataService.DataSources
                .FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (source == null)
            {
                throw new ArgumentException("未配置数据源:" + name, "dataSourceName");
            }
            // Returns the connection unopened; Execute opens it.
            return CreateConnection(string.IsNullOrEmpty(source.ProviderName) ? SysConfigManager.GetSqlProvider(source.DatabaseType) : source.ProviderName,
                source.GetPropertyValue(DataBaseConstStr.DATASOURCE), source.GetPropertyValue(DataBaseConstStr.INITIALCATALOG),
                source.GetPropertyValue(DataBaseConstStr.USERID), source.GetPropertyValue(DataBaseConstStr.PASSWORD));
        }

        private static TResult Execute<TResult>(string sql, ParameterMapper parameterMapper, string dataSourceName, bool inTransaction,
            Func<DbCommand, TResult> run)
        {
            using (DbConnection conn = OpenDataSource(dataSourceName))
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The TOP rewrite runs before parameter renaming and only for Npgsql
                    // connections; SQL Server keeps TOP as written.
                    if (conn is NpgsqlConnection)
                    {
                        sql = TopPattern.Replace(sql, "SELECT $2 LIMIT $1$3");
                    }
                    // Records each parameter name found in the SQL. The comparer ignores case and
                    // the stored value keeps the SQL's spelling, so binding id finds :ID and names
                    // the parameter ID.
                    var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    cmd.CommandText = ParameterPattern.Replace(sql, m =>
                    {
                        names[m.Groups[1].Value] = m.Groups[1].Value;
                        return "@" + m.Groups[1].Value;
                    });
                    // Binding goes through the names gathered above, so a mapper that adds a name
                    // absent from the SQL is skipped without error.
                    if (parameterMapper != null) parameterMapper(new ParameterSet(cmd, names));
                    // A local transaction starts only when one is asked for and no ambient
                    // System.Transactions scope exists; inside such a scope no local transaction
                    // is started.
                    if (inTransaction && Transaction.Current == null) cmd.Transaction = conn.BeginTransaction();
                    TResult result = run(cmd);
                    // Commit runs only after run returns; if run throws, the connection is
                    // disposed with the local transaction still uncommitted.
                    if (cmd.Transaction != null) cmd.Transaction.Commit();
                    return result;
                }
            }
        }

        /// <summary>
        /// 只加入 SQL 中出现的参数，重复加入时以最后一次为准，null 作为 DBNull 传递
        /// </summary>
        private class ParameterSet : IParameterSet
        {
            private readonly DbCommand _command;
            private readonly Dictionary<string, string> _names;

            public ParameterSet(DbCommand command, Dictionary<string, string> names)
            {
                _command = command;
                _names = names;
            }

            public void AddWithValue(string name, object value)
            {
                string sqlName;
                // Leading : and @ are stripped, so :ID, @ID and ID bind the same parameter;
                // unknown names return without adding anything.
                if (!_names.TryGetValue(name.TrimStart(':', '@'), out sqlName)) return;
                if (_command.Parameters.Contains(sqlName)) _command.Parameters.RemoveAt(sqlName);
                DbParameter parameter = _command.CreateParameter();
                parameter.ParameterName = sqlName;
                parameter.Value = value ?? DBNull.Value;
                _command.Parameters.Add(parameter);
            }
        }
    }
}
