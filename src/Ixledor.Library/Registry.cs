using Microsoft.Win32;

namespace Ixledor.Library
{
    public static class Registry
    {
        /// <summary>
        /// Reads the DWORD value name under root\path; 0 when the key or the value is missing.
        /// </summary>
        public static int ReadDword(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                object value = key == null ? null : key.GetValue(name);
                return value is int ? (int)value : 0;
            }
        }
    }
}
