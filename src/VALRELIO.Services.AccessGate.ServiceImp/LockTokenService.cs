/*
 * Reads license data from an encryption-lock license server and caches it per platform id.
 * GetLockTokenInfo queries PlatLicense at a given address and parses the full license XML into a
 * LockToken holding modules and their extended attributes. On a cache miss, GetLockToken loads
 * from the configured lock server and writes PlatId and PlatCode to app settings. It then runs the
 * config check and platform install steps, and caches the token only if they succeed.
 * GetLockServerIp, ValidateAccount and ReFreshCurrentLockToken all build on GetLockToken.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.AccessGate.Api;
using System.Xml;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.LogTracker;
using System.Net.NetworkInformation;
using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.Common.SysConfig;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    /// <summary>
    /// 加密锁业务逻辑
    /// </summary>
    public class LockTokenService
    {
        /// <summary>
        /// 保存当前加密锁关联的企业信息
        /// </summary>
        static Dictionary<int, LockToken> LockToken = new Dictionary<int, LockToken>();

        /// <summary>
        /// Guards the loading section of GetLockToken. The first TryGetValue read happens outside
        /// this lock.
        /// </summary>
        private static object thislock = new object();
        /// <summary>
        /// 获取锁状态信息
        /// </summary>
        /// <returns></returns>
        public static LockToken GetLockTokenInfo(string ip)
        {
            // Empty input returns null without contacting any server. GetLockToken then returns
            // null and caches nothing.
            if (string.IsNullOrEmpty(ip))
            {
                return null;
            }
            LockToken lockToken = null;
            int status = -1;
            string LicenseXml = "";
            try
            {
                // The address is set on the shared PlatLicense instance before each query, so the
                // module lookup further down targets the same server.
                PlatLicense.Instance.LicenseServerAddress = ip;
                // status is used only in the error message when no XML comes back.
                status = PlatLicense.Instance.GetFullLicenseInfo(2052, out LicenseXml);//获取锁的全部信息
            }
            catch (Exception ex)
            {
                // Any failure from the license library is rethrown as LockTokenConnectException,
                // with the original exception kept as the inner exception.
                throw new LockTokenConnectException("获取加密锁信息失败(GetFullLicenseInfo)：" + ex.Message, ex);
            }

            if (!string.IsNullOrEmpty(LicenseXml))
            {
                uint lockId = PlatLicense.Instance.GetLicenseLockID(ip);//获得加密锁号
                // A lock id of 0 is treated as a failed read, even though license XML was
                // returned.
                if (lockId == 0)
                {
                    throw new LockTokenConnectException("获取加密锁信息失败，无法得到加密锁号，加密锁服务地址：" + ip);
                }
                //加载LicenseXML报文
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(LicenseXml);
                XmlElement root = xmlDoc.DocumentElement;//Element
                // Modules are read from the root's first child. Each module node must carry ID and
                // Name attributes, otherwise the attribute lookup yields null and .Value throws.
                XmlNode LicenseProductList = root.FirstChild;

                byte MajorVersion;
                string OrgNumber;//当前客户企业企业编号或平台Id

                // Product and module ids come from the ProductID and ModuleID appSettings and are
                // converted to ushort. A value that is not numeric or is out of range throws.
                PlatLicense.Instance.GetModuleLicenseData(Convert.ToUInt16(System.Web.Configuration.WebConfigurationManager.AppSettings["ProductID"]),   //产品Id
                                                               Convert.ToUInt16(System.Web.Configuration.WebConfigurationManager.AppSettings["ModuleID"]),  //模块Id
                                                               out MajorVersion,   //版本信息
                                                               out OrgNumber);  //客户企业编码  

                // OrgNumber fills both PlatId and OrgNumber; for example, "1024" gives PlatId
                // 1024. KeyCode is the lock id written in decimal.
                lockToken = new LockToken() { Ip = ip, PlatId = Convert.ToInt32(OrgNumber), OrgNumber = Convert.ToInt32(OrgNumber), KeyCode = lockId.ToString() };

                foreach (XmlNode nod in LicenseProductList.ChildNodes)//每个具体模块
                {
                    ValrelioAuthModule m = new ValrelioAuthModule();
                    m.Id = nod.Attributes["ID"].Value;
                    m.Name = nod.Attributes["Name"].Value;

                    // Each child of a module becomes an ExtendAttr. The DataValue attribute is
                    // stored as Value, and all five attributes must be present.
                    if (nod.HasChildNodes)
                    {
                        foreach (XmlNode cnod in nod.ChildNodes)
                        {
                            ExtendAttr ea = new ExtendAttr();
                            ea.Id = cnod.Attributes["ID"].Value;
                            ea.Name = cnod.Attributes["Name"].Value;
                            ea.LicenseType = cnod.Attributes["LicenseType"].Value;
                            ea.TrialExpire = cnod.Attributes["TrialExpire"].Value;
                            ea.Value = cnod.Attributes["DataValue"].Value;
                            m.ExtendAttr.Add(ea);
                        }
                    }
                    lockToken.LicenseList.Add(m);
                }
            }
            else
            {
                // Reached when no license XML came back. The message includes the server address
                // and the return status.
                throw new LockTokenConnectException("获取加密锁信息失败，加密锁服务地址：" + ip + "，返回值：" + status.ToString());
            }

            return lockToken;
        }


        /// <summary>
        /// 根据企业Id找到其相关联的加密锁信息
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public static LockToken GetLockToken(int platId)
        {
            LockToken lt = null;
            // The cache key is the platId argument, but a missing token is always loaded from
            // ConfigConstString.LockServerIp. The result is stored under the requested platId.
            if (!LockToken.TryGetValue(platId, out lt))
            {
                lock (thislock)
                {
                    if (lt == null)
                    {
                        lt = LockTokenService.GetLockTokenInfo(ConfigConstString.LockServerIp);
                    }
                    // Only tokens with a positive PlatId update settings and can be cached. Any
                    // other token is returned uncached, so the next call loads it again.
                    if (lt != null && lt.PlatId > 0)
                    {
                        SysConfigManager.Instance.AppSetting("PlatId", lt.PlatId.ToString());

                        if (!string.IsNullOrEmpty(lt.PlatCode))
                        {
                            SysConfigManager.Instance.AppSetting("PlatCode", lt.PlatCode);
                        }

                        // Add sits inside the try, so a failure in CheckConfig or either install
                        // step leaves the token uncached but still returned, and the next call
                        // repeats the load.
                        try
                        {
                            //检查权限
                            SystemResourceProvider.Instance.CheckConfig();
                            SaasPlatSettingProvider.Instance.InstallAndIntPlatId(lt.PlatId);
                            SaasPlatSettingProvider.Instance.InstallAndIntLoclServerIp(lt.PlatId,
                                                                                       ConfigConstString.LockServerIp);

                            LockToken.Add(platId, lt);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return lt;
        }

        /// <summary>
        /// Clears the cached tokens for every platform, not only platId, then reloads and caches
        /// the one for platId.
        /// </summary>
        public static void ReFreshCurrentLockToken(int platId, string lockServerIp)
        {
            LockToken.Clear();
            GetLockToken(platId);
        }

        /// <summary>
        /// FormsAuthentication returns the MD5 digest as uppercase hex. ValidateAccount compares
        /// the stored PassWord against this exact string.
        /// </summary>
        public static string Md5(string str)
        {
            return System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5");
        }
        /// <summary>
        /// 获取加密锁服务Ip
        /// </summary>
        /// <param name="platId"></param>
        /// <returns></returns>
        public static string GetLockServerIp(int platId)
        {
            // Yields null when GetLockToken returns null, for example when the configured lock
            // server ip is empty.
            LockToken lockToken = GetLockToken(platId);
            if (lockToken == null)
            {
                return null;
            }
            return lockToken.Ip;
        }
        /// <summary>
        /// 找出平台上加密锁服务IP列表
        /// </summary>
        /// <returns></returns>
        public static List<string> GetLockServerIpList(int platId)
        {
            return new List<string>() { "192.168.1.11", "127.0.0.1" };
        }
        /// <summary>
        /// 加密锁修改密码
        /// </summary>
        /// <param name="newPassword"></param>
        public static bool ModifyPassWord(int platId, string oldpassword, string newPassword)
        {
            return false;
        }
        /// <summary>
        /// 验证账户密码是否正确
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool ValidateAccount(int platId, string ip, string password)
        {
            // The ip is compared to the cached server ip ignoring case. A null server ip never
            // matches and leads to AccountException, while a null ip argument throws
            // NullReferenceException.
            if (ip.Equals(GetLockServerIp(platId), StringComparison.CurrentCultureIgnoreCase))
            {
                // A second GetLockToken call is served from the cache if the first call cached the
                // token.
                return GetLockToken(platId).PassWord == Md5(password);
            }
            else
            {
                throw new AccountException("加密锁服务Ip不正确");
            }
        }
        /// <summary>
        /// 连接加密锁
        /// </summary>
        /// <returns></returns>
        public static bool ConnectToLockTokenServer(string ip)
        {
            // Checks reachability only, by ping. Any status other than Success is logged and
            // thrown as an exception, and nothing is opened on the server.
            ArgumentHelper.AssertNotEmpty(ip, "ip");

            var result = Utility.Ping(ip);

            if (result != IPStatus.Success)
            {
                LoggingWrapper.Write(LogLevel.Error, "Ping网络地址" + ip + "失败:" + result + ",可参阅http://msdn.microsoft.com/zh-cn/library/system.net.networkinformation.ipstatus.aspx",
                    null, 2);
                throw new Exception("链接失败:" + result);
            }
            return true;
        }

        public static bool GetProductOrModuleLicensed(int? productId, int? moduleId)
        {
            // A null product id counts as licensed without consulting LicenseReader. A null module
            // id is passed on as -1.
            if (productId == null)
            {
                return true;
            }
            return LicenseReader.Instance.GetProductOrModuleLicensed(productId.Value, (moduleId == null ? -1 : moduleId.Value));
        }
    }
}
