// Stand-in for the G4 USB devices (the RF dongle and the G4 hubs), not their driver: it lets the
// program run with no hardware. The folder named by the environment variable G4USB_BUS stands for
// the USB bus, and each file in it is one plugged-in device holding its record. Plugging a device
// in is copying its file there; unplugging it is deleting the file.
using System;
using System.Collections.Generic;
using System.IO;

namespace G4UsbStub
{
    public static class G4Usb
    {
        public const string BusVariable = "G4USB_BUS";

        private static readonly Dictionary<IntPtr, string> openDevices = new Dictionary<IntPtr, string>();
        private static int lastHandle;

        // The devices plugged in now, in name order.
        public static string[] Devices()
        {
            string bus = Environment.GetEnvironmentVariable(BusVariable);
            if (string.IsNullOrEmpty(bus) || !Directory.Exists(bus))
                return new string[0];
            string[] devices = Directory.GetFiles(bus);
            Array.Sort(devices, StringComparer.Ordinal);
            return devices;
        }

        public static IntPtr Open(string device)
        {
            lock (openDevices)
            {
                IntPtr h = new IntPtr(++lastHandle);
                openDevices[h] = device;
                return h;
            }
        }

        public static void Close(IntPtr h)
        {
            lock (openDevices)
                openDevices.Remove(h);
        }

        public static bool IsPresent(IntPtr h)
        {
            string device = Device(h);
            return device != null && File.Exists(device);
        }

        // The device's record, or null when it is gone.
        public static string Read(IntPtr h)
        {
            if (!IsPresent(h))
                return null;
            try
            {
                return File.ReadAllText(Device(h));
            }
            catch (IOException)
            {
                return null;
            }
        }

        // Stores the device's new record; false when the device is gone.
        public static bool Write(IntPtr h, string record)
        {
            if (!IsPresent(h))
                return false;
            try
            {
                File.WriteAllText(Device(h), record);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static string Device(IntPtr h)
        {
            string device;
            lock (openDevices)
                openDevices.TryGetValue(h, out device);
            return device;
        }
    }
}
