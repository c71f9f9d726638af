/*
 * Runs the Flow tasks of a flow setting file on the stations in parallel and blocks until all
 * finish. Run starts one thread per element under Environments whose IsEnable attribute is exactly
 * "True". Each thread builds its device list from the Port attributes and opens a handle per
 * device. It then runs each task on every device in order, stopping after the first task on which
 * any device fails. RunTask does the work of one task on one device. The attendant may veto a task
 * before it runs or fail it afterwards. Progress and results are written to the station's entry in
 * MpResultSetter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Gardavex.Project._Controller;
using Gardavex.Project.Console;
using Gardavex.Project.MpTool.UiSource;
using Gardavex.Utility;

namespace Gardavex.Project.MpTool
{
    /// <summary>
    /// Runs the Flow tasks of a flow setting file on every enabled environment, each on its own
    /// thread, and reports to MpResultSetter. An environment is one device (attribute Port) or a
    /// pair of devices (PortL, PortM, PortR); a task runs on each of its devices.
    /// </summary>
    public class MpFlowRunner : ConsoleRunnerBase
    {
        public static readonly string DEFAULT_FLOW_SETTING_PATH = AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\MpFlowSetting.xml";

        public const ushort NVKEY_BD_ADDRESS = 0xF100;
        public const ushort NVKEY_LE_ADDRESS = 0xF101;
        public const ushort NVKEY_PARTNER_ADDRESS = 0xF102;

        /// <summary>
        /// Order of the pair sides, which also decides device order and therefore partner address
        /// order in Pairing.
        /// </summary>
        private static readonly string[] SIDES = { "L", "M", "R" };

        public IAttendant attendant;
        public ExtendMpFlowData MpResultSetter;
        private FlowSettingFile flow_setting_file;

        public void SetFlowSettingFile(FlowSettingFile flow_setting_file)
        {
            this.flow_setting_file = flow_setting_file;
        }

        /// <summary>
        /// Returns when every enabled environment has finished.
        /// </summary>
        public override void Run()
        {
            List<Thread> threads = new List<Thread>();
            // Only element children count; the comparison is case-sensitive, so "true" does not
            // enable a station.
            foreach (XmlElement environment in flow_setting_file.environments.ChildNodes.OfType<XmlElement>())
            {
                if (environment.GetAttribute("IsEnable") != bool.TrueString)
                {
                    continue;
                }
                // The lambda captures this iteration's environment element, so each thread runs
                // its own station.
                Thread thread = new Thread(() => RunEnvironment(environment));
                threads.Add(thread);
                thread.Start();
            }
            // Join in start order. Run returns only after every station thread has ended.
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
        }

        /// <summary>
        /// One device of an environment: its side ("" for a single device, else L, M or R), its
        /// port and its handle.
        /// </summary>
        private class Device
        {
            public string side;
            public string port;
            public int handle_id;
            public BtApiHandle handle;
        }

        private void RunEnvironment(XmlElement environment)
        {
            string envi_name = environment.Name;
            ExtendMpFlowData.ExtendMpFlowDataInner data = MpResultSetter.GetData(envi_name);
            MpResultSetter.ReportStart(envi_name);

            List<Device> devices = new List<Device>();
            // A station may have Port, PortL/M/R or both. Each attribute found adds a device, with
            // "" as the single-device side.
            if (environment.HasAttribute("Port"))
            {
                devices.Add(new Device { side = "", port = environment.GetAttribute("Port") });
            }
            foreach (string side in SIDES.Where(s => environment.HasAttribute("Port" + s)))
            {
                devices.Add(new Device { side = side, port = environment.GetAttribute("Port" + side) });
            }

            bool is_pass = true;
            data.mp_state = MpState.Opening;
            foreach (Device device in devices)
            {
                // Every device gets a handle even if an earlier one failed to open. The loop below
                // destroys all of them by id.
                device.handle_id = BtApiManager.Inst.createHandle();
                device.handle = BtApiManager.Inst.getHandleById(device.handle_id);
                if (!device.handle.openComport(device.port, "921600", false, "h4"))
                {
                    data.mp_task = string.Format("Cannot open {0}", device.port);
                    is_pass = false;
                }
            }

            // When any port failed to open, no task runs and the station ends as Fail with the
            // last open error in mp_task.
            if (is_pass)
            {
                data.mp_state = MpState.Running;
                string[] tasks = flow_setting_file.flow.SelectNodes("Task").Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToArray();
                // is_pass is checked only between tasks, so a task still runs on the remaining
                // devices after one of them fails.
                for (int n = 0; n < tasks.Length && is_pass; n++)
                {
                    data.mp_task = tasks[n];
                    foreach (Device device in devices)
                    {
                        int result = -1;
                        string message = null;
                        // A veto here skips the task, and result stays -1. The device then counts
                        // as failed, and mp_task shows "<task> failed".
                        if (attendant.BeforeRunTask(envi_name, tasks[n], device.handle))
                        {
                            try
                            {
                                result = RunTask(tasks[n], environment, device, devices, data, out message);
                            }
                            catch (Exception ex)
                            {
                                message = string.Format("{0}: {1}", tasks[n], ex.Message);
                            }
                            // The attendant can turn a pass into a failure but cannot rescue a
                            // failure. An exception from RunTask arrives here with result -1 and
                            // its message.
                            if (!attendant.AfterRunTask(envi_name, tasks[n], result, device.handle) && result == 0)
                            {
                                result = -1;
                            }
                        }
                        // Only paired devices have result columns, and only for the first three
                        // tasks. For example, a failure of the second task on side R writes "Fail"
                        // to result_2_r.
                        if (device.side != "" && n < 3)
                        {
                            data.SetText(string.Format("result_{0}_{1}", n + 1, device.side.ToLower()), result == 0 ? "Pass" : "Fail");
                        }
                        // Records the failure reason. mp_task ends up holding the last failing
                        // device's message for this task.
                        if (result != 0)
                        {
                            data.mp_task = message ?? string.Format("{0} failed", tasks[n]);
                            is_pass = false;
                        }
                    }
                }
            }

            // Handles are released before the final state is reported, on both the pass and the
            // fail path.
            foreach (Device device in devices)
            {
                BtApiManager.Inst.destroyHandle(device.handle_id);
            }
            if (is_pass)
            {
                data.mp_task = "Pass";
            }
            data.mp_state = is_pass ? MpState.Pass : MpState.Fail;
            MpResultSetter.ReportStop(envi_name);
        }

        private static string AddressField(Device device)
        {
            // A single device writes bd_addr; side "L" writes bd_addr_l.
            return device.side == "" ? "bd_addr" : "bd_addr_" + device.side.ToLower();
        }

        /// <summary>
        /// 0 when the task passed on the device; otherwise message tells why it failed.
        /// </summary>
        private int RunTask(string task, XmlElement environment, Device device, List<Device> devices,
            ExtendMpFlowData.ExtendMpFlowDataInner data, out string message)
        {
            message = null;
            BtApiHandle handle = device.handle;
            switch (task)
            {
                case "FlashDownload":
                {
                    XmlNode bin = flow_setting_file.unified_input.SelectSingleNode("FlashBin");
                    // A relative FlashBin path resolves against the application directory; an
                    // absolute one is used as given.
                    string path = bin == null ? "" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, bin.InnerText.Trim());
                    if (bin == null || !File.Exists(path))
                    {
                        message = string.Format("FlashDownload: firmware \"{0}\" not found", bin == null ? "" : bin.InnerText);
                        return -1;
                    }
                    return handle.downloadFlash(path);
                }
                case "WriteBdAddress":
                {
                    XmlNode manager = flow_setting_file.managers.SelectSingleNode("BdAddressManager");
                    XmlNode from_barcode = manager == null ? null : manager.SelectSingleNode("BT3AddressFromBarCode");
                    // Passes without writing unless BdAddressManager/BT3AddressFromBarCode holds
                    // "yes", ignoring case and surrounding spaces.
                    if (from_barcode == null || from_barcode.InnerText.Trim().ToLower() != "yes")
                    {
                        return 0;
                    }
                    XmlNode barcode_node = manager.SelectSingleNode("BarCode/" + environment.Name);
                    string barcode = barcode_node == null ? "" : barcode_node.InnerText.Trim().ToUpper();
                    // The barcode is read from BarCode/<environment name>. It must be exactly 12
                    // hex digits after upper-casing, so "00a1b2c3d4e5" becomes "00A1B2C3D4E5" and
                    // is accepted.
                    if (barcode.Length != 12 || !barcode.All(Uri.IsHexDigit))
                    {
                        message = string.Format("WriteBdAddress: barcode \"{0}\" is not a 12-digit address", barcode);
                        return -1;
                    }
                    if (!handle.nvkeyWriteFullKey(NVKEY_BD_ADDRESS, DataConverter.hexStringToByteArray(barcode)))
                    {
                        return -1;
                    }
                    data.SetText(AddressField(device), barcode);
                    return 0;
                }
                case "ReadBdAddress":
                {
                    byte[] bd_addr = handle.nvkeyReadFullKey(NVKEY_BD_ADDRESS);
                    byte[] le_addr = handle.nvkeyReadFullKey(NVKEY_LE_ADDRESS);
                    if (bd_addr == null)
                    {
                        message = "ReadBdAddress: no BD address";
                        return -1;
                    }
                    data.SetText(AddressField(device), DataConverter.byteArrayToHexString(bd_addr));
                    if (device.side == "" && le_addr != null)
                    {
                        data.le_addr = DataConverter.byteArrayToHexString(le_addr);
                    }
                    return 0;
                }
                case "Pairing":
                case "UnPairing":
                {
                    List<byte> partners = new List<byte>();
                    if (task == "Pairing")
                    {
                        // Partner bytes are the other devices' BD addresses concatenated in device
                        // order. UnPairing leaves the list empty, which writes an empty key.
                        foreach (Device other in devices.Where(d => d != device))
                        {
                            byte[] other_addr = other.handle.nvkeyReadFullKey(NVKEY_BD_ADDRESS);
                            if (other_addr == null)
                            {
                                message = string.Format("Pairing: no BD address on {0}", other.port);
                                return -1;
                            }
                            partners.AddRange(other_addr);
                        }
                        if (partners.Count == 0)
                        {
                            message = "Pairing: no partner device";
                            return -1;
                        }
                    }
                    // Success is judged by the read-back comparison below, not by this write's
                    // return value.
                    handle.nvkeyWriteFullKey(NVKEY_PARTNER_ADDRESS, partners.ToArray());
                    byte[] read_back = handle.nvkeyReadFullKey(NVKEY_PARTNER_ADDRESS);
                    if (read_back == null || !read_back.SequenceEqual(partners))
                    {
                        message = string.Format("{0}: partner address read back differs", task);
                        return -1;
                    }
                    // Refreshes the device's address column after a successful write; a missing
                    // address does not fail the task.
                    byte[] own = handle.nvkeyReadFullKey(NVKEY_BD_ADDRESS);
                    if (own != null)
                    {
                        data.SetText(AddressField(device), DataConverter.byteArrayToHexString(own));
                    }
                    return 0;
                }
                // Any task name without a case here fails the device.
                default:
                    message = string.Format("Unknown task \"{0}\"", task);
                    return -1;
            }
        }
    }
}
