/*
 * Reads and writes named string values under a subkey of a registry root.
 */
using Microsoft.Win32;

namespace Tools
{
    public class RegistryHelper
    {
        /// <summary>
        /// Creates the subkey when it is absent; false when the write fails.
        /// </summary>
        public static bool createValue(RegistryKey root, string path, string name, string value)
        {
            try {
                using (RegistryKey key = root.CreateSubKey(path)) {
                    key.SetValue(name, value);
                }
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Null when the subkey or the value is absent.
        /// </summary>
        public static object getValue(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path)) {
                if (key == null) {
                    return null;
                }
                return key.GetValue(name);
            }
        }
    }
}
