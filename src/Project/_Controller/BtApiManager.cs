/*
 * Keeps a process-wide table of BtApiHandle objects keyed by small integer ids, and wraps each
 * handle's BtApiLib.BtApi so that callers make device calls through the handle. Callers get an id
 * from createHandle or getFirst, look up the handle by that id, and release it with destroyHandle,
 * which closes its port first. All access to the table runs under a lock on the dictionary. The
 * handles of a process share one log file, BtApi.log, and one static lock guards writes to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gardavex.Project._Controller
{
    /// <summary>
    /// Owns the device-layer handles, one per dongle slot or station device, by id.
    /// </summary>
    public class BtApiManager
    {
        private static readonly BtApiManager _instance = new BtApiManager();
        public static BtApiManager Inst { get { return _instance; } }

        /// <summary>
        /// Also serves as the lock object for every method of the manager.
        /// </summary>
        private readonly Dictionary<int, BtApiHandle> handles = new Dictionary<int, BtApiHandle>();

        /// <summary>
        /// The lowest id not in use, so a destroyed handle's id comes back: the OTA cells use
        /// their id as a dongle slot index.
        /// </summary>
        public int createHandle()
        {
            lock (handles)
            {
                int id = 0;
                // Linear scan for the first free id: with 0, 1 and 3 in use, the new handle gets
                // 2.
                while (handles.ContainsKey(id))
                {
                    id++;
                }
                handles.Add(id, new BtApiHandle());
                return id;
            }
        }

        public BtApiHandle getHandleById(int id)
        {
            lock (handles)
            {
                // An unknown id throws KeyNotFoundException from the dictionary indexer rather
                // than returning null.
                return handles[id];
            }
        }

        public void destroyHandle(int id)
        {
            lock (handles)
            {
                BtApiHandle handle;
                // An id that is not in the table is ignored, so destroying the same id twice is
                // harmless.
                if (handles.TryGetValue(id, out handle))
                {
                    // The port is closed before the entry is removed, while the handle can still
                    // be reached.
                    handle.closeComport();
                    handles.Remove(id);
                }
            }
        }

        /// <summary>
        /// The handle with the lowest id; the windows call it before any handle exists, so the
        /// first one is created here.
        /// </summary>
        public BtApiHandle getFirst()
        {
            lock (handles)
            {
                if (handles.Count == 0)
                {
                    // createHandle takes the same lock again; this works because a C# lock can be
                    // re-entered by the thread that holds it.
                    createHandle();
                }
                // After destroying id 0 while ids 1 and 2 remain, this returns the handle with id
                // 1.
                return handles[handles.Keys.Min()];
            }
        }
    }

    /// <summary>
    /// The command ids passed to registerCallback come from the library's own constants.
    /// </summary>
    public static class BtApiCommand
    {
        public const int RACE_AIR_DONGLE_INQUIRY = BtApiLib.BtApi.INQUIRY_COMMAND;
        public const int RACE_AIR_DONGLE_UPGRADE = BtApiLib.BtApi.UPGRADE_COMMAND;
    }

    public static class UartComportSetting
    {
        public enum Handshake
        {
            NONE,
            DISABLE
        }
    }

    /// <summary>
    /// One host handle of the Bluetooth library: a serial port to a dongle or device, and the
    /// calls made through it. Every device call is handed on to BtApiLib.
    /// </summary>
    public class BtApiHandle
    {
        public delegate void csharp_callback(string filter, string msg);

        public enum LogLevel
        {
            OFF,
            ARPLEVEL,
            LOG_LEVEL_APP,
            L3
        }

        /// <summary>
        /// Static so that every handle serializes its appends to the single shared log file.
        /// </summary>
        private static readonly object log_lock = new object();
        private readonly BtApiLib.BtApi api = new BtApiLib.BtApi();
        /// <summary>
        /// Only OFF has an effect in writeLog. Every other level, including the default, logs the
        /// same way.
        /// </summary>
        private LogLevel log_level = LogLevel.LOG_LEVEL_APP;

        public void SetLogLevel(LogLevel level)
        {
            log_level = level;
        }

        public void writeLog(string msg)
        {
            if (log_level == LogLevel.OFF)
            {
                return;
            }
            lock (log_lock)
            {
                // Writes one line per call, stamped to the millisecond, into the program's base
                // directory. An I/O error here surfaces to the caller.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BtApi.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, msg, Environment.NewLine));
            }
        }

        public void registerCallback(int command, csharp_callback callback)
        {
            // Wraps the caller's delegate in the Action type that the library expects.
            api.RegisterCallback(command, (filter, msg) => callback(filter, msg));
        }

        public void unregisterCallback()
        {
            api.UnregisterCallback();
        }

        public bool openComport(string port, string baud_rate, bool flow_control, string transport, UartComportSetting.Handshake handshake = UartComportSetting.Handshake.NONE)
        {
            // The result is logged whether the open succeeded or failed, and then returned
            // unchanged.
            bool is_open = api.OpenComport(port);
            writeLog(string.Format("openComport {0} {1} {2}: {3}", port, baud_rate, transport, is_open));
            return is_open;
        }

        public void closeComport() { api.CloseComport(); }

        public void inquiry() { api.Inquiry(); }

        public void inquiry_new() { api.InquiryNew(); }

        public void InquiryCancel() { api.InquiryCancel(); }

        public void resetAirDongle() { api.ResetAirDongle(); }

        public bool change_dongle_bda(string bd_addr) { return api.ChangeDongleBda(bd_addr); }

        /// <summary>
        /// 0 when the dongle connected to the device.
        /// </summary>
        public int ConnectDeviceByDongle(string bd_addr) { return api.ConnectDeviceByDongle(bd_addr); }

        public void DisconnectDeviceByDongle() { api.DisconnectDeviceByDongle(); }

        public void PowerOff() { api.PowerOff(); }

        public void FcdMCSyncAgentFactoryReset() { api.FactoryReset(); }

        /// <summary>
        /// Returns the library's int code unchanged.
        /// </summary>
        public int startFota(string ota_package_path, string file_system_path, string bd_addr, bool is_check_battery, bool is_reconnect,
            string prev_extend_ota_path, string post_extend_ota_path, bool is_update_nvr, string nvr_path,
            bool is_update_devname, string devname_nvr_path, int final_action)
        {
            return api.StartFota(ota_package_path, file_system_path, bd_addr, prev_extend_ota_path, post_extend_ota_path,
                is_update_nvr, nvr_path, is_update_devname, devname_nvr_path, final_action);
        }

        /// <summary>
        /// Returns the library's int code unchanged.
        /// </summary>
        public int updateNvr(string nvr_path, string bd_addr, bool is_check_battery, bool is_reconnect, int final_action)
        {
            return api.UpdateNvr(nvr_path, bd_addr, final_action);
        }

        public bool closeFwLog() { return api.CloseFwLog(); }

        public void dspRealtimeSuspend() { api.DspRealtimeSuspend(); }

        /// <summary>
        /// Returns whatever array the library gives, including null.
        /// </summary>
        public byte[] nvkeyReadFullKey(ushort nvkey_id) { return api.NvkeyRead(nvkey_id); }

        public bool nvkeyWriteFullKey(ushort nvkey_id, byte[] data) { return api.NvkeyWrite(nvkey_id, data); }

        public int readFlash(string file_path, uint start_address, uint length, int mode) { return api.ReadFlash(file_path, start_address, length); }

        public int loadNvAsNvrFile(string file_path) { return api.LoadNvAsNvrFile(file_path); }

        public bool queryFwVersion(ref string fw_version)
        {
            string version = api.QueryFwVersion();
            // When the library reports no version, this returns false and leaves the caller's
            // fw_version as it was.
            if (version == null)
            {
                return false;
            }
            fw_version = version;
            return true;
        }

        /// <summary>
        /// Writes a firmware file into the flash of the device on the port, from address 0.
        /// </summary>
        public int downloadFlash(string bin_path) { return api.WriteFlashFile(bin_path, 0); }
    }
}
