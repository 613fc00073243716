/*
 * Holds the product configuration as one in-memory SysConfig, loaded when the singleton is first
 * used, and rewrites the whole file after each saved change. Reads of app settings, edits to the
 * setting or data-source lists, and serialization in Save all take one shared static lock within
 * this process. Other processes see a change only once Save has written the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    /// <summary>
    /// 产品配置文件的读写
    /// </summary>
    public class SysConfigManager
    {
        private static readonly object thisLock = new object();
        private static readonly SysConfigManager instance = new SysConfigManager();

        private readonly string _path;
        private readonly SysConfig _config;

        private SysConfigManager()
        {
            // The install path and file name come from the application's own config file, not from
            // this class, so building the path does not re-enter the singleton that is still under
            // construction.
            _path = Path.Combine(ConfigConstString.ValrelioInstallPath, ConfigConstString.ValrelioConfigFileName);
            // With no file yet, an empty config is used and the first Save creates the file.
            _config = File.Exists(_path) ? Xml.XmlDeserialize<SysConfig>(Xml.ShareReadFileXml(_path, null).OuterXml) : new SysConfig();
        }

        public static SysConfigManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// 是否已配置默认数据源，Value 为说明
        /// </summary>
        public KeyValuePair<bool, string> IsInstalledDefaultDataService
        {
            get
            {
                return DataService.Default == null
                    ? new KeyValuePair<bool, string>(false, "配置文件中没有默认数据源(default):" + _path)
                    : new KeyValuePair<bool, string>(true, "");
            }
        }

        public DataService DataService
        {
            get { return _config.DataService; }
        }

        public List<ValrelioApp> Apps
        {
            get { return _config.Apps; }
        }

        /// <summary>
        /// 加密锁服务地址
        /// </summary>
        public string LockServerAddress
        {
            get { return _config.LockServerAddress; }
            set
            {
                _config.LockServerAddress = value;
                Save();
            }
        }

        /// <summary>
        /// 读取配置项
        /// </summary>
        public string AppSetting(string key)
        {
            lock (thisLock)
            {
                return _config.AppSettings.Where(a => a.Name == key).Select(a => a.Value).FirstOrDefault();
            }
        }

        /// <summary>
        /// 写入配置项并保存
        /// </summary>
        public void AppSetting(string key, string value)
        {
            SetAppSetting(key, value, true);
        }

        internal void SetAppSetting(string key, string value, bool save)
        {
            lock (thisLock)
            {
                // Removing every entry with the key before adding keeps at most one entry per key;
                // the updated entry moves to the end of the list.
                _config.AppSettings.RemoveAll(a => a.Name == key);
                _config.AppSettings.Add(new Property { Name = key, Value = value });
            }
            // Save runs after the lock is released and takes the lock again itself. With save
            // false, the change stays in memory until any later Save writes the whole config,
            // including it.
            if (save) Save();
        }

        /// <summary>
        /// 增加或按名称替换数据源并保存
        /// </summary>
        public void ModifyDataBase(DataSource dataSource)
        {
            lock (thisLock)
            {
                // Names compare case-insensitively, so a source named "DEFAULT" replaces one named
                // "default".
                DataService.DataSources.RemoveAll(a => string.Equals(a.Name, dataSource.Name, StringComparison.OrdinalIgnoreCase));
                DataService.DataSources.Add(dataSource);
            }
            Save();
        }

        /// <summary>
        /// 数据库类型对应的 ADO.NET 提供程序名称
        /// </summary>
        public static string GetSqlProvider(DatabaseType databaseType)
        {
            switch (databaseType)
            {
                case DatabaseType.SqlServer:
                    return "System.Data.SqlClient";
                case DatabaseType.Oracle:
                    return "Oracle.ManagedDataAccess.Client";
                // Every type other than SqlServer and Oracle, currently only PostgreSql, maps to
                // Npgsql.
                default:
                    return "Npgsql";
            }
        }

        private void Save()
        {
            lock (thisLock)
            {
                // Serializes the full config with indentation and no XML declaration, replacing
                // the file's whole content.
                File.WriteAllText(_path, Xml.SerializeToXmlStr(_config, true));
            }
        }
    }
}
