/*
 * Defines the exception types the access-gate services throw for a missing platform or service,
 * bad or unsupported entry requests, lock-token and account failures, SaaS restrictions, and
 * database configuration or connection problems. Each derives directly from Exception and adds no
 * data of its own, so callers tell them apart by type and read any detail from Message.
 */
using System;

namespace VALRELIO.Services.AccessGate.ServiceInterface.Exceptions
{
    /// <summary>
    /// 未找到平台
    /// </summary>
    public class PlatNotFoundException : Exception
    {
        public PlatNotFoundException()
        {
        }

        public PlatNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 未找到服务或其服务器部署关联
    /// </summary>
    public class ServiceNotFoundException : Exception
    {
        public ServiceNotFoundException()
        {
        }

        public ServiceNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 入口服务请求参数不正确
    /// </summary>
    public class EntryArgumentException : Exception
    {
        /// <summary>
        /// Takes only a message, so every throw must describe what was wrong with the request.
        /// </summary>
        public EntryArgumentException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 不支持的入口服务标识
    /// </summary>
    public class EntryNotSupportedException : Exception
    {
        public EntryNotSupportedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 连接加密锁或读取加密锁信息失败
    /// </summary>
    public class LockTokenConnectException : Exception
    {
        public LockTokenConnectException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the original failure as InnerException, so its type and stack trace survive.
        /// </summary>
        public LockTokenConnectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// 帐套验证失败
    /// </summary>
    public class AccountException : Exception
    {
        public AccountException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// SaaS 系统不支持该操作
    /// </summary>
    public class PlatSaasException : Exception
    {
        /// <summary>
        /// Has only a parameterless constructor, so Message is always the runtime's default text
        /// for the type.
        /// </summary>
        public PlatSaasException()
        {
        }
    }

    /// <summary>
    /// 未设置加密锁服务地址
    /// </summary>
    public class LockNotSetTokenException : Exception
    {
        /// <summary>
        /// Likewise carries no custom message; the type alone tells the caller what failed.
        /// </summary>
        public LockNotSetTokenException()
        {
        }
    }

    /// <summary>
    /// 未配置默认数据库
    /// </summary>
    public class DataBaseNotConfigException : Exception
    {
        public DataBaseNotConfigException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 无法连接数据库
    /// </summary>
    public class DataBaseConnectException : Exception
    {
        public DataBaseConnectException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 操作检查未通过
    /// </summary>
    public class CheckOerateException : Exception
    {
        public CheckOerateException(string message)
            : base(message)
        {
        }
    }
}
