// Stand-in for Windows' version call (kernel32's GetVersionEx), which cannot run here: the version
// is taken from Environment.OSVersion.
using System;

namespace Win32APISPace
{
    public struct OSVERSIONINFO
    {
        public int dwPlatformId;
        public int dwMajorVersion;
        public int dwMinorVersion;

        public static OSVERSIONINFO GetVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            return new OSVERSIONINFO
            {
                dwPlatformId = (int)os.Platform,
                dwMajorVersion = os.Version.Major,
                dwMinorVersion = os.Version.Minor
            };
        }
    }
}
