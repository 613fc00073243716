/*
 * Builds product version reports by reading entries from a ProductMap.config XML file and
 * comparing them with rows in T_TPM_PRODUCT and T_TPM_PRODUCT_UPDATES. GetVersionInfo walks the
 * file and, for each product code, calls HasUpdateRecordByCode and GetXmlVersionInfoService
 * against the data source that platId picks. GetDBVersionList separately returns a product's
 * version with its whole update history. The two database readers cache their XmlVersionInfo
 * results in CacheManager, while the update check queries on every call.
 */
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.GSqlWraper;
using System;
using System.Data;
using System.IO;
using System.Xml;

namespace VALRELIO.Services.AccessGate.ServiceImp.Persistence
{
    internal class ProductDao
    {
        /// <summary>
        /// 获取xml配置的dn的版本信息
        /// </summary>
        /// <param name="strCode"></param>
        /// <param name="platId"></param>
        /// <returns></returns>
        public static XmlVersionInfo GetXmlVersionInfoService(string strCode, int platId)
        {
            // This key ends with an underscore and GetDBVersionList builds its key from the same
            // parts without one, so plat 3 and code "A1" give "3_A1_" here and "3_A1" there,
            // keeping the two shapes of XmlVersionInfo apart in one cache.
            string cacheXmlVersion = string.Format("{0}_{1}_", platId, strCode);
            XmlVersionInfo xmlVersion = CacheManager<XmlVersionInfo>.Instance.Get(cacheXmlVersion);
            if (xmlVersion != null)
            {
                return xmlVersion;
            }

            // Joins the product to its update rows and keeps the newest by F_UPDATE_TIME, giving
            // the current version and the latest update version; a product with no update row
            // produces no joined row.
            xmlVersion = LiteDB.ExecuteAndGetInstance<XmlVersionInfo>("SELECT TOP 1 a.F_VERSION,b.F_UPDATE_VERSION FROM T_TPM_PRODUCT AS a JOIN T_TPM_PRODUCT_UPDATES AS b On a.F_CODE=b.F_PRODUCT_CODE WHERE F_CODE=:F_CODE ORDER BY F_UPDATE_TIME DESC",
                                                                OnDNVersionMappers,
                                                                a => { a.AddWithValue(":F_CODE", strCode); },
                                                                null,
                                                                Utility.GetDataSourceKey(platId)
                                                                );
            CacheManager<XmlVersionInfo>.Instance.Set(cacheXmlVersion, xmlVersion, 1, ExpireType.Now);
            return xmlVersion;
        }
        /// <summary>
        /// XmlVersion的Mapper
        /// </summary>
        /// <param name="r"></param>
        /// <param name="t"></param>
        static void OnDNVersionMappers(IDataReader r, XmlVersionInfo t)
        {
            t.Version = r.Get<string>("F_VERSION");
            t.NewVersion = r.Get<string>("F_UPDATE_VERSION");
        }
        /// <summary>
        /// 获取产品管理工具中的版本信息
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public static VersionInfo GetVersionInfo(int platId)
        {
            //获取根目录的上两层目录
            string sPath = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Parent.FullName;
            // The file is looked up two directories above the application base directory, and
            // XmlDocument.Load throws if it is not there.
            string path = Path.Combine(sPath, "ProductMap.config");
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement xe = doc.DocumentElement;
            VersionInfo vi = new VersionInfo();
            // Each child node becomes one XmlVersionInfo; ID, Name, Code, Version and
            // LastUpdateVersion are read outside the try block, so every node must carry them, and
            // ID must parse as an integer.
            foreach (XmlNode node in xe.ChildNodes)
            {
                XmlVersionInfo xv = new XmlVersionInfo();
                xv.ID = Convert.ToInt32(node.Attributes["ID"].Value);
                xv.Name = node.Attributes["Name"].Value;
                xv.Code = node.Attributes["Code"].Value;
                xv.Version = node.Attributes["Version"].Value;
                xv.NewVersion = node.Attributes["LastUpdateVersion"].Value;
                // This check goes to the database for every node, without using the cache.
                xv.Flage = HasUpdateRecordByCode(node.Attributes["Code"].Value, platId);
                // A missing or unparseable LastUpdateTime lands in the catch and leaves an empty
                // string; a valid one is cut to its short date form in the current culture.
                try
                {
                    if (node.Attributes["LastUpdateTime"].Value != "" && node.Attributes["LastUpdateTime"].Value != null)
                    {
                        xv.UpdateTime = Convert.ToDateTime(node.Attributes["LastUpdateTime"].Value).ToShortDateString();
                    }
                }
                catch
                {
                    xv.UpdateTime = "";
                }
                XmlVersionInfo dbVersion = GetXmlVersionInfoService(node.Attributes["Code"].Value, platId);
                if (dbVersion != null)
                {
                    // A difference in either version adds one DBVersionInfo holding the database
                    // values, e.g. file 2.1/2.1.3 against database 2.1/2.1.4 adds DBVersion 2.1
                    // and LastVersion 2.1.4; matching values add nothing.
                    if (dbVersion.Version != node.Attributes["Version"].Value || dbVersion.NewVersion != node.Attributes["LastUpdateVersion"].Value)
                    {
                        DBVersionInfo dbv = new DBVersionInfo();
                        dbv.DBVersion = dbVersion.Version;
                        dbv.LastVersion = dbVersion.NewVersion;
                        xv.VersionList.Add(dbv);
                    }
                }
                vi.XmlVersionList.Add(xv);
            }
            return vi;
        }

