// Stand-in for the NDIS filter driver's API (ndisapi.dll and its kernel driver), which cannot run
// here. The driver has the adapters of the text file named by the environment variable
// NDISAPI_ADAPTERS, read at each OpenFilterDriver; without that file it is not installed. One
// adapter a line, fields split on '|':
//   medium|adapter name|friendly name|MAC|RAS link IPv4 addresses separated by spaces
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace NdisapiSpace
{
    public enum NdisMedium : uint
    {
        NdisMedium802_3 = 0,
        NdisMediumWan = 3,
        NdisMediumWanPPPoE = 0x100
    }

    public struct TCP_AdapterList
    {
        public uint m_nAdapterCount;
        public byte[] m_szAdapterNameList;
        public IntPtr[] m_nAdapterHandle;
        public uint[] m_nAdapterMediumList;
        public byte[] m_czCurrentAddress;
    }

    public struct ADAPTER_MODE
    {
        public IntPtr hAdapterHandle;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAS_LINK_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] LocalAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
        public byte[] ProtocolBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAS_LINKS
    {
        public uint nNumberOfLinks;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public RAS_LINK_INFO[] RasLinks;
    }

    public static class Ndisapi
    {
        private class Adapter
        {
            public uint Medium;
            public string Name;
            public string FriendlyName;
            public byte[] Mac;
            public string[] Links;
        }

        private static List<Adapter> adapters;

        public static IntPtr OpenFilterDriver(string driverName)
        {
            string path = Environment.GetEnvironmentVariable("NDISAPI_ADAPTERS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                adapters = null;
                return IntPtr.Zero;
            }
            adapters = File.ReadAllLines(path)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('|'))
                .Select(f => new Adapter
                {
                    Medium = (uint)(NdisMedium)Enum.Parse(typeof(NdisMedium), f[0]),
                    Name = f[1],
                    FriendlyName = f[2],
                    Mac = f[3].Split(':', '-').Select(b => Convert.ToByte(b, 16)).ToArray(),
                    Links = f[4].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                }).ToList();
            return new IntPtr(1);
        }

        public static bool IsDriverLoaded(IntPtr handle)
        {
            return handle != IntPtr.Zero && adapters != null;
        }

        /// <summary>
        /// This stub does nothing with the handle, while the real ndisapi call closes the driver
        /// handle it is given.
        /// </summary>
        public static void CloseFilterDriver(IntPtr handle)
        {
        }

        /// <summary>
        /// Always 0 in this stub, while the real call returns the MTU decrement the driver is set
        /// to.
        /// </summary>
        public static int GetMTUDecrement()
        {
            return 0;
        }

        public static int GetAdaptersStartupMode()
        {
            return 0;
        }

        public static bool GetTcpipBoundAdaptersInfo(IntPtr handle, ref TCP_AdapterList list)
        {
            if (!IsDriverLoaded(handle))
                return false;
            list.m_nAdapterCount = (uint)adapters.Count;
            list.m_szAdapterNameList = new byte[32 * 256];
            list.m_nAdapterHandle = new IntPtr[32];
            list.m_nAdapterMediumList = new uint[32];
            list.m_czCurrentAddress = new byte[32 * 6];
            for (int i = 0; i < adapters.Count && i < 32; i++)
            {
                byte[] name = Encoding.Default.GetBytes(adapters[i].Name);
                Array.Copy(name, 0, list.m_szAdapterNameList, i * 256, Math.Min(name.Length, 255));
                list.m_nAdapterHandle[i] = new IntPtr(i + 1);
                list.m_nAdapterMediumList[i] = adapters[i].Medium;
                Array.Copy(adapters[i].Mac, 0, list.m_czCurrentAddress, i * 6, 6);
            }
            return true;
        }

        /// <summary>
        /// This stub ignores the name bytes, platformId and majorVersion and returns the friendly
        /// name from the adapters file of adapter offset / 256. The real call converts the internal
        /// adapter name found at that offset.
        /// </summary>
        public static string ConvertAdapterName(byte[] names, int offset, uint platformId, uint majorVersion)
        {
            return adapters[offset / 256].FriendlyName;
        }

        /// <summary>
        /// This stub always reports flags 0 and ignores which adapter is asked for, while the real
        /// call reads that adapter's mode from the driver.
        /// </summary>
        public static bool GetAdapterMode(IntPtr handle, ref ADAPTER_MODE mode)
        {
            mode.dwFlags = 0;
            return IsDriverLoaded(handle);
        }

        /// <summary>
        /// Writes one link per listed address into the buffer, the address at the ProtocolBuffer
        /// offset that belongs to this Windows major version.
        /// </summary>
        public static bool GetRasLinks(IntPtr handle, IntPtr adapterHandle, IntPtr buffer)
        {
            int index = adapterHandle.ToInt32() - 1;
            if (!IsDriverLoaded(handle) || index < 0 || index >= adapters.Count)
                return false;
            int major = Win32APISPace.OSVERSIONINFO.GetVersion().dwMajorVersion;
            int offset = major == 4 ? 4 : major < 6 ? 8 : 584;
            var links = new RAS_LINKS { RasLinks = new RAS_LINK_INFO[256] };
            string[] addresses = adapters[index].Links;
            links.nNumberOfLinks = (uint)addresses.Length;
            for (int j = 0; j < 256; j++)
            {
                links.RasLinks[j].LocalAddress = new byte[6];
                links.RasLinks[j].ProtocolBuffer = new byte[2048];
                if (j >= addresses.Length)
                    continue;
                Array.Copy(adapters[index].Mac, links.RasLinks[j].LocalAddress, 6);
                IPAddress.Parse(addresses[j]).GetAddressBytes().CopyTo(links.RasLinks[j].ProtocolBuffer, offset);
            }
            Marshal.StructureToPtr(links, buffer, false);
            return true;
        }
    }
}
