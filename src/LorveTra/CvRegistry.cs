using Microsoft.Win32;

namespace LorveTra
{
    /// <summary>
    /// Opens the product's keys under HKEY_LOCAL_MACHINE\SOFTWARE for reading.
    /// </summary>
    public static class CvRegistry
    {
        private const string SOFTWARE_ROOT = "SOFTWARE";

        /// <summary>
        /// "Galaxy\Instance001\EventManager" opens HKEY_LOCAL_MACHINE\SOFTWARE\Galaxy\Instance001\EventManager.
        /// Returns null when the key does not exist.
        /// </summary>
        public static CvRegistryKey OpenKey(string path)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SOFTWARE_ROOT + "\\" + path);
            return (key == null) ? null : new CvRegistryKey(key);
        }
    }
}
