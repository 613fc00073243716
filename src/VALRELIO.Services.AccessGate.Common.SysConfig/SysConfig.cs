/*
 * Declares the object model that XmlSerializer maps to and from the product configuration file: a
 * root holding the lock-server address, name/value app settings, the data service's data sources
 * and the installed apps. Simple values on DataSource, Property and ValrelioApp are stored as XML
 * attributes, while lists become child elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    /// <summary>
    /// 产品配置文件（ValrelioInstallPath\ValrelioConfigFileName）的内容
    /// </summary>
    public class SysConfig
    {
        public string LockServerAddress { get; set; }

        /// <summary>
        /// Collections start as empty lists, so a new SysConfig, used when no file exists, can be
        /// searched and appended to without null checks.
        /// </summary>
        public List<Property> AppSettings { get; set; } = new List<Property>();

        public DataService DataService { get; set; } = new DataService();

        public List<ValrelioApp> Apps { get; set; } = new List<ValrelioApp>();
    }

    /// <summary>
    /// 数据服务：已配置的数据源
    /// </summary>
    public class DataService
    {
        public List<DataSource> DataSources { get; set; } = new List<DataSource>();

        /// <summary>
        /// 名为 default 的默认数据源
        /// </summary>
        [XmlIgnore]
        public DataSource Default
        {
            // Matches case-insensitively, so "Default" or "DEFAULT" also counts; the first such
            // entry wins and null means none. Because it is XmlIgnore, it is computed on each read
            // and never written to the file.
            get { return DataSources.FirstOrDefault(a => string.Equals(a.Name, "default", StringComparison.OrdinalIgnoreCase)); }
        }
    }

    /// <summary>
    /// 数据源
    /// </summary>
    public class DataSource
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public string ProviderName { get; set; }

        /// <summary>
        /// Serialized by enum member name, so a file holding a name that is not a member fails to
        /// deserialize.
        /// </summary>
        [XmlAttribute]
        public DatabaseType DatabaseType { get; set; }

        public List<Property> Properties { get; set; } = new List<Property>();

        /// <summary>
        /// 读取连接属性（DataBaseConstStr 中的名称）
        /// </summary>
        public string GetPropertyValue(string name)
        {
            // Uses an exact, case-sensitive name match and returns the first value found, or null
            // when the name is absent.
            return Properties.Where(a => a.Name == name).Select(a => a.Value).FirstOrDefault();
        }
    }

    /// <summary>
    /// 名称/值属性
    /// </summary>
    public class Property
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }

    /// <summary>
    /// 本机安装的 Valrelio 应用
    /// </summary>
    public class ValrelioApp
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string InstallPath { get; set; }

        [XmlAttribute]
        public string BizPath { get; set; }

        [XmlAttribute]
        public string BizConfigPath { get; set; }
    }

    /// <summary>
    /// 数据库类型（PostgreSql 为本环境的替代库）
    /// </summary>
    public enum DatabaseType
    {
        SqlServer,
        Oracle,
        PostgreSql
    }
}
