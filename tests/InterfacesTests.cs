/*
 * Three tests write adapter lines to a temporary file, point NDISAPI_ADAPTERS at it and call
 * GetInterfaceList, whose OpenFilterDriver call reads that file again. They then check the entries
 * built from it against the machine's own "lo" interface. xUnit creates a new instance for each
 * test, so each test gets its own file. Dispose clears the variable, which the whole process
 * shares, and deletes the file. The registry test removes its key in a finally block, and the GUID
 * and serializer tests do not use the driver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using Ixledor.Library;
using Microsoft.Win32;
using Xunit;
using static Ixledor.NAT.Interfaces;

namespace Ixledor.NAT.Tests
{
    /// <summary>
    /// Runs GetInterfaceList against the stand-in driver, whose adapters each test writes to a
    /// file named by NDISAPI_ADAPTERS, and the machine's real loopback interface "lo".
    /// </summary>
    public class InterfacesTests : IDisposable
    {
        /// <summary>
        /// The trailing '|' gives an empty fifth field, so the line parses to an adapter with no
        /// RAS links. Without it f[4] would be out of range when OpenFilterDriver parses the line.
        /// </summary>
        private const string LoAdapter = @"NdisMedium802_3|\DEVICE\lo|Loopback|00:00:00:00:00:00|";
        /// <summary>
        /// Registry path of the LO adapter; the type test writes MediaSubType under its Connection
        /// subkey.
        /// </summary>
        private const string MediaSubTypeKey =
            @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\LO";

        private readonly string adapterFile = Path.GetTempFileName();

        public void Dispose()
        {
            // Unsetting the variable makes the next OpenFilterDriver report no driver, so adapters
            // from this test cannot leak into later ones.
            Environment.SetEnvironmentVariable("NDISAPI_ADAPTERS", null);
            File.Delete(adapterFile);
        }

        private List<InterfaceData> ListAdapters(params string[] adapters)
        {
            // The file is written before the variable is set and before the listing, because
            // OpenFilterDriver reads the file at the moment it is called.
            File.WriteAllLines(adapterFile, adapters);
            Environment.SetEnvironmentVariable("NDISAPI_ADAPTERS", adapterFile);
            return GetInterfaceList();
        }

        private static NetworkInterface Loopback
        {
            // First throws when no interface has the id "lo", so these tests need a machine that
            // has one.
            get { return NetworkInterface.GetAllNetworkInterfaces().First(n => n.Id == "lo"); }
        }

        [Fact]
        public void ListsEachAdapterAndEachWanLink()
        {
            List<InterfaceData> list = ListAdapters(LoAdapter,
                @"NdisMedium802_3|\DEVICE\{6B29FC40-CA47-1067-B31D-00DD010662DA}|Ethernet Adapter|00:53:00:12:34:56|",
                @"NdisMediumWan|\DEVICE\{2F5A1C7E-8D3B-4E6A-9C21-7B4D0E8F1A36}|WAN Miniport (IP)|00:53:45:00:00:01|127.0.0.1 198.51.100.7");

            // Each adapter with no links gives one entry, and the WAN adapter gives one entry per
            // address instead of one for itself: 1 + 1 + 2 = 4.
            Assert.Equal(4, list.Count);
            InterfaceData lo = list[0];
            Assert.Equal(Loopback.Description, lo.Name);
            Assert.Equal("lo", lo.Guid);
            Assert.Equal((uint)Loopback.GetIPProperties().GetIPv4Properties().Index, lo.Index);
            Assert.Equal("127.0.0.1", lo.Ip);
            // Speed is expected in bits per second divided by 1024, for example 10,000,000 / 1024
            // = 9765.625.
            Assert.Equal(Loopback.Speed / 1024.0, lo.Speed);
            Assert.Equal(InterfaceType.LAN, lo.Type);
            Assert.Equal(InterfaceState.ENABLED, lo.State);

            // This GUID matches no local interface, so the entry keeps the friendly name from the
            // file and gets index 0, no IP and speed -1.
            InterfaceData unmatched = list[1];
            Assert.Equal("Ethernet Adapter", unmatched.Name);
            Assert.Equal("{6B29FC40-CA47-1067-B31D-00DD010662DA}", unmatched.Guid);
            Assert.Equal(0u, unmatched.Index);
            Assert.Equal("00:53:00:12:34:56", unmatched.Mac);
            Assert.Null(unmatched.Ip);
            Assert.Equal(InterfaceType.ETHERNET, unmatched.Type);
            Assert.Equal(-1, unmatched.Speed);

            InterfaceData linkToLo = list[2];
            Assert.Equal("127.0.0.1", linkToLo.Ip);
            Assert.Equal("lo", linkToLo.Name);
            Assert.Equal("lo", linkToLo.Guid);
            Assert.Equal("00:53:45:00:00:01", linkToLo.Mac);
            Assert.Equal(InterfaceType.WAN, linkToLo.Type);

            // The test expects this address to match no local interface, so the entry falls back
            // to the adapter's friendly name and GUID.
            InterfaceData otherLink = list[3];
            Assert.Equal("198.51.100.7", otherLink.Ip);
            Assert.Equal("WAN Miniport (IP)", otherLink.Name);
            Assert.Equal("{2F5A1C7E-8D3B-4E6A-9C21-7B4D0E8F1A36}", otherLink.Guid);
            Assert.Equal(InterfaceType.WAN, otherLink.Type);
            Assert.Equal(-1, otherLink.Speed);
        }

        [Theory]
        [InlineData(1, InterfaceType.LAN)]
        [InlineData(2, InterfaceType.WIFI)]
        [InlineData(9, InterfaceType.ETHER_WAN)]
        [InlineData(7, InterfaceType.LAN)]
        public void TypeComesFromTheRegistryMediaSubType(int mediaSubType, InterfaceType expected)
        {
            // The value is written as a DWord, so it reads back as an int.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(MediaSubTypeKey + @"\Connection"))
                key.SetValue("MediaSubType", mediaSubType, RegistryValueKind.DWord);
            try
            {
                Assert.Equal(expected, ListAdapters(LoAdapter).Single().Type);
            }
            finally
            {
                // Deleting the whole LO tree keeps the value from changing the types in later
                // tests.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(MediaSubTypeKey);
            }
        }

        [Fact]
        public void PppoeLinkMatchedToAnInterfaceIsPpip()
        {
            InterfaceData link = ListAdapters(
                @"NdisMediumWanPPPoE|\DEVICE\{0C9E4F2A-5B7D-4E31-A8C6-2D1F3B9E7A54}|WAN Miniport (PPPOE)|00:53:50:00:00:01|127.0.0.1").Single();

            Assert.Equal("lo", link.Guid);
            Assert.Equal(InterfaceType.PPIP, link.Type);
        }

        [Fact]
        public void DriverNotInstalledGivesAnEmptyList()
        {
            Environment.SetEnvironmentVariable("NDISAPI_ADAPTERS", null);

            Assert.Empty(GetInterfaceList());
        }

        [Fact]
        public void GuidStringsCompareWithoutCaseAndBraces()
        {
            // Braces and letter case are ignored, while a single differing hex digit makes the
            // strings unequal.
            Assert.True(Comparators.CompareGuidStrings("{6B29FC40-CA47-1067-B31D-00DD010662DA}", "6b29fc40-ca47-1067-b31d-00dd010662da"));
            Assert.False(Comparators.CompareGuidStrings("{6B29FC40-CA47-1067-B31D-00DD010662DA}", "6B29FC40-CA47-1067-B31D-00DD010662DB"));
        }

        [Fact]
        public void InterfaceDataRoundTripsThroughDataContractSerializer()
        {
            var sent = new List<InterfaceData>
            {
                new InterfaceData
                {
                    // A null Ip and a derived ExtraData type test what the serializer keeps.
                    // 97656.25 is 100,000,000 / 1024.
                    Name = "Wi-Fi", Guid = "{6B29FC40-CA47-1067-B31D-00DD010662DA}", Index = 7,
                    Mac = "00:53:00:12:34:56", Ip = null, Type = InterfaceType.WIFI, Speed = 97656.25,
                    hasInternet = true, State = InterfaceState.SOFTDISABLED,
                    ExtraData = new WirelessInterfaceInformation { Channel = 11 }
                }
            };
            var serializer = new DataContractSerializer(typeof(List<InterfaceData>));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, sent);
            // The stream is rewound, or ReadObject would start reading at the end of what was
            // written.
            stream.Position = 0;

            InterfaceData read = ((List<InterfaceData>)serializer.ReadObject(stream)).Single();

            Assert.Equal("Wi-Fi", read.Name);
            Assert.Equal("{6B29FC40-CA47-1067-B31D-00DD010662DA}", read.Guid);
            Assert.Equal(7u, read.Index);
            Assert.Equal("00:53:00:12:34:56", read.Mac);
            Assert.Null(read.Ip);
            Assert.Equal(InterfaceType.WIFI, read.Type);
            Assert.Equal(97656.25, read.Speed);
            Assert.True(read.hasInternet);
            Assert.Equal(InterfaceState.SOFTDISABLED, read.State);
            // IsType passes only if ExtraData comes back as WirelessInterfaceInformation itself,
            // not as some other type.
            Assert.Equal(11, Assert.IsType<WirelessInterfaceInformation>(read.ExtraData).Channel);
        }
    }
}
