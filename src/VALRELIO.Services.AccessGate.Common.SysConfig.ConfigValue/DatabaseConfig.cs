/*
 * Gives a flat, settable view of a configured data source. The named connection properties are
 * pulled out of the source's property list into plain string properties, and the connection test
 * is handed to SystemResourceProvider with this object.
 */
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceImp;

namespace VALRELIO.Services.AccessGate.Common.SysConfig.ConfigValue
{
    /// <summary>
    /// 数据源连接属性名称
    /// </summary>
    public static class DataBaseConstStr
    {
        /// <summary>
        /// DataSource.GetPropertyValue matches these case-sensitively, so they must equal the
        /// stored Name attributes exactly.
        /// </summary>
        public const string DATASOURCE = "DataSource";
        public const string INITIALCATALOG = "InitialCatalog";
        public const string USERID = "UserID";
        public const string PASSWORD = "Password";
    }

    /// <summary>
    /// 数据库配置（数据源的平面视图）
    /// </summary>
    public class DatabaseConfig
    {
        /// <summary>
        /// Leaves every string null and DatabaseType at its first member, SqlServer, for callers
        /// that fill the fields themselves.
        /// </summary>
        public DatabaseConfig()
        {
        }

        public DatabaseConfig(DataSource dataSource)
        {
            ConfigName = dataSource.Name;
            Description = dataSource.Description;
            ProviderName = dataSource.ProviderName;
            DatabaseType = dataSource.DatabaseType;
            // A property missing from the source leaves the matching field null.
            DataSource = dataSource.GetPropertyValue(DataBaseConstStr.DATASOURCE);
            InitialCatalog = dataSource.GetPropertyValue(DataBaseConstStr.INITIALCATALOG);
            UserID = dataSource.GetPropertyValue(DataBaseConstStr.USERID);
            Password = dataSource.GetPropertyValue(DataBaseConstStr.PASSWORD);
        }

        public string ConfigName { get; set; }

        public string Description { get; set; }

        public string ProviderName { get; set; }

        public DatabaseType DatabaseType { get; set; }

        public string DataSource { get; set; }

        public string InitialCatalog { get; set; }

        public string UserID { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// 测试连接：Key 为是否可连接，Value 为原因
        /// </summary>
        public KeyValuePair<bool, string> GetStatus()
        {
            return SystemResourceProvider.Instance.GetDatabaseConnectStatus(this);
        }
    }
}
