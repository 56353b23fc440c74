using System;

namespace LorveTra
{
    public static class CvEnvironment
    {
        /// <summary>
        /// The operating system's name and version, such as "Microsoft Windows NT 10.0.17763.0".
        /// </summary>
        public static string GetOSVersionString()
        {
            return Environment.OSVersion.VersionString;
        }
    }
}
