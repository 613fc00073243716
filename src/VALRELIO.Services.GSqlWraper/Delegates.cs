/*
 * Declares the callbacks a data layer uses to fill objects from rows and to put parameters into
 * commands, plus IDataReader helpers that read a column by name as a typed value. Get finds the
 * column's ordinal, then ConvertTo maps null or DBNull to the given default and converts any other
 * value to T.
 */
using System;
using System.Data;
using System.Data.Common;

namespace VALRELIO.Services.GSqlWraper
{
    /// <summary>
    /// 记录映射：把当前行的数据填入实例
    /// </summary>
    public delegate void RecordMapper<T>(IDataReader record, T instance);

    /// <summary>
    /// 参数映射：向命令添加参数
    /// </summary>
    public delegate void ParameterMapper(IParameterSet parameters);

    /// <summary>
    /// 输出参数映射：命令执行后读取参数
    /// </summary>
    public delegate void OutputParameterMapper(DbParameterCollection parameters);

    /// <summary>
    /// 命令参数集合
    /// </summary>
    public interface IParameterSet
    {
        void AddWithValue(string name, object value);
    }

    /// <summary>
    /// IDataReader 取值扩展
    /// </summary>
    public static class GSqlExtend
    {
        public static T Get<T>(this IDataReader record, string name)
        {
            return Get(record, name, default(T));
        }

        /// <summary>
        /// 读取列值，DBNull 时返回默认值
        /// </summary>
        public static T Get<T>(this IDataReader record, string name, T defaultValue)
        {
            return ConvertTo(record[record.GetOrdinal(name)], defaultValue);
        }

        /// <summary>
        /// 把数据库值转换为 T（含可空类型与枚举），null/DBNull 时返回默认值
        /// </summary>
        internal static T ConvertTo<T>(object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            // Nullable targets convert to their underlying type. For example, reading bigint 5 as
            // int? runs Convert.ChangeType(5L, typeof(int)), giving 5. Enums go through
            // Enum.ToObject, so a stored 2 becomes the member whose value is 2.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type));
        }
    }
}
