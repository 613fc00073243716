/*
 * Checks arguments and forwards each call to the static SaasPlatSettingDao, through one eagerly
 * created shared instance that holds no state of its own. Plat ids must lie in 1..Int32.MaxValue,
 * and names or codes must pass AssertNotEmpty, before the DAO is reached; the list call has no
 * check. The entry and utility code shown use it to resolve plats by id, by code or from the full
 * list.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Services.AccessGate.ServiceInterface;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using VALRELIO.Services.AccessGate.ServiceInterface.Exceptions;
using VALRELIO.Services.AccessGate.ServiceImp.Persistence;
using VALRELIO.Services.AccessGate.Common;

namespace VALRELIO.Services.AccessGate.ServiceImp
{
    public sealed class SaasPlatSettingProvider : ISaasPlatSettingProvider
    {
        /// <summary>
        /// 单体模式唯一实例
        /// </summary>
        private static readonly SaasPlatSettingProvider instance = new SaasPlatSettingProvider();

        /// <summary>
        /// 简易入口服务
        /// </summary>
        private SaasPlatSettingProvider()
        {

        }

        /// <summary>
        /// 服务请求入口分发器静态实例
        /// </summary>
        public static SaasPlatSettingProvider Instance
        {
            get
            {
                return instance;
            }
        }


        public void InstallAndIntPlatId(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, Int32.MaxValue);
            SaasPlatSettingDao.InstallAndIntPlatId(platId);
        }

        /// <summary>
        /// Only platId is checked; ip goes to the DAO as given.
        /// </summary>
        public void InstallAndIntLoclServerIp(int platId, string ip)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, Int32.MaxValue);
            SaasPlatSettingDao.InstallAndIntLoclServerIp(platId, ip);
        }

        public PlatSetting GetPlatSetting(int platId)
        {
            ArgumentHelper.AssertInRange("platId", platId, 1, Int32.MaxValue);
            return SaasPlatSettingDao.GetPlatSetting(platId);
        }

        public PlatSetting GetPlatSettingByName(string platName)
        {
            ArgumentHelper.AssertNotEmpty(platName, "platName");
            return SaasPlatSettingDao.GetPlatSettingByName(platName);
        }

        /// <summary>
        /// Of the two overloads, this one passes netType on to the DAO, while the next calls the
        /// DAO overload without it.
        /// </summary>
        public PlatSetting GetPlatSettingByCode(string platCode, int? netType)
        {
            ArgumentHelper.AssertNotEmpty(platCode, "platCode");
            return SaasPlatSettingDao.GetPlatSettingByCode(platCode, netType);
        }

        public PlatSetting GetPlatSettingByCode(string platCode)
        {
            ArgumentHelper.AssertNotEmpty(platCode, "platCode");
            return SaasPlatSettingDao.GetPlatSettingByCode(platCode);
        }

        /// <summary>
        /// Takes no arguments and does no checks; the list is returned as the DAO gives it.
        /// </summary>
        public List<PlatSetting> ListPlatSetting()
        {
            return SaasPlatSettingDao.ListPlatSetting();
        }
    }
}
