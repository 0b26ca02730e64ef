using System;

namespace Ixledor.Library
{
    public static class OS
    {
        /// <summary>
        /// Whether this is Windows NT 6.0 (Vista) or later.
        /// </summary>
        public static bool IsAtLeastVista()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
        }
    }
}
