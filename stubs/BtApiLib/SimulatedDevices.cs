// Stand-in for the vendor's native Bluetooth host library and the hardware behind it (air update
// dongles, devices under test on serial ports, devices in the air), none of which can be had
// here. The devices come from an XML file: BtApiLib.Devices.xml beside this library, or the file
// that the environment variable BTAPILIB_DEVICES names. Their state lives in memory while the
// program runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BtApiLib
{
    /// <summary>
    /// One simulated device. A device with a Port sits on that serial port (a dongle or a DUT); one
    /// without is in the air, seen by any dongle.
    /// </summary>
    public class SimulatedDevice
    {
        public string BdAddress;
        public string Name;
        public sbyte Rssi;
        public string FwVersion;
        public string Port;
        public bool Powered = true;
        public Dictionary<ushort, byte[]> NvKeys = new Dictionary<ushort, byte[]>();
        public Dictionary<uint, byte> Flash = new Dictionary<uint, byte>();

        public void WriteFlash(uint start, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                Flash[start + (uint)i] = data[i];
            }
        }
    }

    public static class SimulatedDevices
    {
        public const string DEVICES_FILE_VARIABLE = "BTAPILIB_DEVICES";
        public const string DEFAULT_DEVICES_FILE = "BtApiLib.Devices.xml";

        internal static readonly object Lock = new object();
        private static List<SimulatedDevice> devices;

        internal static List<SimulatedDevice> All
        {
            get
            {
                if (devices == null)
                {
                    Reload();
                }
                return devices;
            }
        }

        /// <summary>
        /// Reads the devices file again, dropping whatever earlier calls changed.
        /// </summary>
        public static void Reload()
        {
            string path = Environment.GetEnvironmentVariable(DEVICES_FILE_VARIABLE);
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(SimulatedDevices).Assembly.Location), DEFAULT_DEVICES_FILE);
            }
            List<SimulatedDevice> loaded = new List<SimulatedDevice>();
            foreach (XElement e in XDocument.Load(path).Root.Elements("Device"))
            {
                SimulatedDevice device = new SimulatedDevice
                {
                    BdAddress = ((string)e.Attribute("BdAddress")).ToUpperInvariant(),
                    Name = (string)e.Attribute("Name") ?? "",
                    Rssi = (sbyte)((int?)e.Attribute("Rssi") ?? 0),
                    FwVersion = (string)e.Attribute("FwVersion") ?? "",
                    Port = (string)e.Attribute("Port"),
                    Powered = (bool?)e.Attribute("Powered") ?? true
                };
                foreach (XElement key in e.Elements("NvKey"))
                {
                    device.NvKeys[ParseKey((string)key.Attribute("Id"))] = Convert.FromHexString(key.Value.Trim());
                }
                loaded.Add(device);
            }
            lock (Lock)
            {
                devices = loaded;
            }
        }

        internal static ushort ParseKey(string text)
        {
            text = text.Trim();
            if (text.StartsWith("&"))
            {
                text = text.Substring(1);
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            return ushort.Parse(text, NumberStyles.HexNumber);
        }

        internal static SimulatedDevice OnPort(string port)
        {
            return All.FirstOrDefault(d => d.Port != null && string.Equals(d.Port, port, StringComparison.OrdinalIgnoreCase));
        }

        internal static SimulatedDevice InAir(string bd_address)
        {
            return All.FirstOrDefault(d => d.Port == null && d.Powered && string.Equals(d.BdAddress, bd_address, StringComparison.OrdinalIgnoreCase));
        }
    }
}
