/*
 * Loads an application's business config file as a bare list of data sources and writes the whole
 * list back after each add or replace.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    /// <summary>
    /// 应用的业务配置文件中的数据源
    /// </summary>
    public class ValrelioAppDataSource
    {
        private readonly string _path;

        public ValrelioAppDataSource(string path)
        {
            _path = path;
            // A missing file gives an empty list; the first AddOrUpdateByName then creates the
            // file at this path.
            DataSourceList = File.Exists(path)
                ? Xml.XmlDeserialize<List<DataSource>>(Xml.ShareReadFileXml(path, null).OuterXml)
                : new List<DataSource>();
        }

        public List<DataSource> DataSourceList { get; private set; }

        /// <summary>
        /// 增加或按名称替换数据源并写回配置文件
        /// </summary>
        public void AddOrUpdateByName(DataSource dataSource)
        {
            // A case-insensitive name match removes all existing entries with that name before the
            // new one is appended, so each name appears once.
            DataSourceList.RemoveAll(a => string.Equals(a.Name, dataSource.Name, StringComparison.OrdinalIgnoreCase));
            DataSourceList.Add(dataSource);
            File.WriteAllText(_path, Xml.SerializeToXmlStr(DataSourceList, true));
        }
    }
}