        /// <summary>
        /// 获取数据库对相应产品的更新版本列表
        /// </summary>
        /// <param name="platId"></param>
        /// <param name="strCode"></param>
        /// <returns></returns>
        public static XmlVersionInfo GetDBVersionList(int platId, string strCode)
        {
            string cacheXmlV = string.Format("{0}_{1}", platId, strCode);
            XmlVersionInfo vi = CacheManager<XmlVersionInfo>.Instance.Get(cacheXmlV);
            if (vi != null)
            {
                return vi;
            }
            // The first result set is the product row, the second all its update rows; the code is
            // bound twice because each statement names its own parameter.
            string sqlStr = @"SELECT * From T_TPM_PRODUCT where F_CODE=:F_CODE;

                Select * From T_TPM_PRODUCT_UPDATES Where F_PRODUCT_CODE=:F_PRODUCT_CODE
                ";
            vi = LiteDB.ExecuteAndGetInstance(sqlStr,
    new RecordMapper<XmlVersionInfo>[]{
                    new RecordMapper<XmlVersionInfo>(OnXmlVersionMappers),
                    new RecordMapper<XmlVersionInfo>((r,t)=>{
                        // Each update row appends one entry with its version and time, leaving
                        // DBVersion unset.
                        t.VersionList.Add(new DBVersionInfo(){
                            LastVersion=r.Get<string>("F_UPDATE_VERSION"),
                            LastUpdateDate=r.Get<DateTime>("F_UPDATE_TIME")
                        });
                    })
                    },
                a => { a.AddWithValue(":F_CODE", strCode); a.AddWithValue(":F_PRODUCT_CODE", strCode); }
                , default(OutputParameterMapper), Utility.GetDataSourceKey(platId), default(GSqlConnection));
            CacheManager<XmlVersionInfo>.Instance.Set(cacheXmlV, vi, 1, ExpireType.Now);
            return vi;
        }
        /// <summary>
        /// 更新产品信息版本号的Mapper
        /// </summary>
        /// <param name="r"></param>
        /// <param name="t"></param>
        static void OnXmlVersionMappers(IDataReader r, XmlVersionInfo t)
        {
            t.Version = r.Get<string>("F_VERSION");
        }
        /// <summary>
        /// 根据产品Code判断是否存在更新
        /// </summary>
        /// <param name="strCode"></param>
        /// <returns></returns>
        public static bool HasUpdateRecordByCode(string strCode, int platId)
        {
            bool b = false;
            // A null or empty code returns false without querying.
            if (strCode != null && strCode != "")
            {
                // TOP 1 has no ORDER BY, so one unspecified update row is read; the result is true
                // only when the returned version is neither null nor empty.
                string str = LiteDB.ExecuteScalar<string>("SELECT TOP 1 F_UPDATE_VERSION FROM T_TPM_PRODUCT_UPDATES WHERE F_PRODUCT_CODE=:F_PRODUCT_CODE", a => { a.AddWithValue(":F_PRODUCT_CODE", strCode); }, null, Utility.GetDataSourceKey(platId));
                if (str != null && str != "")
                {
                    b = true;
                }
            }
            return b;
        }
    }
}
