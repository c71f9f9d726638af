// Stand-in for the vendor's native Bluetooth host library: one BtApi is one host handle, working
// on the simulated devices of SimulatedDevices.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace BtApiLib
{
    public class BtApi
    {
        public const int INQUIRY_COMMAND = 2;
        public const int UPGRADE_COMMAND = 8;

        /// <summary>The key that holds a device's name, written when the name is updated.</summary>
        private const ushort DEVICE_NAME_KEY = 0xF202;

        private SimulatedDevice port_device;
        private SimulatedDevice connected;
        private readonly Dictionary<int, Action<string, string>> callbacks = new Dictionary<int, Action<string, string>>();

        public bool OpenComport(string port)
        {
            lock (SimulatedDevices.Lock)
            {
                port_device = SimulatedDevices.OnPort(port);
                connected = null;
                return port_device != null;
            }
        }

        public void CloseComport()
        {
            port_device = null;
            connected = null;
        }

        public void RegisterCallback(int command, Action<string, string> callback)
        {
            callbacks[command] = callback;
        }

        public void UnregisterCallback()
        {
            callbacks.Clear();
        }

        private void Send(int command, string filter, string msg)
        {
            Action<string, string> callback;
            if (callbacks.TryGetValue(command, out callback))
            {
                callback(filter, msg);
            }
        }

        private static string ResultMessage(string name, string data)
        {
            XElement list = new XElement("ValueList");
            if (data != null)
            {
                list.Add(new XElement("ObserverMsgValueClass", new XElement("Key", "data"), new XElement("Value", data)));
            }
            return new XElement("Result", new XElement("Name", name), list).ToString();
        }

        private void RequirePort()
        {
            if (port_device == null)
            {
                throw new InvalidOperationException("No comport is open.");
            }
        }

        /// <summary>
        /// Reports every powered device in the air, then the end of the scan. The old layout
        /// starts with a response count; the new one leaves a byte between RSSI and the records.
        /// Each payload goes out as "0x" and its bytes in reverse order.
        /// </summary>
        private void Inquiry(bool new_layout)
        {
            RequirePort();
            List<SimulatedDevice> seen;
            lock (SimulatedDevices.Lock)
            {
                seen = SimulatedDevices.All.Where(d => d.Port == null && d.Powered).ToList();
            }
            foreach (SimulatedDevice device in seen)
            {
                List<byte> payload = new List<byte>();
                if (!new_layout)
                {
                    payload.Add(1);
                }
                payload.AddRange(Convert.FromHexString(device.BdAddress).Reverse());
                payload.AddRange(new byte[] { 1, 0, 0x04, 0x04, 0x24, 0, 0, (byte)device.Rssi });
                if (new_layout)
                {
                    payload.Add(0);
                }
                byte[] name;
                if (!device.NvKeys.TryGetValue(DEVICE_NAME_KEY, out name))
                {
                    name = Encoding.UTF8.GetBytes(device.Name);
                }
                payload.Add((byte)(name.Length + 1));
                payload.Add(9);
                payload.AddRange(name);
                payload.Reverse();
                string data = "0x" + Convert.ToHexString(payload.ToArray());
                Send(INQUIRY_COMMAND, "", ResultMessage(new_layout ? "RACE_AIR_DONGLE_INQUIRY_INDICATION" : "InquiryResult", data));
            }
            Send(INQUIRY_COMMAND, "", ResultMessage(new_layout ? "RACE_AIR_DONGLE_INQUIRY_COMPELTE" : "InquiryFinished", null));
        }

        public void Inquiry() { Inquiry(false); }

        public void InquiryNew() { Inquiry(true); }

        /// <summary>
        /// A scan ends inside the inquiry call, so there is never one left to cancel.
        /// </summary>
        public void InquiryCancel()
        {
        }

        public void ResetAirDongle()
        {
            RequirePort();
            connected = null;
        }

        public bool ChangeDongleBda(string bd_address)
        {
            if (port_device == null || bd_address.Length != 12)
            {
                return false;
            }
            lock (SimulatedDevices.Lock)
            {
                port_device.BdAddress = bd_address.ToUpperInvariant();
            }
            return true;
        }

        public int ConnectDeviceByDongle(string bd_address)
        {
            if (port_device == null)
            {
                return -1;
            }
            lock (SimulatedDevices.Lock)
            {
                connected = SimulatedDevices.InAir(bd_address);
            }
            return connected == null ? -1 : 0;
        }

        public void DisconnectDeviceByDongle()
        {
            connected = null;
        }

        public void PowerOff()
        {
            if (connected != null)
            {
                connected.Powered = false;
                connected = null;
            }
        }

        /// <summary>
        /// A factory reset restarts the device on the port: its connection drops.
        /// </summary>
        public void FactoryReset()
        {
            RequirePort();
            connected = null;
        }

        /// <summary>
        /// The connected device, else the one on the port; null when neither is there.
        /// </summary>
        private SimulatedDevice Target()
        {
            return connected ?? port_device;
        }

        public byte[] NvkeyRead(ushort key)
        {
            SimulatedDevice device = Target();
            if (device == null)
            {
                return null;
            }
            lock (SimulatedDevices.Lock)
            {
                byte[] value;
                return device.NvKeys.TryGetValue(key, out value) ? (byte[])value.Clone() : null;
            }
        }

        public bool NvkeyWrite(ushort key, byte[] value)
        {
            SimulatedDevice device = Target();
            if (device == null)
            {
                return false;
            }
            lock (SimulatedDevices.Lock)
            {
                device.NvKeys[key] = (byte[])value.Clone();
            }
            return true;
        }

        public int WriteFlashFile(string path, uint start)
        {
            SimulatedDevice device = Target();
            if (device == null || !File.Exists(path))
            {
                return -1;
            }
            byte[] data = File.ReadAllBytes(path);
            lock (SimulatedDevices.Lock)
            {
                device.WriteFlash(start, data);
            }
            return 0;
        }

        /// <summary>
        /// Writes length bytes of flash from start to the file; never-written bytes read 0xFF.
        /// </summary>
        public int ReadFlash(string path, uint start, uint length)
        {
            SimulatedDevice device = Target();
            if (device == null)
            {
                return -1;
            }
            byte[] data = new byte[length];
            lock (SimulatedDevices.Lock)
            {
                for (uint i = 0; i < length; i++)
                {
                    byte value;
                    data[i] = device.Flash.TryGetValue(start + i, out value) ? value : (byte)0xFF;
                }
            }
            File.WriteAllBytes(path, data);
            return 0;
        }

        /// <summary>
        /// Writes every NV key of the device as an NVR line "&amp;0xKKKK = HEX".
        /// </summary>
        public int LoadNvAsNvrFile(string path)
        {
            SimulatedDevice device = Target();
            if (device == null)
            {
                return -1;
            }
            StringBuilder builder = new StringBuilder();
            lock (SimulatedDevices.Lock)
            {
                foreach (KeyValuePair<ushort, byte[]> key in device.NvKeys.OrderBy(k => k.Key))
                {
                    builder.AppendLine("&0x" + key.Key.ToString("X4") + " = " + Convert.ToHexString(key.Value));
                }
            }
            File.WriteAllText(path, builder.ToString());
            return 0;
        }

        private static Dictionary<ushort, byte[]> ReadNvr(string path)
        {
            Dictionary<ushort, byte[]> keys = new Dictionary<ushort, byte[]>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('=');
                if (parts.Length == 2 && parts[0].Trim().StartsWith("&"))
                {
                    keys[SimulatedDevices.ParseKey(parts[0])] = Convert.FromHexString(parts[1].Trim());
                }
            }
            return keys;
        }

        private void ApplyFinalAction(int final_action)
        {
            if (final_action == 2)
            {
                PowerOff();
            }
        }

        /// <summary>
        /// Connects to the device and writes each key of the NVR file into it.
        /// </summary>
        public int UpdateNvr(string path, string bd_address, int final_action)
        {
            if (!File.Exists(path) || ConnectDeviceByDongle(bd_address) != 0)
            {
                return -1;
            }
            foreach (KeyValuePair<ushort, byte[]> key in ReadNvr(path))
            {
                NvkeyWrite(key.Key, key.Value);
            }
            ApplyFinalAction(final_action);
            return 0;
        }

        /// <summary>
        /// Connects to the device and writes the images one after another from flash address 0:
        /// the package, the file system and the extra images that are named. The new firmware
        /// version is the package file's name. The NVR files are applied when their flags are set.
        /// </summary>
        public int StartFota(string package_path, string file_system_path, string bd_address, string prev_path, string post_path,
            bool is_update_nvr, string nvr_path, bool is_update_devname, string devname_nvr_path, int final_action)
        {
            List<string> images = new List<string> { package_path, file_system_path, prev_path, post_path }
                .Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (!File.Exists(package_path) || images.Any(p => !File.Exists(p))
                || (is_update_nvr && !File.Exists(nvr_path)) || (is_update_devname && !File.Exists(devname_nvr_path)))
            {
                return -1;
            }
            if (ConnectDeviceByDongle(bd_address) != 0)
            {
                return -1;
            }
            Send(UPGRADE_COMMAND, "OriginalFwVersion", connected.FwVersion);
            uint address = 0;
            for (int i = 0; i < images.Count; i++)
            {
                WriteFlashFile(images[i], address);
                address += (uint)new FileInfo(images[i]).Length;
                Send(UPGRADE_COMMAND, "progress", ((i + 1) * 100 / images.Count) + "%");
            }
            foreach (string nvr in new[] { is_update_nvr ? nvr_path : null, is_update_devname ? devname_nvr_path : null })
            {
                if (nvr != null)
                {
                    foreach (KeyValuePair<ushort, byte[]> key in ReadNvr(nvr))
                    {
                        NvkeyWrite(key.Key, key.Value);
                    }
                }
            }
            lock (SimulatedDevices.Lock)
            {
                connected.FwVersion = Path.GetFileNameWithoutExtension(package_path);
            }
            Send(UPGRADE_COMMAND, "PresentFwVersion", connected.FwVersion);
            ApplyFinalAction(final_action);
            return 0;
        }

        public bool CloseFwLog()
        {
            return Target() != null;
        }

        public void DspRealtimeSuspend()
        {
            if (connected == null)
            {
                throw new InvalidOperationException("No device is connected.");
            }
        }

        public string QueryFwVersion()
        {
            SimulatedDevice device = Target();
            return device == null ? null : device.FwVersion;
        }
    }
}
