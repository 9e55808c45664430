using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using G4UsbStub;

namespace RFeratorCPPWF
{
    // The device side of the USB connection: discovery, the connection handle and the device's
    // record, through the G4 USB devices (the stand-in in stubs/ on this build).
    public partial class G4DongleCnx
    {
        // How long discovery looks for the wanted kind of device before it takes any G4 device.
        public const int DiscoveryWaitMs = 2000;
        // How long a hub takes to boot once it is found.
        public const int HubBootMs = 1000;
        private const int DiscoveryPollMs = 100;

        public unsafe void Close()
        {
            if (ValidHandle())
                G4Usb.Close((IntPtr)hG4Cnx);
            hG4Cnx = (void*)-1;
            bConnecting = false;
            eState = eG4CnxState._NONE;
        }

        /// <summary>
        /// True while a connection is open and its device is still plugged in.
        /// </summary>
        public unsafe bool TestConnection()
        {
            return ValidHandle() && G4Usb.IsPresent((IntPtr)hG4Cnx);
        }

        /// <summary>
        /// Writes rfcfg to the connected device as its new record.
        /// </summary>
        public unsafe bool WriteConfig()
        {
            if (!ValidHandle())
                return false;
            StringWriter record = new StringWriter();
            new XmlSerializer(typeof(RFConfig)).Serialize(record, rfcfg);
            return G4Usb.Write((IntPtr)hG4Cnx, record.ToString());
        }

        public static unsafe void DiscoverDongle_ThreadProc(Object stateInfo)
        {
            G4DongleCnx me = stateInfo as G4DongleCnx;
            IntPtr h = me.Discover(false);
            if (!me.bConnecting)
            {
                G4Usb.Close(h);
                me.SetCnxAborted();
            }
            else if (h == IntPtr.Zero)
                me.SetCnxError("No G4 device found.");
            else
                me.SetConnected((void*)h);
        }

        public static unsafe void DiscoverHub_ThreadProc(Object stateInfo)
        {
            G4DongleCnx me = stateInfo as G4DongleCnx;
            IntPtr h = me.Discover(true);
            if (!me.bConnecting)
            {
                G4Usb.Close(h);
                me.SetHubCnxAborted();
            }
            else if (h == IntPtr.Zero)
                me.SetCnxError("No G4 device found.");
            else
                me.SetHubConnected((void*)h);
        }

        public static void WaitHubBoot_ThreadProc(Object stateInfo)
        {
            G4DongleCnx me = stateInfo as G4DongleCnx;
            Thread.Sleep(HubBootMs);
            if (me.bConnecting && me.eState == eG4CnxState._HUBWAIT)
                me.SetWaitHubBootComplete(true);
            else
                me.SetHubCnxAborted();
        }

        /// <summary>
        /// Looks for a device of the wanted kind until DiscoveryWaitMs has passed, then takes any
        /// G4 device present. The device found is opened and its _direct2hub read into rfcfg;
        /// its SNum, _device_id and hub map are read too while rfcfgInitialized is false, so a
        /// reconnect without Initialize keeps the configuration made here. The hub lists stay as
        /// they are. Returns the open handle, or IntPtr.Zero when nothing is found or bConnecting
        /// drops.
        /// </summary>
        private IntPtr Discover(bool hub)
        {
            DateTime anyKindFrom = DateTime.Now.AddMilliseconds(DiscoveryWaitMs);
            while (bConnecting)
            {
                bool anyKind = DateTime.Now >= anyKindFrom;
                foreach (string device in G4Usb.Devices())
                {
                    IntPtr h = G4Usb.Open(device);
                    RFConfig record = ReadRecord(h);
                    if (record != null && (anyKind || (record._direct2hub != 0) == hub))
                    {
                        if (!rfcfgInitialized)
                        {
                            rfcfg.SNum = record.SNum;
                            rfcfg._device_id = record._device_id;
                            rfcfg.hubMap = record.hubMap;
                            rfcfgInitialized = true;
                        }
                        rfcfg._direct2hub = record._direct2hub;
                        return h;
                    }
                    G4Usb.Close(h);
                }
                if (anyKind)
                    break;
                Thread.Sleep(DiscoveryPollMs);
            }
            return IntPtr.Zero;
        }

        // The device's record, or null when the device is gone or holds no G4 record.
        private static RFConfig ReadRecord(IntPtr h)
        {
            string text = G4Usb.Read(h);
            if (text == null)
                return null;
            try
            {
                return (RFConfig)new XmlSerializer(typeof(RFConfig)).Deserialize(new StringReader(text));
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
