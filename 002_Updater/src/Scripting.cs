using Microsoft.Win32;

namespace Updater
{
    public static class Scripting
    {
        /// <summary>
        /// The value under HKEY_LOCAL_MACHINE\keyName: defaultValue when the key has no such
        /// value, null when the key is missing.
        /// </summary>
        public static object GetRegLocalMachineValue(string keyName, string valueName, object defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                return key == null ? null : key.GetValue(valueName, defaultValue);
            }
        }
    }
}
