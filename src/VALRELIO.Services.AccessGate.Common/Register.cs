/*
 * Reads subkey names and values under a fixed subkey of HKEY_LOCAL_MACHINE. Each call opens the
 * key read-only and closes it before returning.
 */
using Microsoft.Win32;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// 注册表根
    /// </summary>
    public enum RegDomain
    {
        LocalMachine
    }

    /// <summary>
    /// 读取某注册表项下的子项与值
    /// </summary>
    public class Register
    {
        private readonly string _subKey;

        public Register(string subKey, RegDomain domain)
        {
            _subKey = subKey;
        }

        private RegistryKey Open(string path)
        {
            // Paths are relative to the subkey given to the constructor, joined with a backslash.
            return Registry.LocalMachine.OpenSubKey(_subKey + "\\" + path);
        }

        /// <summary>
        /// 子项名称，项不存在时为 null
        /// </summary>
        public string[] GetSubKeyNames(string path)
        {
            using (RegistryKey key = Open(path))
            {
                // Null, not an empty array, when the key does not exist.
                return key == null ? null : key.GetSubKeyNames();
            }
        }

        public object ReadRegeditKey(string name, string path)
        {
            using (RegistryKey key = Open(path))
            {
                // Null when either the key or the named value does not exist.
                return key == null ? null : key.GetValue(name);
            }
        }
    }
}
