using Microsoft.Win32;

namespace LorveTra
{
    /// <summary>
    /// An open registry key whose values are read as strings; a DWORD 3 reads as "3".
    /// </summary>
    public class CvRegistryKey
    {
        private readonly RegistryKey key;

        internal CvRegistryKey(RegistryKey key)
        {
            this.key = key;
        }

        /// <summary>
        /// Returns null when the value does not exist.
        /// </summary>
        public string GetValue(string name)
        {
            object value = key.GetValue(name);
            return (value == null) ? null : value.ToString();
        }

        public string GetValue(string name, string defaultValue)
        {
            return GetValue(name) ?? defaultValue;
        }
    }
}
