// Stand-in for Windows' WLAN service (wlanapi.dll), which cannot run here: there is no WLAN
// service on this machine, so the client lists no wireless interfaces.
using System;

namespace NativeWifi
{
    public class WlanClient
    {
        public WlanInterface[] Interfaces
        {
            get { return new WlanInterface[0]; }
        }

        public class WlanInterface
        {
            public Guid InterfaceGuid { get; set; }
            public int Channel { get; set; }
            public bool RadioSoftwareState { get; set; }
            public bool RadioHardwareState { get; set; }
        }
    }
}
