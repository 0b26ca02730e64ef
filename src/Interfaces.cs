/*
 * Builds a snapshot of the machine's network adapters from three sources: the managed
 * NetworkInterface list, the native Wi-Fi client's interfaces, and the TCP/IP-bound adapter list
 * read through a filter driver handle. GetInterfaceList walks each driver-reported adapter.
 * Non-WAN media give one InterfaceData each, enriched from the managed interface with the same
 * GUID; WAN and PPPoE media give one entry per RAS link, matched to a managed interface by IP
 * address. A second pass then revises State for LAN, ETHERNET and WIFI entries. Failures in any
 * source are caught and logged, so the method returns whatever entries it built, possibly none.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NativeWifi;
using Ixledor.Library;
using Microsoft.Win32;
using log4net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Ixledor.Library.Network.Adapter;
using NdisapiSpace;

namespace Ixledor.NAT
{
    /// <summary>
    /// Holds the serializable types that describe an interface and the static routine that fills
    /// them; the logger below is shared by all of its methods.
    /// </summary>
    public class Interfaces
    {
        #region type declarations
        /// <summary>
        /// Base for per-type extra data; the KnownType attributes let a data-contract serializer
        /// round-trip a derived instance stored in a field typed as this base class, as ExtraData
        /// is.
        /// </summary>
        [DataContract]
        [Obfuscation(Exclude = false, Feature = "xml serializable")]
        [KnownType(typeof(WirelessInterfaceInformation))]
        [KnownType(typeof(EthernetInterfaceInformation))]
        public class InterfaceInformation
        {
            [DataMember]
            public bool Restricted;

            [DataMember]
            public InterfaceSpecialType SpecialType;
        }

        [DataContract]
        [Obfuscation(Exclude = false, Feature = "xml serializable")]
        public class WirelessInterfaceInformation : InterfaceInformation
        {
            /// <summary>
            /// Filled from the Wi-Fi client's channel only on Vista or later, and only for entries
            /// typed WIFI.
            /// </summary>
            [DataMember]
            public int Channel;
        }

        [DataContract]
        [Obfuscation(Exclude = false, Feature = "xml serializable")]
        public class EthernetInterfaceInformation : InterfaceInformation
        {
        }

        /// <summary>
        /// NONE is 0, so a newly created InterfaceInformation reads NONE without any assignment.
        /// </summary>
        [DataContract]
        [Obfuscation(Exclude = false, Feature = "xml serializable")]
        public enum InterfaceSpecialType : uint
        {
            [EnumMember]
            NONE=0,

        };

        /// <summary>
        /// GetInterfaceList assigns ENABLED, DISCONNECTED, HARDDISABLED and SOFTDISABLED; ERROR is
        /// 0 and so is the value of a State that was never assigned.
        /// </summary>
        [DataContract]
        [Obfuscation(Exclude = false, Feature = "xml serializable")]
        public enum InterfaceState : byte
        {
            [EnumMember]
            ERROR = 0,

            [EnumMember]
            HARDDISABLED = 1,

            [EnumMember]
            SOFTDISABLED = 2,

            [EnumMember]
            DISCONNECTED = 3,
            
            [EnumMember]
            ENABLED = 4
        };


        /// <summary>
        /// The driver pass assigns ETHERNET, LAN, WIFI and ETHER_WAN to non-WAN adapters and WAN or
        /// PPIP to RAS links; LAN is 0 and so is the default.
        /// </summary>
        [DataContract]
        [Obfuscation(Exclude = false, Feature = "xml serializable")]
        public enum InterfaceType : byte
        {
            [EnumMember]
            LAN = 0,

            [EnumMember]
            WIFI = 1,

            [EnumMember]
            ETHER_WAN = 2,

            [EnumMember]
            WAN = 3,

            [EnumMember]
            PPIP = 4,

            [EnumMember]
            PLUGIN = 5,

            [EnumMember]
            ETHERNET = 6
        };

        /// <summary>
        /// One entry per non-WAN adapter or per RAS link of a WAN adapter, as produced by
        /// GetInterfaceList.
        /// </summary>
        [DataContract]
        [Obfuscation(Exclude = false, Feature = "xml serializable")]
        public class InterfaceData
        {
            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public string Guid { get; set; }

            /// <summary>
            /// Taken from Information.getIndexForGuid and cast to uint.
            /// </summary>
            [DataMember]
            public uint Index { get; set; }

            [DataMember]
            public string Mac { get; set; }

            /// <summary>
            /// Set to null, not left empty, when a non-WAN adapter has no address; for RAS links it
            /// holds the dotted address read from the link.
            /// </summary>
            [DataMember]
            public string Ip { get; set; }

            [DataMember]
            public InterfaceType Type { get; set; }

            /// <summary>
            /// NetworkInterface.Speed divided by 1024, or -1 when no managed interface matched; for
            /// example 100,000,000 gives 97656.25.
            /// </summary>
            [DataMember]
            public double Speed { get; set; }

            /// <summary>
            /// True only when the matched managed interface is Up and Information.HasInternet
            /// returns true for the GUID.
            /// </summary>
            [DataMember]
            public Boolean hasInternet { get; set; }

            [DataMember]
            public InterfaceState State { get; set; }

            /// <summary>
            /// Replaced with a WirelessInterfaceInformation for Wi-Fi entries on Vista or later;
            /// otherwise stays the base instance made by the constructor.
            /// </summary>
            [DataMember]
            public InterfaceInformation ExtraData { get; set; }

            /// <summary>
            /// Gives string members empty values and a base ExtraData so no member starts null;
            /// Type, State and Speed keep their zero defaults (LAN, ERROR, 0).
            /// </summary>
            public InterfaceData()
            {
                Name = "";
                Guid = "";
                Ip = "";
                Mac = "";
                ExtraData = new InterfaceInformation();
                Index = 0;
            }
        };

        /// <summary>
        /// Shared by every logging call in this class.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(Interfaces));
        #endregion

        #region member functions

        /// <summary>
        /// reads ethernet interfaces from the drivers at the time of calling
        /// </summary>
        /// <returns>a list of all ethernet interfaces</returns>
        public static List<InterfaceData> GetInterfaceList()
        {
            // If enumeration throws, an empty array is used, so every later GUID or IP match
            // simply finds nothing and defaults stay in place.
            NetworkInterface[] nics;
            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception)
            {
                nics = new NetworkInterface[0];
            }

            // If creating the client or reading its interfaces throws, an empty array is used and
            // the Wi-Fi state pass below changes nothing.
            WlanClient.WlanInterface[] wlanList;
            try
            {
                //do any tcp/ip adapters
                WlanClient wlan = new WlanClient();
                wlanList = wlan.Interfaces;
            }
            catch (Exception)
            {
                wlanList = new WlanClient.WlanInterface[0];
            }

            var infs = new List<InterfaceData>();

            try
            {
                // The OS version feeds both the adapter-name conversion and the choice of byte
                // offsets for RAS link addresses.
                Win32APISPace.OSVERSIONINFO OSVersion = Win32APISPace.OSVERSIONINFO.GetVersion();
                int mtuDecrement = Ndisapi.GetMTUDecrement();
                int startupmode = Ndisapi.GetAdaptersStartupMode();
                // The handle is checked with IsDriverLoaded before any adapter query and closed
                // after all adapters are read.
                IntPtr handle = Ndisapi.OpenFilterDriver("CNNCTFY2");

                NdisapiSpace.TCP_AdapterList AdList = new NdisapiSpace.TCP_AdapterList();
                GCHandle pinAdList = GCHandle.Alloc(AdList);

                if (Ndisapi.IsDriverLoaded(handle))
                {
                    //do physical ethernet adapters
                    Boolean success = Ndisapi.GetTcpipBoundAdaptersInfo(handle, ref AdList);
                    if (success) //returns if there are any adapters bound on TCP/IP, and writes the adapter count and handles to the AdList structure
                    {
                        // A count of 32 or more is only logged; the loop below stops at 32
                        // regardless.
                        if (AdList.m_nAdapterCount >= 32)
                            log.Fatal("More adapters returned than possible!!!!");

                        if (AdList.m_nAdapterCount == 0)
                        {
                            log.Debug("AdList.m_nAdapterCount=" + AdList.m_nAdapterCount);
                            log.Fatal("No adapters were found");
                        }

                        // Each adapter owns a 256-byte slot in the name list and a 6-byte slot in
                        // the address list; adapter 2, for example, uses name bytes 512 to 767 and
                        // MAC bytes 12 to 17.
                        for (int i = 0; i < AdList.m_nAdapterCount && i < 32; i++)
                        {
                            try{
                                // The slot is decoded with the system default code page and may
                                // carry trailing NULs, which FirstPart removes below.
                                string winpkName = System.Text.Encoding.Default.GetString(AdList.m_szAdapterNameList, i * 256, 256);
                                // This converted name is the entry's Name unless a managed
                                // interface match later replaces it.
                                string friendlyName = Ndisapi.ConvertAdapterName(AdList.m_szAdapterNameList, i * 256, (uint)OSVersion.dwPlatformId, (uint)OSVersion.dwMajorVersion);

                                ADAPTER_MODE Mode = new ADAPTER_MODE();
                                Mode.hAdapterHandle = AdList.m_nAdapterHandle[i];
                                Ndisapi.GetAdapterMode(handle, ref Mode);

                                // Cuts the raw slot at its first NUL so the backslash search below
                                // sees only the adapter name.
                                String InstNameToService = FirstPart(winpkName);

                                // WAN-medium and PPPoE adapters can carry several RAS links, so
                                // they are read through GetRasLinks and produce one entry per link;
                                // every other medium produces exactly one entry.
                                if (AdList.m_nAdapterMediumList[i] != (uint)NdisapiSpace.NdisMedium.NdisMediumWan
                                    && AdList.m_nAdapterMediumList[i] != (uint)NdisapiSpace.NdisMedium.NdisMediumWanPPPoE)
                                {
                                    try
                                    {
                                        InterfaceData inf = new InterfaceData();
                                        inf.Name = friendlyName;
                                        // Keeps the text after the last backslash, for example
                                        // "\DEVICE\{X}" gives "{X}"; with no backslash LastIndexOf
                                        // is -1, so the whole string is kept.
                                        inf.Guid = InstNameToService.Substring(InstNameToService.LastIndexOf("\\") + 1);
                                        inf.Index = (uint)Information.getIndexForGuid(inf.Guid);
                                        // Six bytes formatted as uppercase two-digit hex pairs
                                        // joined by colons, for example bytes 0, 27, 255 give
                                        // "00:1B:FF" at the start.
                                        inf.Mac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", AdList.m_czCurrentAddress[i * 6], AdList.m_czCurrentAddress[i * 6 + 1], AdList.m_czCurrentAddress[i * 6 + 2], AdList.m_czCurrentAddress[i * 6 + 3], AdList.m_czCurrentAddress[i * 6 + 4], AdList.m_czCurrentAddress[i * 6 + 5]);
                                        inf.Type = InterfaceType.ETHERNET; 
                                        // Only the first returned address is kept.
                                        string[] ipList = Information.GetIpForGuid(inf.Guid);
                                        if (ipList.Length == 0)
                                            inf.Ip = null;
                                        else
                                            inf.Ip = ipList[0];
                                        inf.Speed = -1;
                                        // The first managed interface whose Id matches the GUID
                                        // supplies speed, internet flag, type and name; with no
                                        // match the entry keeps Speed -1, hasInternet false, Type
                                        // ETHERNET and the driver's friendly name.
                                        foreach (NetworkInterface network in nics)
                                        {
                                            if (Comparators.CompareGuidStrings(network.Id, inf.Guid))
                                            {
                                                inf.Speed = network.Speed / 1024.0;

                                                if (network.OperationalStatus == OperationalStatus.Up)
                                                {
                                                    if (Information.HasInternet(inf.Guid))
                                                        inf.hasInternet = true;
                                                    else
                                                        inf.hasInternet = false;
                                                }
                                                else
                                                    inf.hasInternet = false;



                                                //detect type from windows registry code of wics
                                                int nMediaSubType = Ixledor.Library.Registry.ReadDword(Microsoft.Win32.Registry.LocalMachine, 
                                                                          @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}" +
                                                                          @"\" + inf.Guid.ToUpper() + @"\Connection", @"MediaSubType");
                                                // MediaSubType 1 gives LAN, 2 gives WIFI, 9 gives
                                                // ETHER_WAN, and any other value falls back to LAN;
                                                // the type set here decides which status check the
                                                // second pass runs.
                                                switch (nMediaSubType)
                                                {
                                                    case 1:
                                                        inf.Type = InterfaceType.LAN;
                                                        break;
                                                    case 2:
                                                        inf.Type = InterfaceType.WIFI;
                                                        break;
                                                    case 9: //MediaSubtypeWan
                                                        inf.Type = InterfaceType.ETHER_WAN;
                                                        break;
                                                    default:
                                                        inf.Type = InterfaceType.LAN;
                                                        break;
                                                }

                                                // The managed description replaces the driver's
                                                // friendly name once a match is found.
                                                inf.Name = network.Description;

                                                log.Debug("interface " + inf.Name + " has nic type " + network.NetworkInterfaceType.ToString() + ", mediasubtype of " + nMediaSubType);
                                                break;
                                            }
                                        }
                                        // Provisional; the second pass revises State for LAN,
                                        // ETHERNET and WIFI entries.
                                        inf.State = InterfaceState.ENABLED;
                                        infs.Add(inf);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Catching per adapter lets the loop continue with the
                                        // remaining adapters after one fails.
                                        log.Error("error reading ethernet adapter information", ex);
                                    }
                                }
                                else
                                {
                                    // Starting at Zero keeps the FreeHGlobal in finally harmless
                                    // if allocation itself throws, since freeing IntPtr.Zero does
                                    // nothing.
                                    IntPtr RasLinkBuffer = IntPtr.Zero;
                                    try
                                    {
                                        //all WAN adapters
                                        // allocate required memory buffer
                                        RasLinkBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NdisapiSpace.RAS_LINKS)));

                                        // The unmanaged buffer is sized to RAS_LINKS, filled by
                                        // GetRasLinks, and then copied into a managed structure
                                        // with PtrToStructure.
                                        if (Ndisapi.GetRasLinks(handle, AdList.m_nAdapterHandle[i], RasLinkBuffer))
                                        {
                                            NdisapiSpace.RAS_LINKS RasLinks = (NdisapiSpace.RAS_LINKS)Marshal.PtrToStructure(RasLinkBuffer, typeof(NdisapiSpace.RAS_LINKS));

                                            // As with adapters, an oversized count is only logged
                                            // and the loop stops at 256.
                                            if (RasLinks.nNumberOfLinks >= 256)
                                                log.Fatal("More ras links returned than possible!!!!");

                                            for (int J = 0; J < RasLinks.nNumberOfLinks && J < 256; J++)
                                            {
                                                string ip;
                                                // The four address bytes sit at a ProtocolBuffer
                                                // offset that depends on the OS major version: 4
                                                // uses bytes 4-7, 5 uses 8-11, and 6 or higher, such
                                                // as 10, uses 584-587.
                                                if (OSVersion.dwMajorVersion == 4)
                                                    ip = string.Format("{0}.{1}.{2}.{3}", RasLinks.RasLinks[J].ProtocolBuffer[4],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[5],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[6],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[7]);
                                                else if (OSVersion.dwMajorVersion < 6)
                                                    ip = string.Format("{0}.{1}.{2}.{3}", RasLinks.RasLinks[J].ProtocolBuffer[8],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[9],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[10],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[11]);
                                                else
                                                    ip = string.Format("{0}.{1}.{2}.{3}", RasLinks.RasLinks[J].ProtocolBuffer[584],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[585],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[586],
                                                             RasLinks.RasLinks[J].ProtocolBuffer[587]);

                                                // Each link becomes its own entry sharing the
                                                // adapter's GUID and friendly name, with the MAC
                                                // taken from the first six bytes of the link's
                                                // LocalAddress.
                                                InterfaceData inf = new InterfaceData();
                                                inf.Name = friendlyName;
                                                inf.Guid = InstNameToService.Substring(InstNameToService.LastIndexOf("\\") + 1);
                                                inf.Index = (uint)Information.getIndexForGuid(inf.Guid);
                                                inf.Mac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", RasLinks.RasLinks[J].LocalAddress[0], RasLinks.RasLinks[J].LocalAddress[1], RasLinks.RasLinks[J].LocalAddress[2], RasLinks.RasLinks[J].LocalAddress[3], RasLinks.RasLinks[J].LocalAddress[4], RasLinks.RasLinks[J].LocalAddress[5]);
                                                inf.Type = InterfaceType.WAN; 
                                                inf.Ip = ip;
                                                inf.Speed = -1;
                                                // Links are matched by comparing the dotted address
                                                // text with each managed interface's unicast
                                                // addresses, so an IPv6 address never matches; the
                                                // first interface holding the address is used.
                                                foreach (NetworkInterface network in nics)
                                                {
                                                    // check if the ip is one that is bound to this interface.
                                                    Boolean foundMatch = false;
                                                    foreach (var uni in network.GetIPProperties().UnicastAddresses)
                                                    {
                                                        if (uni.Address.ToString().Equals(ip))
                                                        {
                                                            foundMatch = true;
                                                            break;
                                                        }
                                                    }

                                                    if (foundMatch)
                                                    {
                                                        //this is the right interface, pick up all its attributes
                                                        try
                                                        {
                                                            // attempt to parse the name as a guid to see if the interface name is actually a guid 
                                                            // If it does not have a guid name then we can use the name field for something friendlier
                                                            // than the description field
                                                            Guid g = new Guid(network.Name);
                                                            inf.Name = network.Description;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            inf.Name = network.Name;
                                                        }
                                                        // A matched link takes the managed Id as its Guid,
                                                        // replacing the one derived from the driver name.
                                                        inf.Guid = network.Id;
                                                        inf.Speed = network.Speed / 1024.0;
                                                        if (network.OperationalStatus == OperationalStatus.Up)
                                                        {
                                                            if (Information.HasInternet(inf.Guid))
                                                                inf.hasInternet = true;
                                                            else
                                                                inf.hasInternet = false;
                                                        }
                                                        else
                                                            inf.hasInternet = false;
                                                        // Only a matched link on a PPPoE medium becomes
                                                        // PPIP; unmatched links keep WAN whatever their
                                                        // medium.
                                                        if (AdList.m_nAdapterMediumList[i] == (uint)NdisapiSpace.NdisMedium.NdisMediumWanPPPoE) //PPPoE
                                                            inf.Type = InterfaceType.PPIP;
                                                        else
                                                            inf.Type = InterfaceType.WAN;
                                                        break;
                                                    }
                                                }
                                                // WAN and PPIP entries are not revisited by the
                                                // second pass, so they stay ENABLED.
                                                inf.State = InterfaceState.ENABLED;
                                                infs.Add(inf);
                                            }
                                        }
                                        else
                                        {
                                            log.Error("could not read ras links information");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error("error reading wan adapter information", ex);
                                    }
                                    finally
                                    {
                                        // free allocated memory
                                        Marshal.FreeHGlobal(RasLinkBuffer);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches failures in name decoding or mode reading so the
                                // remaining adapters are still processed.
                                log.Error("error reading adapter information", ex);
                            }
                        }
                    }
                    else
                    {
                        log.Error("could not read tcpip adapters information");
                    }
                }
                else
                {
                    log.Error("Helper driver failed to load or was not installed.");
                }

                //close handle
                Ndisapi.CloseFilterDriver(handle);
                // Releases the handle allocated for AdList once all adapters have been read.
                pinAdList.Free();
            }
            catch (Exception ex)
            {
                // Entries gathered before the failure stay in the list and still go through the
                // status pass.
                log.Error("GetWinPkInterfaceList - general error", ex);
            }

            // now that we have the interfaces, we need to check / correct their status
            foreach (InterfaceData drvinf in infs.ToArray())
            {
                // A GUID-matched managed interface that is Down gives DISCONNECTED, and any other
                // status, including Testing or Unknown, gives ENABLED; with no match the entry
                // keeps ENABLED.
                if (drvinf.Type == InterfaceType.LAN || drvinf.Type == InterfaceType.ETHERNET)
                {
                    foreach (NetworkInterface network in nics)
                    {
                        if (Comparators.CompareGuidStrings(network.Id, drvinf.Guid))
                        {
                            if (network.OperationalStatus == OperationalStatus.Down)
                                drvinf.State = InterfaceState.DISCONNECTED;
                            else
                                drvinf.State = InterfaceState.ENABLED;
                            break;
                        }
                    }
                }
                else if (drvinf.Type == InterfaceType.WIFI)
                {
                    // A WIFI entry is matched to the Wi-Fi client interface with the same GUID;
                    // the first match ends the loop.
                    foreach (WlanClient.WlanInterface wireless in wlanList)
                    {
                        if (Comparators.CompareGuidStrings(drvinf.Guid, wireless.InterfaceGuid.ToString()))
                        {
                            try
                            {
                                // Reading the channel is attempted only on Vista or later; a
                                // failure is only logged, leaving ExtraData as it was.
                                if (OS.IsAtLeastVista())
                                {
                                    drvinf.ExtraData = new WirelessInterfaceInformation();
                                    ((WirelessInterfaceInformation)drvinf.ExtraData).Channel = wireless.Channel;
                                }
                            }
                            catch (Exception)
                            {
                                log.Warn("Wi-Fi channel not available for" + wireless.InterfaceGuid.ToString());
                            }
                            //wifi 
                            try
                            {
                                if (OS.IsAtLeastVista())
                                {
                                    
                                    // query to see if the interface has been disabled at hardware or software level
                                    Boolean SwState = wireless.RadioSoftwareState;
                                    Boolean HwState = wireless.RadioHardwareState;

                                    // Hardware state wins: hardware off gives HARDDISABLED even
                                    // when software is on, and software off with hardware on gives
                                    // SOFTDISABLED.
                                    if (HwState == false)
                                        drvinf.State = InterfaceState.HARDDISABLED;
                                    else if (SwState == false)
                                        drvinf.State = InterfaceState.SOFTDISABLED;
                                    else
                                        drvinf.State = InterfaceState.ENABLED;
                                }
                                else
                                {
                                    // Before Vista the radio state is not queried and the entry is
                                    // treated as enabled.
                                    drvinf.State = InterfaceState.ENABLED;
                                }
                            }
                            catch (Exception ex)
                            {
                                // On failure State keeps its earlier value, which is ENABLED for
                                // every entry from the driver pass.
                                log.Error("exception querying radio status", ex);
                            }
                            break;
                        }
                    }
                }
            }

            return infs;
        }

        /// <summary>
        /// Returns the text before the first NUL, for example "abc\0\0" gives "abc"; a string with
        /// no NUL, including an empty one, is returned unchanged.
        /// </summary>
        private static string FirstPart(string s)
        {
            int idx = s.IndexOf('\0');
            if (idx >= 0)
                return s.Substring(0,idx);
            else
                return s;
        }



        #endregion

    }
}
