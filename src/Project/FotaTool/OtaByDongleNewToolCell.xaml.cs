/*
 * Drives one dongle cell of an over-the-air update tool. An inquiry scans for nearby devices
 * through a dongle on a serial port, and the chosen device address then feeds update, NVR write,
 * device-name write, flash dump, NVR backup or version query operations. Each operation follows
 * the same order on the handle numbered by id: init replaces the handle, the port is opened, a
 * callback is registered and the work runs. Afterwards the callback is removed, the port is closed
 * and, in most operations, resetDongle restarts the dongle under a fresh random address. Callbacks
 * and timer ticks are re-posted to the UI dispatcher, while the long operations run on worker
 * threads guarded by binding_data.IsUpdateRunning. An auto-run timer chains inquiry, first-device
 * selection and update, and _is_auto_fota_ongoing keeps those cycles from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Gardavex.Project.FotaTool {
    /// <summary>
    /// OtaByDongleNewToolCell.xaml 的互動邏輯
    /// </summary>
    public partial class OtaByDongleNewToolCell : UserControl, ucPrivilege {
        /// <summary>
        /// Configuration stored by SetBindingData: file paths, the RSSI threshold, the list limit,
        /// the name filter and the final action code passed to the native calls. The inquiry and
        /// update paths read it directly, so SetBindingData has to run before any of them.
        /// </summary>
        private OtaByDongleDescription fota_tool_description;
        /// <summary>
        /// Inquiry timeout, created on the first inquiry with a 15000 ms interval. Each inquiry
        /// restarts it, and it is stopped when the inquiry completes, fails or is cancelled.
        /// </summary>
        System.Timers.Timer _inquiry_timer;
        /// <summary>
        /// Source list of the device grid; the code always rebuilds it from
        /// _bd_addr_to_inquiry_data instead of editing it in place.
        /// </summary>
        List<InquiryData153x> _inquiry_data_list = new List<InquiryData153x>();
        /// <summary>
        /// Holds one entry per device address, so repeated inquiry reports for the same device
        /// collapse into one row.
        /// </summary>
        Dictionary<string, InquiryData153x> _bd_addr_to_inquiry_data = new Dictionary<string, InquiryData153x>();
        /// <summary>
        /// Shared by both repeat modes; whichever handler is attached decides whether each tick
        /// starts an update or an inquiry.
        /// </summary>
        System.Timers.Timer _timer_repeat;
        /// <summary>
        /// Set when an auto-run cycle begins and cleared when the update ends, the inquiry times
        /// out, fails or is stopped, or no device is found. While it is set, further auto-run ticks
        /// do nothing and the update passes final action 2.
        /// </summary>
        private bool _is_auto_fota_ongoing = false;
        /// <summary>
        /// Auto-run timer: it first ticks after 1000 ms and then every 10000 ms.
        /// </summary>
        private System.Timers.Timer _timer_auto_fota;
        /// <summary>
        /// Writes the message to the current handle's log with the "[ota_new] " prefix and also to
        /// the event message area; worker threads call it too.
        /// </summary>
        private void WriteMessage(string msg) {
            _Controller.BtApiManager.Inst.getHandleById(id).writeLog("[ota_new] " + msg);
            _Controller.MessageAreaManager.Inst.SendMessage(m_area: MessageArea.EnumMessageArea.AREA_EVENT, msg: msg);
        }
        /// <summary>
        /// Bound as DataContext. Its IsUpdateRunning flag is the busy guard that the
        /// operation-starting handlers check before doing any work.
        /// </summary>
        public OtaByDongleToolCellBindaingData binding_data = new OtaByDongleToolCellBindaingData();
        public OtaByDongleNewToolCell() {
            InitializeComponent();
            DataContext = binding_data;
        }
        /// <summary>
        /// Detaches this control's handlers from both timers when the object is finalized.
        /// </summary>
        ~OtaByDongleNewToolCell() {
            if (_inquiry_timer != null) {
                _inquiry_timer.Elapsed -= inquiryElapsed;
            }
            if (_timer_repeat != null) {
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_update;
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_inquiry;
            }
        }
        /// <summary>
        /// Handle number in BtApiManager. init destroys this handle and stores a newly created one,
        /// so every call made after init goes to the new handle.
        /// </summary>
        public int id { get; set; }
        public void SetIsEngineerMode(bool is_engineer_mode) {
            binding_data.IsEngineerMode = is_engineer_mode;
        }
        public void SetIsDebugMode(bool is_debug_mode) {
            binding_data.IsDebugMode = is_debug_mode;
        }
        /// <summary>
        /// Stores the description and, when custom XAML is requested, replaces all of mainGrid's
        /// content with the element loaded from that file. A missing file throws before anything is
        /// cleared.
        /// </summary>
        public void SetBindingData(OtaByDongleDescription fota_tool_description) {
            this.fota_tool_description = fota_tool_description;
            binding_data.CellXml = fota_tool_description.CellBindingData;
            if (binding_data.CellXml.IsUseCustomXaml) {
                // read xaml and setup content
                if (!File.Exists(binding_data.CellXml.XamlPath)) {
                    throw new Exception("Xaml file not exist");
                }
                mainGrid.Children.Clear();
                UIElement cell;
                // XamlReader parses the file stream, and a root element that is not a UIElement
                // gives null from the as cast.
                using (StreamReader reader = new StreamReader(binding_data.CellXml.XamlPath)) {
                    cell = System.Windows.Markup.XamlReader.Load(reader.BaseStream) as UIElement;
                }
                mainGrid.Children.Add(cell);
            }
        }
        /// <summary>
        /// Runs when no completion indication arrives within 15 s. It ends the inquiry the way
        /// completion does, closing the port and resetting the dongle, and keeps the devices
        /// already listed without selecting one.
        /// </summary>
        private void inquiryElapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // System.Timers.Timer repeats by default, so the timer is stopped first to make the
            // timeout fire only once per inquiry.
            _inquiry_timer.Stop();
            _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
            resetDongle();

            binding_data.IsUpdateRunning = false;
            binding_data.IsInquiryRunning = false;
            if (_is_auto_fota_ongoing) {
                _is_auto_fota_ongoing = false;
            }
        }
        /// <summary>
        /// Starts a device scan. The repeat and auto-run timers also call it with null arguments
        /// from another thread, which is why it first re-posts itself to the UI thread.
        /// </summary>
        private void Inquiry_Click(object sender, RoutedEventArgs e) {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { Inquiry_Click(sender, e); }));
                return;
            }
            if (binding_data.IsUpdateRunning) {
                return;
            }
            // Clearing the address lets completion tell whether the user picked a device during
            // the scan. It also means a scan that finds nothing leaves no stale target for
            // auto-run.
            binding_data.BarCodeBdAddress = "";
            try {
                binding_data.IsUpdateRunning = true;
                binding_data.IsInquiryRunning = true;
                updateButtonBackground(btnUpdateAll, Brushes.LightGray);
                tbOrigFwVer.Text = tbPresFwVer.Text = tbProgress.Text = "";
                // The port is opened and the inquiry callback registered before inquiry_new starts
                // the scan, so early indications are not missed.
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).registerCallback(
                    Gardavex.Project._Controller.BtApiCommand.RACE_AIR_DONGLE_INQUIRY,
                    CreateObserverFuncInstence(id));
                _inquiry_data_list.Clear();
                _bd_addr_to_inquiry_data.Clear();
                // Calling Stop and then Start on an existing timer restarts the full 15 s
                // countdown for this scan.
                if (_inquiry_timer == null) {
                    _inquiry_timer = new System.Timers.Timer();
                    _inquiry_timer.Interval = 15000;
                    _inquiry_timer.Elapsed += inquiryElapsed;
                }
                else {
                    _inquiry_timer.Stop();
                }
                _inquiry_timer.Start();
                // The grid shows a plain List, which raises no change notifications, so the source
                // is cleared and set again to make the grid redraw.
                dataGridInquiriedList.ItemsSource = null;
                dataGridInquiriedList.ItemsSource = _inquiry_data_list;
                _Controller.BtApiManager.Inst.getHandleById(id).inquiry_new();
            }
            catch (Exception ex) {
                if (_inquiry_timer != null) {
                    _inquiry_timer.Stop();
                }
                if (_is_auto_fota_ongoing) {
                    _is_auto_fota_ongoing = false;
                }
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                binding_data.IsUpdateRunning = false;
                binding_data.IsInquiryRunning = false;
                var window = new Gardavex.UI.View.OtaByDongle.DongleAttentionWindow();
                window.tbError.Text =
                    "Inquiry Failed.\r\n" +
                    "1. Do you use correct dongle?\r\n (This is P/N BD00003011 dongle tool.)\r\n" +
                    "2. Do you select correct dongle comport?\r\n" +
                    "Please check the log file for detailed information\r\n\r\n" +
                    ex.Message;
                window.ShowDialog();
            }
        }
        /// <summary>
        /// Receives every native callback for the registered command. The filter can name progress
        /// text, an original or present version, or a dongle restart; anything else is an XML
        /// result parsed below. Its calls use the id field, and handle_id is only carried through
        /// the re-post.
        /// </summary>
        public void ObserverFunc(int handle_id, string filter, string msg) {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { ObserverFunc(handle_id, filter, msg); }));
                return;
            }
            // Progress
            if (filter == "progress") {
                tbProgress.Text = msg;
                return;
            }
            // Original FW Version
            if (filter == "OriginalFwVersion") {
                tbOrigFwVer.Text = msg;
                return;
            }
            // Present FW Version
            if (filter == "PresentFwVersion") {
                tbPresFwVer.Text = msg;
                return;
            }
            //Restart Dongle
            if (filter == "ResetDongle") {
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).registerCallback(
                    Gardavex.Project._Controller.BtApiCommand.RACE_AIR_DONGLE_UPGRADE,
                    CreateObserverFuncInstence(id));
                return;
            }
            // Observer result
            try {
                // The message is deserialized with the root element "Result". Any parse error
                // falls to the outer catch, which aborts the inquiry.
                FastConnectTool.ObserverMsgResult result = Utility.XmlSerializeHelper.Deserialize<FastConnectTool.ObserverMsgResult>(msg, "Result");
                if (result.Name == "RACE_AIR_DONGLE_INQUIRY_INDICATION") {
                    // Only the first value whose key starts with "data" is used; the loop breaks
                    // after it whether or not it decodes.
                    InquiryData153x id_struct = null;
                    foreach (var item in result.ValueList) {
                        if (item.Key.StartsWith("data")) {
                            string hex_string = item.Value;
                            // An optional "0x" prefix is dropped, the hex text is turned into
                            // bytes, and the byte order is reversed before InquiryData153x decodes
                            // it.
                            if (hex_string.StartsWith("0x")) {
                                hex_string = hex_string.Substring(2);
                            }
                            byte[] hex_byte_array = Utility.DataConverter.hexStringToByteArray(hex_string);
                            Array.Reverse(hex_byte_array);
                            try {
                                id_struct = new InquiryData153x(hex_byte_array);
                                break;
                            }
                            catch (Exception ex) {
                                WriteMessage("inquiry exception: " + ex.Message);
                                id_struct = null;
                                break;
                            }
                        }
                    }
                    if (id_struct == null) return;
                    int rssi;
                    // An RSSI that does not parse counts as -100.
                    if (!int.TryParse(id_struct.RSSI, out rssi)) rssi = -100;
                    // Devices at or below the threshold are dropped. With a threshold of -80, a
                    // reading of -85 or an unparsed value (-100) is skipped, while -70 is kept.
                    if (rssi <= fota_tool_description.InquiryRssiThreshold) return;
                    // With name filtering on, a device is skipped if it has no name yet or its
                    // name does not contain the filter text; string.Contains compares
                    // case-sensitively.
                    if (fota_tool_description.FilterDevName.IsNeedUpdate) {
                        if (string.IsNullOrEmpty(id_struct.device_name)) {
                            return;
                        }
                        string filter_str = fota_tool_description.FilterDevName.input;
                        if (!id_struct.device_name.Contains(filter_str)) {
                            return;
                        }
                    }
                    // Addresses in the shared filter list are never added to the grid.
                    if (DongleFotaGlobal.Inst.deviceBDAFilterList.Contains(id_struct.bd_address)) {
                        // ignore to this dongle self
                        return;
                    }
                    if (!_bd_addr_to_inquiry_data.ContainsKey(id_struct.bd_address)) {
                        _bd_addr_to_inquiry_data.Add(id_struct.bd_address, id_struct);
                    }
                    else { // if has existed, update to use which data includes device name
                        // A later report replaces the stored one only when it carries a name, so a
                        // named entry is never overwritten by a nameless report.
                        if (!string.IsNullOrEmpty(id_struct.device_name)) {
                            _bd_addr_to_inquiry_data[id_struct.bd_address] = id_struct;
                        }
                    }
                    // The list is rebuilt, sorted by InquiryData153x's own ordering and cut to
                    // InquiryMaxCount. With 7 devices and a limit of 5, RemoveRange(5, 2) keeps
                    // the first five.
                    _inquiry_data_list.Clear();
                    foreach (string bd_addr in _bd_addr_to_inquiry_data.Keys) {
                        _inquiry_data_list.Add(_bd_addr_to_inquiry_data[bd_addr]);
                    }
                    _inquiry_data_list.Sort();
                    if (_inquiry_data_list.Count > fota_tool_description.InquiryMaxCount) {
                        _inquiry_data_list.RemoveRange(fota_tool_description.InquiryMaxCount, (_inquiry_data_list.Count - fota_tool_description.InquiryMaxCount));
                    }

                    dataGridInquiriedList.ItemsSource = null;
                    dataGridInquiriedList.ItemsSource = _inquiry_data_list;
                }
                // Completion tears down the scan like the timeout does, and additionally removes
                // the callback.
                if (result.Name == "RACE_AIR_DONGLE_INQUIRY_COMPELTE") {
                    if (_inquiry_timer != null) {
                        _inquiry_timer.Stop();
                    }
                    _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                    _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                    resetDongle();

                    binding_data.IsUpdateRunning = false;
                    binding_data.IsInquiryRunning = false;
                    // In auto-run the first device is selected and the update started. If the list
                    // is empty, the address is still "" from Inquiry_Click, so Update_Click clears
                    // the auto-run flag and shows the prompt instead.
                    if (_is_auto_fota_ongoing) {
                        // ready to do FOTA, implement by callback
                        if (_inquiry_data_list.Count != 0) {
                            dataGridInquiriedList.CurrentItem = _inquiry_data_list[0];
                            dataGridInquiriedList.SelectedIndex = 0;
                            binding_data.BarCodeBdAddress = _inquiry_data_list[0].bd_address;
                        }
                        Update_Click(null, null);
                    }
                    else {
                        // Outside auto-run, the first device is preselected only when the user did
                        // not pick one during the scan.
                        if (binding_data.BarCodeBdAddress == "" && _inquiry_data_list.Count != 0) {
                            dataGridInquiriedList.SelectedIndex = 0;
                            binding_data.BarCodeBdAddress = _inquiry_data_list[0].bd_address;
                        }
                    }
                }
            }
            catch (Exception ex) {
                if (_inquiry_timer != null) {
                    _inquiry_timer.Stop();
                }
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                binding_data.IsUpdateRunning = false;
                binding_data.IsInquiryRunning = false;
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Wraps ObserverFunc as the native callback delegate, capturing handle_id in the closure.
        /// </summary>
        public Gardavex.Project._Controller.BtApiHandle.csharp_callback CreateObserverFuncInstence(int handle_id) {
            return (filter, msg) => {
                ObserverFunc(handle_id: handle_id, filter: filter, msg: msg);
            };
        }
        /// <summary>
        /// Drops a device once an operation on it has finished, so it cannot be selected again; an
        /// unknown address leaves the list untouched. The list is rebuilt in dictionary order,
        /// without the sort and limit applied during a scan.
        /// </summary>
        private void removeInquiryResult(string bd_addr) {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { removeInquiryResult(bd_addr); }));
                return;
            }
            if (_bd_addr_to_inquiry_data.ContainsKey(bd_addr)) {
                _bd_addr_to_inquiry_data.Remove(bd_addr);
            }
            else {
                return;
            }
            _inquiry_data_list.Clear();
            foreach (string bd_addr_key in _bd_addr_to_inquiry_data.Keys) {
                _inquiry_data_list.Add(_bd_addr_to_inquiry_data[bd_addr_key]);
            }
            dataGridInquiriedList.ItemsSource = null;
            dataGridInquiriedList.ItemsSource = _inquiry_data_list;
        }
        /// <summary>
        /// Worker threads call this to color result buttons, so it re-posts itself to the UI thread
        /// when needed.
        /// </summary>
        public void updateButtonBackground(Button btn, Brush color) {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { updateButtonBackground(btn, color); }));
                return;
            }
            btn.Background = color;
        }
        /// <summary>
        /// Picking a row makes its address the target. If the timeout timer is still enabled, the
        /// scan is ended at once by closing the port and resetting the dongle, without waiting for
        /// completion.
        /// </summary>
        private void dataGridInquiriedList_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e) {
            InquiryData153x data = this.dataGridInquiriedList.CurrentItem as InquiryData153x;
            if (data == null) return;
            binding_data.BarCodeBdAddress = data.bd_address;
            if (_inquiry_timer.Enabled) {
                _inquiry_timer.Stop();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                binding_data.IsUpdateRunning = false;
                binding_data.IsInquiryRunning = false;
            }
        }


        /// <summary>
        /// Returns length characters taken in order from a random permutation of the 16 hex digits,
        /// so no digit repeats and length must not exceed 16. Each call seeds its own Random from a
        /// new GUID hash, so calls in quick succession still differ.
        /// </summary>
        private string GetRandomStringHex(int length) {
            const string chars = "0123456789ABCDEF";
            Random rand = new Random(Guid.NewGuid().GetHashCode());
            IList<int> list = new List<int>(Enumerable.Range(0, chars.Length));
            list = list.OrderBy(num => rand.Next()).ToList();

            StringBuilder result = new StringBuilder();
            for (int i = 0; i < length; i++) {
                result.Append(chars[list[i]]);
            }
            return result.ToString();
        }
        /// <summary>
        /// Picks a 12-digit address that is not in the shared dongle list, redrawing until it is
        /// unused, and passes it to setDongleBDA under this id before writing it to the dongle. The
        /// write is tried up to three times, and a final failure is only logged, never thrown.
        /// </summary>
        public void changeDongleBDA() {
            string bd_addr = GetRandomStringHex(12);
            while (true) {
                if (!DongleFotaGlobal.Inst.dongleBDAList.Contains(bd_addr)) {
                    break;
                }
                bd_addr = GetRandomStringHex(12);
            }
            DongleFotaGlobal.Inst.setDongleBDA(id, bd_addr);
            bool is_success = false;
            for (int i = 0; i < 3; i++) {
                try {
                    // A false result and an exception each count as one failed attempt.
                    if (true == _Controller.BtApiManager.Inst.getHandleById(id).change_dongle_bda(bd_addr)) {
                        is_success = true;
                        break;
                    }
                }
                catch (Exception ex) {
                    WriteMessage(ex.Message);
                }
            }
            if (!is_success) {
                WriteMessage("changeDongleBDA fail: 0x" + bd_addr);
            }
            else {
                WriteMessage("changeDongleBDA Completed: 0x" + bd_addr);
            }
        }
        /// <summary>
        /// select dongle comport before call this function
        /// </summary>
        public void resetDongle() {
            // Opens its own port session, resets the dongle, assigns a new address and closes the
            // port, so every caller closes its port first. Any error closes the port and shows a
            // message box instead of propagating.
            try {
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).resetAirDongle();
                changeDongleBDA();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
            }
            catch (Exception ex) {
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                MessageBox.Show(ex.Message, "Reset air update dongle failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Paints all six result buttons gray and replaces the handle with a newly created one.
        /// Each operation calls it before opening the port, so it starts on a fresh handle.
        /// </summary>
        public void init() {
            updateButtonBackground(btnUpdateAll, Brushes.LightGray);
            updateButtonBackground(btnUpdateNvr, Brushes.LightGray);
            updateButtonBackground(btnUpdateDevName, Brushes.LightGray);
            updateButtonBackground(btnDumpFlash, Brushes.LightGray);
            updateButtonBackground(btnBackupNvr, Brushes.LightGray);
            updateButtonBackground(btnQueryFwVersion, Brushes.LightGray);

            _Controller.BtApiManager.Inst.destroyHandle(id);
            id = _Controller.BtApiManager.Inst.createHandle();
        }
        /// <summary>
        /// Worker-thread body of the NVR button. It writes the configured NVR file to the selected
        /// device, then closes the port, resets the dongle and removes the device from the list;
        /// the button turns green on success or red on failure.
        /// </summary>
        public void UpdateNvr() {
            binding_data.IsUpdateRunning = true;
            // The address is copied once, so a selection change during the run does not redirect
            // it.
            string bd_addr = binding_data.BarCodeBdAddress;
            try {
                init();
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).registerCallback(
                    Gardavex.Project._Controller.BtApiCommand.RACE_AIR_DONGLE_UPGRADE,
                    CreateObserverFuncInstence(id));
                UpdateNvkeyFromNvr(bd_addr);
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                removeInquiryResult(bd_addr);

                updateButtonBackground(btnUpdateNvr, Brushes.LightGreen);
                WriteMessage("Update NVR Completed: BD address 0x" + bd_addr);
            }
            catch (Exception ex) {
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                updateButtonBackground(btnUpdateNvr, Brushes.Red);
                WriteMessage("Update NVR Failed: BD address 0x" + bd_addr + ". " + ex.Message);
            }
            binding_data.IsUpdateRunning = false;
        }
        /// <summary>
        /// Clears the progress and version texts and may be called from any thread.
        /// </summary>
        private void initVersion() {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(initVersion));
                return;
            }
            tbProgress.Text = "";
            tbOrigFwVer.Text = "";
            tbPresFwVer.Text = "";
        }
        /// <summary>
        /// The busy flag is set on the UI thread before the worker starts, so a second click in
        /// between returns early.
        /// </summary>
        private void UpdateNvr_Click(object sender, RoutedEventArgs e) {
            if (binding_data.IsUpdateRunning) {
                return;
            }
            binding_data.IsUpdateRunning = true;
            initVersion();
            System.Threading.Thread th = new System.Threading.Thread(UpdateNvr);
            th.Start();
        }
        /// <summary>
        /// Writes ota.nvr in the application folder with two lines, keys &amp;0xF202 and
        /// &amp;0xF203, each holding the hex form of the configured name's UTF-8 bytes. The file is
        /// overwritten on every call and its path returned.
        /// </summary>
        private string writeDevnameNvr() {
            StringBuilder builder = new StringBuilder();
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\ota.nvr";

            byte[] data = System.Text.Encoding.UTF8.GetBytes(fota_tool_description.DevName.input);
            builder.AppendLine("&0xF202 = " + Utility.DataConverter.byteArrayToHexString(data));
            builder.AppendLine("&0xF203 = " + Utility.DataConverter.byteArrayToHexString(data));
            File.WriteAllText(path, builder.ToString());
            return path;
        }
        /// <summary>
        /// Follows the same flow as UpdateNvr but writes only the device name, through the
        /// generated NVR file, and registers no callback.
        /// </summary>
        private void UpdateDevName() {
            binding_data.IsUpdateRunning = true;
            string bd_addr = binding_data.BarCodeBdAddress;
            try {
                init();
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                UpdateDevnameFromNvr(bd_addr);
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                removeInquiryResult(bd_addr);
                updateButtonBackground(btnUpdateDevName, Brushes.LightGreen);
                WriteMessage("OTA updates device name Completed: BD address 0x" + bd_addr);
            }
            catch (Exception ex) {
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                updateButtonBackground(btnUpdateDevName, Brushes.Red);
                WriteMessage("OTA updates device name failed: BD address 0x" + bd_addr + ". " + ex.Message);
            }
            binding_data.IsUpdateRunning = false;
        }
        private void UpdateDevName_Click(object sender, RoutedEventArgs e) {
            if (binding_data.IsUpdateRunning) {
                return;
            }
            binding_data.IsUpdateRunning = true;
            initVersion();
            System.Threading.Thread th = new System.Threading.Thread(UpdateDevName);
            th.Start();
        }
        /// <summary>
        /// Runs the whole update for one address in a single native call. That call can also carry
        /// the pre- and post-version files, the NVR file and the device-name file, and each
        /// optional part is passed as an empty path or false when not enabled. A nonzero result
        /// throws.
        /// </summary>
        public void UpdateFota(string bda) {
            WriteMessage("Update FOTA");
            string src_devname_nvr_path = "";
            if (fota_tool_description.DevName.IsNeedUpdate) {
                src_devname_nvr_path = writeDevnameNvr(); //write devname nvr file
            }
            string src_prev_extend_ota_path = fota_tool_description.PreVersion.IsNeedUpdate ? fota_tool_description.PreVersion.input : "";
            string src_post_extend_ota_path = fota_tool_description.PostVersion.IsNeedUpdate ? fota_tool_description.PostVersion.input : "";
            // Auto-run always passes final action 2, while manual runs use the configured value.
            int final_action = _is_auto_fota_ongoing ? 2 : fota_tool_description._final_action;
            if (_is_auto_fota_ongoing) {
                WriteMessage("It's auto run, so the final step is unpaired and power off");
            }
            int result = _Controller.BtApiManager.Inst.getHandleById(id).startFota(
                fota_tool_description.ota_package_bin.input,
                fota_tool_description.ota_file_system_bin.input,
                bda,
                true,
                true,
                src_prev_extend_ota_path,
                src_post_extend_ota_path,
                fota_tool_description.nvr.IsNeedUpdate,
                fota_tool_description.nvr.input,
                fota_tool_description.DevName.IsNeedUpdate,
                src_devname_nvr_path,
                final_action);
            if (result != 0) {
                throw new Exception("FOTA failed. Please check the log file for detailed information. "); // fail in c code
            }
        }
        /// <summary>
        /// Writes the configured NVR file to the device; a nonzero result throws.
        /// </summary>
        public void UpdateNvkeyFromNvr(string bda) {
            WriteMessage("Update NVR");
            int result = _Controller.BtApiManager.Inst.getHandleById(id).updateNvr(fota_tool_description.nvr.input, bda, true, true, fota_tool_description._final_action);
            if (result != 0) {
                throw new Exception("Update NVR failed. Please check the log file for detailed information. ");
            }
        }
        /// <summary>
        /// Generates the device-name NVR file and writes it the same way as an NVR update; a
        /// nonzero result throws.
        /// </summary>
        public void UpdateDevnameFromNvr(string bda) {
            WriteMessage("Update DEVNAME");
            string path = writeDevnameNvr();
            int result = _Controller.BtApiManager.Inst.getHandleById(id).updateNvr(path, bda, true, true, fota_tool_description._final_action);
            if (result != 0) {
                throw new Exception("OTA updates device name failed. Please check the log file for detailed information. ");
            }
        }
        /// <summary>
        /// Worker-thread body shared by the update button, the repeat timer and auto-run.
        /// </summary>
        public void UpdateAll() {
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            try {
                init();
                // The target address is registered for this cell while the update runs and cleared
                // to an empty string at the end, on success or failure, under the id init gave.
                DongleFotaGlobal.Inst.setDeviceBDA(id, bda);
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).registerCallback(
                    Gardavex.Project._Controller.BtApiCommand.RACE_AIR_DONGLE_UPGRADE,
                    CreateObserverFuncInstence(id));

                // Any scan still running on the dongle is cancelled before the update talks to the
                // device.
                _Controller.BtApiManager.Inst.getHandleById(id).InquiryCancel();

                // When an update package is enabled, the NVR and device name travel inside
                // UpdateFota. They are written as separate steps below only when no package is
                // enabled.
                if (fota_tool_description.ota_package_bin.IsNeedUpdate) {
                    UpdateFota(bda);
                }
                if (fota_tool_description.nvr.IsNeedUpdate && !fota_tool_description.ota_package_bin.IsNeedUpdate) {
                    UpdateNvkeyFromNvr(bda);
                }
                if (fota_tool_description.DevName.IsNeedUpdate && !fota_tool_description.ota_package_bin.IsNeedUpdate) {
                    if (fota_tool_description.nvr.IsNeedUpdate) {
                        System.Threading.Thread.Sleep(500); //For IoT device, sleep for a while. Or update DevName will fail
                    }
                    UpdateDevnameFromNvr(bda);
                }
                // Clearing the flag lets the next auto-run tick start a new cycle.
                if (_is_auto_fota_ongoing) {
                    _is_auto_fota_ongoing = false;
                }
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                removeInquiryResult(bda);

                updateButtonBackground(btnUpdateAll, Brushes.LightGreen);
                WriteMessage("FOTA Completed: BD address 0x" + bda);
            }
            catch (Exception ex) {
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                updateButtonBackground(btnUpdateAll, Brushes.Red);
                WriteMessage("FOTA Failed: BD address 0x" + bda + ". " + ex.Message);
            }
            finally {
                if (_is_auto_fota_ongoing) {
                    _is_auto_fota_ongoing = false;
                }
            }
            binding_data.IsUpdateRunning = false;
            DongleFotaGlobal.Inst.setDeviceBDA(id, "");
        }

        private void Update_Click(object sender, RoutedEventArgs e) {
            // The repeat timer calls this from a thread-pool thread, so it is re-posted to the UI
            // thread first.
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { Update_Click(sender, e); }));
                return;
            }
            if (binding_data.IsUpdateRunning) {
                return;
            }
            // An empty address ends an auto-run cycle at once, since there is no device to update.
            if (binding_data.BarCodeBdAddress == "") {
                if (_is_auto_fota_ongoing) {
                    _is_auto_fota_ongoing = false;
                }
                tbProgress.Text = "Please select device first";
                return;
            }
            // The flag is set before the worker starts, so later ticks or clicks return early.
            binding_data.IsUpdateRunning = true;
            initVersion();
            System.Threading.Thread th = new System.Threading.Thread(UpdateAll);
            th.Start();
        }
        /// <summary>
        /// Runs on an STA worker thread and shows a file dialog first; the dump covers 0x200000
        /// bytes, that is 2,097,152 bytes from address 0.
        /// </summary>
        public void ReadFlash() {
            // The dialog runs on this worker thread, which is why DumpFlash_Click starts it as
            // STA. Cancelling returns before any state changes.
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog() {
                Filter = "Dump Bin File|*.bin"
            };
            if (false == sfd.ShowDialog()) {
                return;
            }
            string file_path = sfd.FileName;
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            WriteMessage("BDA:" + bda);
            try {
                init();
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).registerCallback(
                    Gardavex.Project._Controller.BtApiCommand.RACE_AIR_DONGLE_UPGRADE,
                    CreateObserverFuncInstence(id));
                // A failed connection shows a message and then throws, so the catch performs the
                // teardown.
                if (0 != _Controller.BtApiManager.Inst.getHandleById(id).ConnectDeviceByDongle(bda)) {
                    MessageBox.Show("Connect fail", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    throw new Exception("Connect fail.");
                }
                // The DSP suspend is attempted, but a failure there is only logged and the dump
                // still proceeds.
                try {
                    _Controller.BtApiManager.Inst.getHandleById(id).dspRealtimeSuspend();
                }
                catch (Exception ex) {
                    WriteMessage(ex.Message);
                }

                uint length = 0x200000; // flash size  = 2M (0x200000)
                // A nonzero result from the dump counts as failure.
                if (_Controller.BtApiManager.Inst.getHandleById(id).readFlash(file_path, 0x00, length, 1) != 0) {
                    throw new Exception("Dump flash failed. Please check the log file for detailed information. ");
                }
                _Controller.BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();

                updateButtonBackground(btnDumpFlash, Brushes.LightGreen);
                MessageBox.Show("Dump Flash Completed", "Dump Succeeded", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) {
                WriteMessage(ex.Message);
                _Controller.BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                updateButtonBackground(btnDumpFlash, Brushes.Red);
                MessageBox.Show(ex.Message, "Dump Flash Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            binding_data.IsUpdateRunning = false;
        }
        /// <summary>
        /// The busy flag is set by ReadFlash only after a file is chosen, so cancelling the dialog
        /// leaves it unchanged.
        /// </summary>
        private void DumpFlash_Click(object sender, RoutedEventArgs e) {
            if (binding_data.IsUpdateRunning) {
                return;
            }
            initVersion();
            System.Threading.Thread th = new System.Threading.Thread(ReadFlash);
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.Start();
        }
        /// <summary>
        /// Typing RepeatOn or RepeatOff into the address box and pressing Enter shows or hides the
        /// regression controls.
        /// </summary>
        private void tbBDA_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Return) {
                if (tbBDA.Text == "RepeatOn") {
                    gridRegression.Visibility = System.Windows.Visibility.Visible;
                }
                else if (tbBDA.Text == "RepeatOff") {
                    gridRegression.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Puts the repeat timer in update mode by detaching the inquiry handler and attaching the
        /// update handler. Each tick, every tbInterval milliseconds, then calls Update_Click, and a
        /// non-numeric interval makes Convert.ToInt32 throw. Both start buttons stay disabled until
        /// StopRepeat_Click.
        /// </summary>
        private void RepeatFota_Click(object sender, RoutedEventArgs e) {
            if (_timer_repeat != null) {
                _timer_repeat.Stop();
            }
            else {
                _timer_repeat = new System.Timers.Timer();
            }
            _timer_repeat.Interval = (double)Convert.ToInt32(tbInterval.Text);
            _timer_repeat.Elapsed -= new System.Timers.ElapsedEventHandler(_timer_repeat_Elapsed_inquiry);
            _timer_repeat.Elapsed += new System.Timers.ElapsedEventHandler(_timer_repeat_Elapsed_update);
            _timer_repeat.Start();
            btnRepeatStart.IsEnabled = false;
            btnRepeatInquiry.IsEnabled = false;
        }

        /// <summary>
        /// Ticks arrive on a thread-pool thread. Update_Click re-posts to the UI thread and returns
        /// while a run is still going, so overlapping ticks are skipped.
        /// </summary>
        private void _timer_repeat_Elapsed_update(object sender, System.Timers.ElapsedEventArgs e) {
            Update_Click(null, null);
        }
        /// <summary>
        /// Inquiry ticks behave the same way through Inquiry_Click and its busy check.
        /// </summary>
        private void _timer_repeat_Elapsed_inquiry(object sender, System.Timers.ElapsedEventArgs e) {
            Inquiry_Click(null, null);
        }
        /// <summary>
        /// Same setup as RepeatFota_Click, except that each tick starts an inquiry.
        /// </summary>
        private void RepeatInquiry_Click(object sender, RoutedEventArgs e) {
            if (_timer_repeat != null) {
                _timer_repeat.Stop();
            }
            else {
                _timer_repeat = new System.Timers.Timer();
            }
            _timer_repeat.Elapsed -= new System.Timers.ElapsedEventHandler(_timer_repeat_Elapsed_update);
            _timer_repeat.Elapsed += new System.Timers.ElapsedEventHandler(_timer_repeat_Elapsed_inquiry);
            _timer_repeat.Interval = (double)Convert.ToInt32(tbInterval.Text);
            _timer_repeat.Start();
            btnRepeatStart.IsEnabled = false;
            btnRepeatInquiry.IsEnabled = false;
        }

        /// <summary>
        /// Detaches both handlers before stopping, so either mode can reuse the timer later, and
        /// re-enables both start buttons.
        /// </summary>
        private void StopRepeat_Click(object sender, RoutedEventArgs e) {
            if (_timer_repeat != null) {
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_update;
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_inquiry;
                _timer_repeat.Stop();
            }
            btnRepeatStart.IsEnabled = true;
            btnRepeatInquiry.IsEnabled = true;
        }

        /// <summary>
        /// Worker-thread body of the backup button; param is the chosen file path passed through
        /// Thread.Start. It connects to the device through the dongle, calls loadNvAsNvrFile with
        /// that path, then disconnects and tears down like the other operations.
        /// </summary>
        private void BackupNvr(object param) {
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            string file_path = param.ToString();
            try {
                init();
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).registerCallback(
                    Gardavex.Project._Controller.BtApiCommand.RACE_AIR_DONGLE_UPGRADE,
                    CreateObserverFuncInstence(id));
                if (0 != _Controller.BtApiManager.Inst.getHandleById(id).ConnectDeviceByDongle(bda)) {
                    throw new Exception("ConnectDeviceByDongle fail");
                }
                try {
                    _Controller.BtApiManager.Inst.getHandleById(id).dspRealtimeSuspend();
                }
                catch (Exception ex) {
                    WriteMessage(ex.Message);
                }
                _Controller.BtApiManager.Inst.getHandleById(id).loadNvAsNvrFile(file_path);

                _Controller.BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();

                updateButtonBackground(btnBackupNvr, Brushes.LightGreen);
                WriteMessage("Backup nvr Succeeded");
            }
            catch (Exception ex) {
                _Controller.BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                updateButtonBackground(btnBackupNvr, Brushes.Red);
                WriteMessage("Backup nvr Failed: " + ex.Message);
            }
            binding_data.IsUpdateRunning = false;
        }
        private void BackupNvr_Click(object sender, RoutedEventArgs e) {
            if (binding_data.IsUpdateRunning) {
                return;
            }
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog() {
                Filter = "Gardavex NV File|*.nvr"
            };
            // The file dialog runs on the UI thread, and only the chosen path is handed to the
            // worker.
            if (true == sfd.ShowDialog()) {
                initVersion();
                System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(BackupNvr));
                th.Start(sfd.FileName);
            }
        }
        /// <summary>
        /// Cancels the scan on the dongle before closing the port. It also clears the auto-run
        /// flag, so the next auto-run tick may start again.
        /// </summary>
        private void StopInquiry_Click(object sender, RoutedEventArgs e) {
            _inquiry_timer.Stop();
            _Controller.BtApiManager.Inst.getHandleById(id).InquiryCancel();
            _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
            resetDongle();

            binding_data.IsUpdateRunning = false;
            binding_data.IsInquiryRunning = false;
            if (_is_auto_fota_ongoing) {
                _is_auto_fota_ongoing = false;
            }
        }

        /// <summary>
        /// The button's text holds the on/off state. Starting arms a one-shot 1000 ms timer, and
        /// detaching before attaching leaves a single handler. Stopping detaches the handler and
        /// stops the timer but lets a cycle already in progress finish.
        /// </summary>
        private void AutoFota_Click(object sender, RoutedEventArgs e) {
            if (btnAutoStart.Content.ToString() == "Start Auto Run") {
                btnAutoStart.Content = "Stop Auto Run";
                if (_timer_auto_fota != null) {
                    _timer_auto_fota.Stop();
                    _timer_auto_fota.Elapsed -= _timer_auto_fota_update;
                }
                else {
                    _timer_auto_fota = new System.Timers.Timer();
                }
                _timer_auto_fota.AutoReset = false;
                _timer_auto_fota.Interval = 1000;
                _timer_auto_fota.Elapsed -= _timer_auto_fota_update;
                _timer_auto_fota.Elapsed += _timer_auto_fota_update;
                _timer_auto_fota.Start();
            }
            else if (btnAutoStart.Content.ToString() == "Stop Auto Run") {
                btnAutoStart.Content = "Start Auto Run";
                if (_timer_auto_fota != null) {
                    _timer_auto_fota.Elapsed -= _timer_auto_fota_update;
                    _timer_auto_fota.Stop();
                }
            }
        }

        /// <summary>
        /// A tick returns at once while a cycle is running. Otherwise it restarts the timer as a
        /// repeating 10000 ms timer, marks a cycle and starts an inquiry, whose completion picks
        /// the first device and starts the update. Started at t=0, the first cycle begins at 1 s
        /// and later ticks come at 11 s, 21 s and so on; any tick that finds the previous cycle
        /// unfinished is skipped.
        /// </summary>
        private void _timer_auto_fota_update(object sender, System.Timers.ElapsedEventArgs e) {
            if (_is_auto_fota_ongoing) return;
            if (_timer_auto_fota != null) {
                _timer_auto_fota.Stop();
                _timer_auto_fota.AutoReset = true;
                _timer_auto_fota.Interval = 10000;
                _timer_auto_fota.Start();
            }
            _is_auto_fota_ongoing = true;
            Inquiry_Click(null, null);
        }

        /// <summary>
        /// Engineer shows the stress-test group and Normal hides it; any other state leaves it as
        /// it is.
        /// </summary>
        public void ChangePrivilege(PrivilegeArg arg) {
            if (arg.state == PrivilegeState.Engineer) {
                groupStressTest.Visibility = Visibility.Visible;
            }
            else if (arg.state == PrivilegeState.Normal) {
                groupStressTest.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs on the UI thread rather than a worker, so the window waits for the connect and the
        /// query. Unlike the other operations, it ends without calling resetDongle.
        /// </summary>
        private void QueryFwVersion_Click(object sender, RoutedEventArgs e) {
            if (binding_data.IsUpdateRunning) {
                return;
            }
            if (binding_data.BarCodeBdAddress == "") {
                tbProgress.Text = "Please select device first";
                return;
            }

            string bda = binding_data.BarCodeBdAddress;

            binding_data.IsUpdateRunning = true;
            try {
                init();
                _Controller.BtApiManager.Inst.getHandleById(id).openComport(binding_data.DongleComport, "3000000", true, "h4");
                _Controller.BtApiManager.Inst.getHandleById(id).registerCallback(
                    Gardavex.Project._Controller.BtApiCommand.RACE_AIR_DONGLE_UPGRADE,
                    CreateObserverFuncInstence(id));
                if (0 != _Controller.BtApiManager.Inst.getHandleById(id).ConnectDeviceByDongle(bda)) {
                    MessageBox.Show("Connect fail", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    throw new Exception("Connect fail.");
                }
                string fw_version = "";
                // The version is shown only when the query reports success; otherwise the query
                // fails.
                if (_Controller.BtApiManager.Inst.getHandleById(id).queryFwVersion(ref fw_version)) {
                    MessageBox.Show("FW Version: " + fw_version, "FW Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else {
                    throw new Exception("Query FW version fail.");
                }

                _Controller.BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();

                updateButtonBackground(btnQueryFwVersion, Brushes.LightGreen);
                WriteMessage("Query Fw version Succeeded");
            }
            catch (Exception ex) {
                _Controller.BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                _Controller.BtApiManager.Inst.getHandleById(id).unregisterCallback();
                _Controller.BtApiManager.Inst.getHandleById(id).closeComport();
                updateButtonBackground(btnQueryFwVersion, Brushes.Red);
                WriteMessage("queryFwVersion Failed: " + ex.Message);
            }
            binding_data.IsUpdateRunning = false;

        }
    }
}
