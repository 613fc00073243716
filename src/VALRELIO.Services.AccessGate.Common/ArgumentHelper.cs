/*
 * Small argument checks that each throw an ArgumentException type, an enum-to-int helper, and a
 * generic id/name pair.
 */
using System;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// 参数校验
    /// </summary>
    public static class ArgumentHelper
    {
        public static void AssertInRange(string argumentName, int value, int minValue, int maxValue)
        {
            // Both bounds are inclusive: with 1 and 10, the values 1 and 10 pass, while 0 and 11
            // throw.
            if (value < minValue || value > maxValue)
            {
                throw new ArgumentOutOfRangeException(argumentName, value, string.Format("必须在 {0} 与 {1} 之间", minValue, maxValue));
            }
        }

        public static void AssertNotEmpty(string value, string argumentName)
        {
            // Only null and "" fail; strings that contain only whitespace pass.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("不能为空", argumentName);
            }
        }

        public static void AssertIsTrue(bool condition, string message)
        {
            if (!condition)
            {
                throw new ArgumentException(message);
            }
        }

        public static void AssertValuesNotNull(params object[] values)
        {
            // Throws when any element is null, and always names the parameter "values" rather than
            // the argument that was null.
            if (Array.Exists(values, a => a == null))
            {
                throw new ArgumentNullException("values");
            }
        }
    }

    /// <summary>
    /// 枚举扩展
    /// </summary>
    public static class EnumExtend
    {
        public static int ToInt(this Enum value)
        {
            // Returns the enum's numeric value; for example, StatusBehave.Down gives 2.
            return Convert.ToInt32(value);
        }
    }

    /// <summary>
    /// 标识/名称对
    /// </summary>
    public class dr<TId, TName>
    {
        public dr(TId id, TName name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Id and Name are fixed by the constructor and cannot change afterwards.
        /// </summary>
        public TId Id { get; private set; }

        public TName Name { get; private set; }
    }
}
