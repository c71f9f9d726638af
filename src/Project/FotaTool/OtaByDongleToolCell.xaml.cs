/*
 * A WPF panel that drives a Bluetooth dongle over a serial port to find nearby devices and then
 * act on one of them: a firmware update, an NVR key update, a device-name update, a sleep-mode
 * change, a flash dump or an NV backup. Button handlers check the shared IsUpdateRunning flag, set
 * it, and run the long job on a new thread. Each job recreates the API handle with init, opens the
 * port, works on the address in BarCodeBdAddress, then closes the port and resets the dongle on
 * both success and failure. Inquiry results arrive through a callback, are moved onto the UI
 * thread, filtered by RSSI and name, and listed in a grid whose selection sets the target address.
 * Timers can repeat inquiries or updates, and an auto mode chains an inquiry, a pick of the first
 * listed device, and a full update.
 */
using Gardavex.Project._Controller;
using Gardavex.Project.FastConnectTool;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Gardavex.Utility;

namespace Gardavex.Project.FotaTool
{
    /// <summary>
    /// Interaction logic for OtaByDongleToolCell.xaml
    /// </summary>
    public partial class OtaByDongleToolCell : UserControl
    {
        /// <summary>
        /// Set by SetBindingData and read by the inquiry filter and by every update job for file
        /// paths, thresholds and update flags, so SetBindingData must run before any of them.
        /// </summary>
        private OtaByDongleDescription fota_tool_description;
        /// <summary>
        /// Each message goes to two places: the current handle's log with an "[ota] " prefix, and
        /// the shared message area without the prefix. It is called from worker threads as well as
        /// the UI thread.
        /// </summary>
        private void WriteMessage(string msg)
        {
            // The handle is looked up by the current id on every call, so after init replaces the
            // handle, the log goes to the new one.
            BtApiManager.Inst.getHandleById(this.id).writeLog("[ota] " + msg);
            MessageAreaManager.Inst.SendMessage(1, msg);

        }

        /// <summary>
        /// Created on the first inquiry and reused afterwards. Its Elapsed event fires on a
        /// thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer _inquiry_timer;

        #region Inquiry Data
        /// <summary>
        /// The sorted, capped view that the grid shows. It is rebuilt from the dictionary below
        /// after each change, so it never holds anything the dictionary lacks.
        /// </summary>
        private List<InquiryData> _inquiry_data_list = new List<InquiryData>();
        /// <summary>
        /// Holds one entry per Bluetooth address for the current inquiry. It is emptied when an
        /// inquiry starts and shrinks when a job finishes on a device.
        /// </summary>
        private Dictionary<string, InquiryData> _bd_addr_to_inquiry_data = new Dictionary<string, InquiryData>();
        #endregion

        /// <summary>
        /// Shared by the UI and worker threads. IsUpdateRunning is the busy flag that keeps a
        /// second dongle job from starting, and BarCodeBdAddress is the target that every job
        /// reads.
        /// </summary>
        private OtaByDongleToolCellBindaingData binding_data = new OtaByDongleToolCellBindaingData();
        /// <summary>
        /// constructor
        /// </summary>
        public OtaByDongleToolCell()
        {
            InitializeComponent();
            // XAML bindings resolve against binding_data, so the panel's controls follow its
            // properties.
            this.DataContext = binding_data;
        }
        ~OtaByDongleToolCell()
        {
            // Timers exist only after their start handlers have run, so each one is null-checked
            // before its handlers are detached.
            if (_inquiry_timer != null)
            {
                _inquiry_timer.Elapsed -= inquiryElapsed;
            }
            if (_timer_repeat != null)
            {
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_update;
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_inquiry;
            }
        }
        /// <summary>
        /// The BtApiManager handle number used by every call in this panel. init replaces it with a
        /// new handle before each device job.
        /// </summary>
        public int id { get; set; }
        public void SetIsEngineerMode(bool is_engineer_mode)
        {
            // Stored on the binding data so the XAML can react to it. The panel's own logic never
            // reads it.
            binding_data.IsEngineerMode = is_engineer_mode;
        }
        public void SetBindingData(OtaByDongleDescription fota_tool_description)
        {
            // The description is kept for later jobs, and its cell data becomes the binding source
            // for the panel's layout options.
            this.fota_tool_description = fota_tool_description;
            binding_data.CellXml = fota_tool_description.CellBindingData;

            // When a custom layout is configured, it replaces the whole grid content. A missing
            // file throws before anything is cleared, so the existing layout stays in place.
            if (binding_data.CellXml.IsUseCustomXaml)
            {
                if (!File.Exists(binding_data.CellXml.XamlPath))
                {
                    throw new Exception("Xaml file not exist");
                }
                mainGrid.Children.Clear();
                UIElement element;
                using (StreamReader reader = new StreamReader(binding_data.CellXml.XamlPath))
                {
                    // XamlReader parses the stream at run time. The reader disposes of the stream
                    // only after the element is built.
                    element = XamlReader.Load(reader.BaseStream) as UIElement;
                }
                mainGrid.Children.Add(element);
            }

        }
        /// <summary>
        /// Runs on a timer thread 15 s after an inquiry starts and ends it if no InquiryFinished
        /// arrived. It closes the port and resets the dongle, then frees the panel for other
        /// operations, and lets the next auto tick start a new inquiry.
        /// </summary>
        private void inquiryElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped first so that a slow close or reset cannot let the timer fire again during
            // cleanup.
            _inquiry_timer.Stop();
            BtApiManager.Inst.getHandleById(this.id).closeComport();
            // resetDongle opens the port on its own, so it is called only after the port is closed
            // here.
            resetDongle();

            binding_data.IsUpdateRunning = false;
            binding_data.IsInquiryRunning = false;
            // Clearing this lets _timer_auto_fota_update start another inquiry on its next tick.
            _is_auto_fota_ongoing = false;
        }
        private void Inquiry_Click(object sender, RoutedEventArgs e)
        {
            // Timer handlers call this method from a pool thread. The call is re-posted to the
            // dispatcher because it touches the grid and the binding data.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        this.Inquiry_Click(sender, e);
                    }));
                return;
            }


            // A running job or inquiry blocks a new inquiry. The request is simply dropped, with
            // no message.
            if (binding_data.IsUpdateRunning)
            {
                return;
            }

            try
            {
                // Both flags are set before the port opens, so the busy state shows even if the
                // open throws and the catch then clears it.
                binding_data.IsUpdateRunning = true;
                binding_data.IsInquiryRunning = true;
                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                // Inquiry uses the current handle and does not call init, so there is no handle
                // swap here. Results come back through ObserverFunc.
                BtApiManager.Inst.getHandleById(this.id).registerCallback(2, this.CreateObserverFuncInstence(this.id));
                // Earlier results are discarded, so the grid shows only devices found by this
                // inquiry.
                _inquiry_data_list.Clear();
                _bd_addr_to_inquiry_data.Clear();

                // The timer and its single Elapsed handler are created once. Later inquiries only
                // restart the 15000 ms countdown, so a new inquiry gets the full 15 s.
                if (_inquiry_timer != null)
                {
                    _inquiry_timer.Stop();
                }
                else
                {
                    _inquiry_timer = new System.Timers.Timer();
                    _inquiry_timer.Interval = 15000;
                    _inquiry_timer.Elapsed += new ElapsedEventHandler(inquiryElapsed);
                }
                _inquiry_timer.Start();

                // The grid is reset to null and back to the same list because a plain List gives
                // no change notice, and this forces the DataGrid to re-read it.
                dataGridInquiriedList.ItemsSource = null;
                dataGridInquiriedList.ItemsSource = _inquiry_data_list;
                // The inquiry is started last, once the callback, the cleared lists and the
                // timeout are all in place.
                BtApiManager.Inst.getHandleById(this.id).inquiry();
            }
            catch (Exception ex)
            {
                // Any failure during setup goes through the same cleanup as a timeout, which stops
                // the timer, closes the port, resets the dongle and frees the panel, before the
                // user is shown the error.
                if (_inquiry_timer != null)
                {
                    _inquiry_timer.Stop();
                }
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                binding_data.IsUpdateRunning = false;
                binding_data.IsInquiryRunning = false;

                MessageBox.Show("Inquiry Failed. Please check the log file for detailed information\r\n\r\n" + ex.Message, "Inquiry Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Receives every callback from the dongle API. Progress and the two firmware version
        /// strings go straight to text blocks. Any other message is read as an XML Result with a
        /// Name and a list of key/value pairs, where "InquiryResult" adds a device and
        /// "InquiryFinished" ends the inquiry.
        /// </summary>
        public void ObserverFunc(int handle_id, string filter, string msg)
        {
            // The API calls this on its own thread, and the method re-posts itself to the UI
            // thread before touching any control or list.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        this.ObserverFunc(handle_id, filter, msg);
                    }));
                return;
            }

            if (filter == "progress")
            {
                tbProgress.Text = msg;
                return;
            }

            if (filter == "OriginalFwVersion")
            {
                tbOrigFwVer.Text = msg;
                return;
            }

            if (filter == "PresentFwVersion")
            {
                tbPresFwVer.Text = msg;
                return;
            }


            try
            {
                // A message that is not valid Result XML throws and lands in the catch below,
                // which ends any inquiry that is running.
                ObserverMsgResult result = XmlSerializeHelper.Deserialize<ObserverMsgResult>(msg, "Result");
                if (result.Name == "InquiryResult")
                {
                    InquiryData data = null;
                    // Only the first value whose key starts with "data" is used. A result with no
                    // such value is ignored.
                    foreach (ObserverMsgValueClass value_class in result.ValueList)
                    {
                        if (value_class.Key.StartsWith("data"))
                        {
                            string data_str = value_class.Value;
                            if (data_str.StartsWith("0x"))
                            {
                                data_str = data_str.Substring(2);
                            }
                            byte[] data_array = DataConverter.hexStringToByteArray(data_str);
                            // The hex text is reversed into byte order before InquiryData parses
                            // it, so the last byte pair of the string becomes index 0 of the
                            // array.
                            Array.Reverse(data_array);
                            data = new InquiryData(data_array);
                            break;
                        }
                    }
                    if (data == null)
                    {
                        return;
                    }
                    // An RSSI that does not parse is compared as -100 against the threshold.
                    int int_RssiThreshold;
                    if (!int.TryParse(data.RSSI, out int_RssiThreshold)) int_RssiThreshold = -100;
                    // A device is kept only if its RSSI is strictly above the threshold. With a
                    // threshold of -70, "-69" is kept and "-70" is dropped.
                    if (int_RssiThreshold <= this.fota_tool_description.InquiryRssiThreshold)
                    {
                        return;
                    }

                    // While the name filter is on, devices with no name are dropped. A name must
                    // contain the text box value, with a case-sensitive match, and empty filter
                    // text lets every named device through.
                    if (_is_filter_dev_name)
                    {
                        if (!string.IsNullOrEmpty(data.device_name))
                        {
                            string filter_text = this.tbDeviceName.Text;
                            if (!data.device_name.Contains(filter_text))
                            {
                                return;
                            }
                        }
                        else { return; }
                    }


                    // The first report of an address is kept. A later report replaces it only if
                    // that report carries a name, so a named entry is never overwritten by an
                    // unnamed one.
                    if (!_bd_addr_to_inquiry_data.ContainsKey(data.bd_address))
                    {
                        _bd_addr_to_inquiry_data.Add(data.bd_address, data);
                    }
                    else if (!string.IsNullOrEmpty(data.device_name))
                    {
                        _bd_addr_to_inquiry_data[data.bd_address] = data;
                    }

                    // The view is rebuilt from the dictionary, sorted by InquiryData's own
                    // ordering, and cut to InquiryMaxCount. With a cap of 5 and 8 known addresses,
                    // the first 5 after sorting are shown. The other 3 stay in the dictionary and
                    // can reappear after later reports.
                    _inquiry_data_list.Clear();
                    foreach (string bd_addr in _bd_addr_to_inquiry_data.Keys)
                    {
                        _inquiry_data_list.Add(_bd_addr_to_inquiry_data[bd_addr]);
                    }
                    _inquiry_data_list.Sort();
                    if (_inquiry_data_list.Count > this.fota_tool_description.InquiryMaxCount)
                    {
                        _inquiry_data_list.RemoveRange(this.fota_tool_description.InquiryMaxCount, _inquiry_data_list.Count - this.fota_tool_description.InquiryMaxCount);
                    }

                    dataGridInquiriedList.ItemsSource = null;
                    dataGridInquiriedList.ItemsSource = _inquiry_data_list;
                }
                // Normal end of an inquiry: the same cleanup as the timeout, then in auto mode the
                // chain continues into a full update.
                if (result.Name == "InquiryFinished")
                {
                    if (_inquiry_timer != null)
                    {
                        _inquiry_timer.Stop();
                    }
                    BtApiManager.Inst.getHandleById(this.id).closeComport();
                    resetDongle();
                    binding_data.IsUpdateRunning = false;
                    binding_data.IsInquiryRunning = false;

                    if (_is_auto_fota_ongoing)
                    {
                        // In auto mode the first row of the sorted list becomes the target. If the
                        // list is empty, whatever CurrentItem already holds decides, and null ends
                        // this auto cycle.
                        if (_inquiry_data_list.Count != 0)
                        {
                            dataGridInquiriedList.CurrentItem = _inquiry_data_list[0];
                        }
                        InquiryData data = dataGridInquiriedList.CurrentItem as InquiryData;
                        if (data == null)
                        {
                            _is_auto_fota_ongoing = false;
                            return;
                        }
                        else
                        {
                            this.binding_data.BarCodeBdAddress = data.bd_address;
                            // IsUpdateRunning was cleared just above, so Update_Click passes its
                            // busy check and starts UpdateAll on a worker thread with
                            // _is_auto_fota_ongoing still set.
                            this.Update_Click(null, null);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception here, including bad XML or hex, goes through the full inquiry
                // cleanup, so the port and dongle are released before the details are shown.
                if (_inquiry_timer != null)
                {
                    _inquiry_timer.Stop();
                }
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                binding_data.IsUpdateRunning = false;
                binding_data.IsInquiryRunning = false;

                MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }


        }


        /// <summary>
        /// Wraps ObserverFunc in the API's callback delegate type and captures the handle id for
        /// it. Each job registers a fresh wrapper on its new handle after init.
        /// </summary>
        public BtApiHandle.csharp_callback CreateObserverFuncInstence(int handle_id)
        {
            return delegate (string filter, string msg)
            {
                this.ObserverFunc(handle_id, filter, msg);
            };
        }

        /// <summary>
        /// Called from worker threads after a job succeeds, to drop the finished device's row. It
        /// marshals to the UI thread. Unlike ObserverFunc, it rebuilds the view without sorting or
        /// capping it, and an address that is not present changes nothing.
        /// </summary>
        private void removeInquiryResult(string bd_addr)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        this.removeInquiryResult(bd_addr);
                    }));
                return;
            }
            if (_bd_addr_to_inquiry_data.ContainsKey(bd_addr))
            {
                _bd_addr_to_inquiry_data.Remove(bd_addr);
            }
            else { return; }

            _inquiry_data_list.Clear();
            foreach (string addr in _bd_addr_to_inquiry_data.Keys)
            {
                _inquiry_data_list.Add(_bd_addr_to_inquiry_data[addr]);
            }
            dataGridInquiriedList.ItemsSource = null;
            dataGridInquiriedList.ItemsSource = _inquiry_data_list;
        }

        /// <summary>
        /// Worker-thread jobs use this to colour result buttons. It re-posts itself to the
        /// dispatcher when needed.
        /// </summary>
        public void updateButtonBackground(Button btn, Brush color)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        this.updateButtonBackground(btn, color);
                    }));
                return;
            }
            btn.Background = color;
        }

        private void dataGridInquiriedList_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            // A selected row's address becomes the target of the next job. A click outside the
            // rows leaves the address as it was.
            InquiryData data = dataGridInquiriedList.CurrentItem as InquiryData;
            if (data == null)
            {
                return;
            }
            this.binding_data.BarCodeBdAddress = data.bd_address;
        }

        /// <summary>
        /// Opens the port by itself, resets the dongle, and closes the port again, so callers must
        /// close their own port first. A failure is shown in a message box and not rethrown, so the
        /// caller's cleanup still finishes.
        /// </summary>
        public void resetDongle()
        {


            try
            {
                BtApiManager.Inst.getHandleById(id).openComport(
                            binding_data.DongleComport,
                            "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                BtApiManager.Inst.getHandleById(this.id).resetAirDongle();
                BtApiManager.Inst.getHandleById(this.id).closeComport();
            }
            catch (Exception e)
            {
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                MessageBox.Show(e.Message, "Reset air update dongle failed", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }
        /// <summary>
        /// Every device job calls this first. It greys four of the result buttons, then destroys
        /// the current API handle and creates a new one, which changes id. btnUpdateAll keeps its
        /// colour.
        /// </summary>
        public void init()
        {
            updateButtonBackground(this.btnUpdateNvr, Brushes.LightGray);
            updateButtonBackground(this.btnUpdateDevName, Brushes.LightGray);
            updateButtonBackground(this.btnDumpFlash, Brushes.LightGray);
            updateButtonBackground(this.btnBackupNvr, Brushes.LightGray);

            BtApiManager.Inst.destroyHandle(id);
            this.id = BtApiManager.Inst.createHandle();

        }
        /// <summary>
        /// Runs on a worker thread. UI changes go through updateButtonBackground and WriteMessage.
        /// The click handler has already set IsUpdateRunning, so no second operation starts.
        /// </summary>
        public void UpdateNvr()
        {
            // IsUpdateRunning is set again on this thread, and this method clears it when the job
            // ends.
            binding_data.IsUpdateRunning = true;
            // The address is read once, so a selection change during the job does not affect the
            // target or the log lines.
            string bda = binding_data.BarCodeBdAddress;
            try
            {
                init();
                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                // The observer goes on the new handle made by init, so progress text reaches
                // tbProgress during the NVR write.
                BtApiManager.Inst.getHandleById(this.id).registerCallback(8, this.CreateObserverFuncInstence(this.id));

                UpdateNvkeyFromNvr(bda);
                // The port is closed before the reset because resetDongle reopens it itself.
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                removeInquiryResult(bda);
                updateButtonBackground(this.btnUpdateNvr, Brushes.LightGreen);
                WriteMessage("Update NVR Completed: BD address 0x" + bda);
            }
            catch (Exception ex)
            {
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();

                updateButtonBackground(this.btnUpdateNvr, Brushes.Red);
                WriteMessage("Update NVR Failed: BD address 0x" + bda + ". " + ex.Message);
            }
            // Every exception is caught above, so this line runs on both success and failure.
            binding_data.IsUpdateRunning = false;
        }
        private void initVersion()
        {
            // Called from click handlers and possibly from timer threads, so it re-posts itself to
            // the UI thread before clearing the text.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(this.initVersion));
                return;
            }

            // Progress and both version boxes are cleared before each job, so values left from an
            // earlier device are not shown.
            tbProgress.Text = "";
            tbOrigFwVer.Text = "";
            tbPresFwVer.Text = "";
        }
        /// <summary>
        /// Like Update and Update Device Name, this handler starts nothing while another dongle
        /// operation runs.
        /// </summary>
        private void UpdateNvr_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            // The flag is set on the UI thread before the thread starts, so a second click in the
            // meantime is ignored.
            binding_data.IsUpdateRunning = true;
            initVersion();
            Thread update_nvr_thread = new Thread(UpdateNvr);
            update_nvr_thread.Start();
        }
        /// <summary>
        /// Writes a small NVR file that sets keys 0xF202 and 0xF203 to the same value: the UTF-8
        /// bytes of the configured name, as hex with no separator. The name "AB" gives the bytes
        /// 0x41 and 0x42. The file sits in the application folder and is overwritten on each call,
        /// and its path is returned.
        /// </summary>
        private string writeDevnameNvr()
        {
            StringBuilder nvr_builder = new StringBuilder();

            string devname_file = AppDomain.CurrentDomain.BaseDirectory + "\\ota.nvr";

            byte[] devname_ascii = ASCIIEncoding.UTF8.GetBytes(this.fota_tool_description.DevName.input);
            nvr_builder.AppendLine("&0xF202 = " + DataConverter.byteArrayToHexString(devname_ascii, ""));
            nvr_builder.AppendLine("&0xF203 = " + DataConverter.byteArrayToHexString(devname_ascii, ""));
            File.WriteAllText(devname_file, nvr_builder.ToString());

            return devname_file;
        }
        /// <summary>
        /// Follows the same steps as UpdateNvr, but writes the generated name file and registers no
        /// observer on the new handle.
        /// </summary>
        private void UpdateDevName()
        {
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            try
            {
                init();
                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                UpdateDevnameFromNvr(bda);
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                removeInquiryResult(bda);
                updateButtonBackground(this.btnUpdateDevName, Brushes.LightGreen);
                WriteMessage("OTA updates device name Completed: BD address 0x" + bda);
            }
            catch (Exception ex)
            {
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();


                updateButtonBackground(this.btnUpdateDevName, Brushes.Red);
                WriteMessage("OTA updates device name failed: BD address 0x" + bda + ". " + ex.Message);
            }
            binding_data.IsUpdateRunning = false;

        }
        private void UpdateDevName_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            binding_data.IsUpdateRunning = true;
            initVersion();
            Thread thread = new Thread(UpdateDevName);
            thread.Start();
        }
        /// <summary>
        /// Sends the package and file-system images to the device at bda. A nonzero return from
        /// startFota becomes an exception, so the caller's catch handles cleanup and reporting.
        /// </summary>
        public void UpdateFota(string bda)
        {
            WriteMessage("Update FOTA");

            int ret = BtApiManager.Inst.getHandleById(this.id).startFota(
                this.fota_tool_description.ota_package_bin.input,
                this.fota_tool_description.ota_file_system_bin.input,
                bda,
                true, false, "", "", false, "", false, "", 0);
            if (ret != 0)
            {
                throw new Exception("FOTA failed. Please check the log file for detailed information. ");
            }
        }
        /// <summary>
        /// Sends the configured NVR file to the device with the description's final action. A
        /// nonzero return throws.
        /// </summary>
        public void UpdateNvkeyFromNvr(string bda)
        {
            WriteMessage("Update NVR");
            int ret = BtApiManager.Inst.getHandleById(this.id).updateNvr(this.fota_tool_description.nvr.input, bda, true, false, this.fota_tool_description._final_action);
            if (ret != 0)
            {
                throw new Exception("Update NVR failed. Please check the log file for detailed information. ");
            }
        }
        /// <summary>
        /// Builds the temporary name file first, then sends it the same way as the configured NVR
        /// file, with the same final action.
        /// </summary>
        public void UpdateDevnameFromNvr(string bda)
        {
            WriteMessage("Update DEVNAME");
            string tmp = writeDevnameNvr();
            int ret = BtApiManager.Inst.getHandleById(this.id).updateNvr(tmp, bda, true, false, this.fota_tool_description._final_action);
            if (ret != 0)
            {
                throw new Exception("OTA updates device name failed. Please check the log file for detailed information. ");
            }
        }

        /// <summary>
        /// Runs the full update. FOTA happens only when both the package and the file-system image
        /// are marked for update. The NVR file follows, then the device name. In auto mode the
        /// device is then connected, powered off and disconnected.
        /// </summary>
        public void UpdateAll()
        {
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            try
            {
                init();
                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                BtApiManager.Inst.getHandleById(this.id).registerCallback(8, this.CreateObserverFuncInstence(this.id));
                // If only one of the two images is marked, FOTA is skipped entirely rather than
                // sending just that one.
                if (this.fota_tool_description.ota_package_bin.IsNeedUpdate && this.fota_tool_description.ota_file_system_bin.IsNeedUpdate)
                {
                    UpdateFota(bda);
                }

                if (this.fota_tool_description.nvr.IsNeedUpdate)
                {
                    UpdateNvkeyFromNvr(bda);
                }

                if (this.fota_tool_description.DevName.IsNeedUpdate)
                {
                    // The 500 ms pause applies only when an NVR update ran just before the name
                    // update.
                    if (this.fota_tool_description.nvr.IsNeedUpdate)
                    {
                        Thread.Sleep(500);
                    }
                    UpdateDevnameFromNvr(bda);
                }
                if (_is_auto_fota_ongoing)
                {
                    // A failed connect shows a box and then throws, so the job is reported as
                    // failed and cleaned up like any other error.
                    if (BtApiManager.Inst.getHandleById(id).ConnectDeviceByDongle(bda) != 0)
                    {
                        MessageBox.Show("Connect fail", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        throw new Exception("Connect fail.");
                    }
                    BtApiManager.Inst.getHandleById(id).PowerOff();
                    BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                    _is_auto_fota_ongoing = false;
                }

                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                removeInquiryResult(bda);
                updateButtonBackground(this.btnUpdateAll, Brushes.LightGreen);
                WriteMessage("FOTA Completed: BD address 0x" + bda);
            }
            catch (Exception ex)
            {
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                updateButtonBackground(this.btnUpdateAll, Brushes.Red);
                WriteMessage("FOTA Failed: BD address 0x" + bda + ". " + ex.Message);
            }
            finally
            {
                // The auto flag is cleared on success or failure, so the next auto tick can start
                // a new inquiry.
                if (_is_auto_fota_ongoing)
                {
                    _is_auto_fota_ongoing = false;
                }
            }
            binding_data.IsUpdateRunning = false;

        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            // Set before the thread starts. This also blocks an auto or repeat timer from starting
            // an overlapping update.
            binding_data.IsUpdateRunning = true;
            initVersion();
            Thread thread = new Thread(UpdateAll);
            thread.Start();
        }

        /// <summary>
        /// Sends only the firmware images, with no check of the IsNeedUpdate flags, and reports
        /// only through messages, with no button colour.
        /// </summary>
        public void UpdatePackage()
        {
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            try
            {
                init();
                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                BtApiManager.Inst.getHandleById(this.id).registerCallback(8, this.CreateObserverFuncInstence(this.id));

                UpdateFota(bda);

                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                removeInquiryResult(bda);
                WriteMessage("FOTA Completed: BD address 0x" + bda);

            }
            catch (Exception ex)
            {
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                WriteMessage("FOTA Failed: BD address 0x" + bda + ". " + ex.Message);
            }
            binding_data.IsUpdateRunning = false;
        }
        private void UpdateFota_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            binding_data.IsUpdateRunning = true;
            initVersion();
            Thread thread = new Thread(UpdatePackage);
            thread.Start();
        }

        /// <summary>
        /// Connects to the device, reads the whole NV key 0xF006, replaces only its first byte with
        /// mode, and writes the whole key back, so the other bytes keep their values.
        /// </summary>
        public void WritePowerLevel(byte mode)
        {
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            try
            {
                init();
                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                BtApiManager.Inst.getHandleById(this.id).registerCallback(8, this.CreateObserverFuncInstence(this.id));
                WriteMessage("BDA:" + bda);

                if (BtApiManager.Inst.getHandleById(id).ConnectDeviceByDongle(bda) != 0)
                {
                    MessageBox.Show("Connect fail", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    throw new Exception("Connect fail.");
                }

                // If closeFwLog returns false, the job fails before any key is touched.
                if (!BtApiManager.Inst.getHandleById(id).closeFwLog())
                {
                    WriteMessage("Close FW log fail!");
                    throw new Exception("Close FW log fail.");
                }

                // A failed DSP suspend is only logged, and the job continues.
                try
                {
                    BtApiManager.Inst.getHandleById(id).dspRealtimeSuspend();
                }
                catch (Exception ex)
                {
                    WriteMessage(ex.Message);
                }

                //Sleep mode
                ushort key = 0xF006;
                byte[] value = BtApiManager.Inst.getHandleById(id).nvkeyReadFullKey(key);
                // BitConverter joins bytes with dashes, and the dashes are removed for the log.
                // The bytes {0x01, 0x02} print as "0102".
                WriteMessage("nvkey 0x" + key.ToString("X4") + "=" + BitConverter.ToString(value).Replace("-", ""));

                // An empty key value throws here, and the catch handles the error.
                value[0] = mode;
                BtApiManager.Inst.getHandleById(id).nvkeyWriteFullKey(key, value);

                BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                // The sleep-mode buttons keep their colour; the result is shown on the Dump Flash
                // button.
                updateButtonBackground(this.btnDumpFlash, Brushes.LightGreen);
                MessageBox.Show("Change Sleep Mode Completed", "Change Succeeded", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                WriteMessage(ex.Message);
                // Cleanup disconnects even if the connect never succeeded.
                BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                BtApiManager.Inst.getHandleById(id).closeComport();
                resetDongle();
                updateButtonBackground(this.btnDumpFlash, Brushes.Red);
                MessageBox.Show(ex.Message, "Change Sleep Mode Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            binding_data.IsUpdateRunning = false;
        }
        public void DisableSleepMode()
        {
            // The mode byte 0x00 goes into the first byte of key 0xF006.
            WritePowerLevel(0x00);
        }
        private void DisableSleepMode_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            // Like the other handlers, this sets the busy flag before the worker thread starts.
            binding_data.IsUpdateRunning = true;
            initVersion();
            Thread thread = new Thread(DisableSleepMode);
            thread.Start();
        }
        public void RestoreSleepMode()
        {
            // The mode byte 0x01 goes into the first byte of key 0xF006.
            WritePowerLevel(0x01);

        }
        private void RestoreSleepMode_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            binding_data.IsUpdateRunning = true;
            initVersion();
            Thread thread = new Thread(RestoreSleepMode);
            thread.Start();

        }
        /// <summary>
        /// Shows a dialog before starting. This method runs on the worker thread that
        /// DumpFlash_Click starts as an STA thread, which the dialog needs.
        /// </summary>
        public void ReadFlash()
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Dump Bin File|*.bin";
            // Cancel makes ShowDialog return false, and the method returns before the busy flag is
            // set or the handle is touched.
            if (!dlg.ShowDialog().Value)
            {
                return;
            }
            string output_file = dlg.FileName;

            // The busy flag is set only here, after the dialog. DumpFlash_Click does not set it.
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            WriteMessage("BDA:" + bda);
            try
            {
                init();

                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000", true, "h4", UartComportSetting.Handshake.DISABLE);
                BtApiManager.Inst.getHandleById(this.id).registerCallback(8, this.CreateObserverFuncInstence(this.id));

                if (BtApiManager.Inst.getHandleById(id).ConnectDeviceByDongle(bda) != 0)
                {
                    MessageBox.Show("Connect fail", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    throw new Exception("Connect fail.");
                }

                if (!BtApiManager.Inst.getHandleById(id).closeFwLog())
                {
                    WriteMessage("Close FW log fail.");
                    throw new Exception("Close FW log fail.");
                }

                try
                {
                    BtApiManager.Inst.getHandleById(id).dspRealtimeSuspend();
                }
                catch (Exception ex)
                {
                    WriteMessage(ex.Message);
                }

                // The dump covers addresses 0 up to 0x20_0000, which is 2,097,152 bytes. A nonzero
                // return from readFlash fails the job.
                uint end_addr = 0x20_0000;
                if (BtApiManager.Inst.getHandleById(this.id).readFlash(output_file, 0, end_addr, 1) != 0)
                {
                    throw new Exception("Dump flash failed. Please check the log file for detailed information. ");
                }

                BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                updateButtonBackground(this.btnDumpFlash, Brushes.LightGreen);
                MessageBox.Show("Dump Flash Completed", "Dump Succeeded", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                WriteMessage(ex.Message);
                BtApiManager.Inst.getHandleById(id).DisconnectDeviceByDongle();
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                updateButtonBackground(this.btnDumpFlash, Brushes.Red);
                MessageBox.Show(ex.Message, "Dump Flash Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            binding_data.IsUpdateRunning = false;
        }
        private void DumpFlash_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            initVersion();
            Thread thread = new Thread(ReadFlash);
            // STA is set because ReadFlash opens a SaveFileDialog on this thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Typing "RepeatOn" or "RepeatOff" into the address box and pressing Enter shows or hides
        /// the repeat controls. Any other text does nothing here.
        /// </summary>
        private void tbBDA_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (tbBDA.Text == "RepeatOn")
                {
                    gridRegression.Visibility = Visibility.Visible;
                }
                else if (tbBDA.Text == "RepeatOff")
                {
                    gridRegression.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Starts a repeating full update every tbInterval milliseconds. Text that is not a number
        /// throws in Convert.ToInt32, and a value of zero or less is rejected by Timer.Interval.
        /// </summary>
        private void RepeatFota_Click(object sender, RoutedEventArgs e)
        {
            if (_timer_repeat != null)
            {
                _timer_repeat.Stop();
            }
            else
            {
                _timer_repeat = new System.Timers.Timer();
            }
            _timer_repeat.Interval = Convert.ToInt32(tbInterval.Text);
            // Only one of the two repeat handlers stays attached to the shared timer. The start
            // buttons are disabled until Stop, which detaches both, so the handler is not added
            // twice.
            _timer_repeat.Elapsed -= _timer_repeat_Elapsed_inquiry;
            _timer_repeat.Elapsed += new ElapsedEventHandler(_timer_repeat_Elapsed_update);
            _timer_repeat.Start();

            btnRepeatStart.IsEnabled = false;
            btnRepeatInquiry.IsEnabled = false;
        }

        private void _timer_repeat_Elapsed_update(object sender, ElapsedEventArgs e)
        {
            // Runs on a pool thread. Update_Click's busy check makes ticks that arrive during a
            // running job do nothing.
            Update_Click(null, null);
        }
        private void _timer_repeat_Elapsed_inquiry(object sender, ElapsedEventArgs e)
        {
            // Inquiry_Click re-posts itself to the UI thread, so calling it from the timer thread
            // is allowed.
            Inquiry_Click(null, null);
        }
        /// <summary>
        /// The mirror image of RepeatFota_Click. The same shared timer is switched over to starting
        /// inquiries.
        /// </summary>
        private void RepeatInquiry_Click(object sender, RoutedEventArgs e)
        {
            if (_timer_repeat != null)
            {
                _timer_repeat.Stop();
            }
            else
            {
                _timer_repeat = new System.Timers.Timer();
            }
            _timer_repeat.Elapsed -= _timer_repeat_Elapsed_update;
            _timer_repeat.Elapsed += new ElapsedEventHandler(_timer_repeat_Elapsed_inquiry);

            _timer_repeat.Interval = Convert.ToInt32(tbInterval.Text);
            _timer_repeat.Start();

            btnRepeatStart.IsEnabled = false;
            btnRepeatInquiry.IsEnabled = false;
        }

        /// <summary>
        /// Detaches both handlers before stopping, so a later start attaches exactly one. A job
        /// that is already running is not stopped.
        /// </summary>
        private void StopRepeat_Click(object sender, RoutedEventArgs e)
        {
            if (_timer_repeat != null)
            {
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_update;
                _timer_repeat.Elapsed -= _timer_repeat_Elapsed_inquiry;
                _timer_repeat.Stop();
            }

            btnRepeatStart.IsEnabled = true;
            btnRepeatInquiry.IsEnabled = true;
        }
        /// <summary>
        /// The save path comes in as the thread start parameter. A failed connect ends the backup
        /// as a failure, so the dongle's own keys are never saved as the device's.
        /// </summary>
        private void BackupNvr(object param)
        {
            // Runs on the thread started by BackupNvr_Click. The busy flag is first set here, not
            // in the click handler.
            binding_data.IsUpdateRunning = true;
            string bda = binding_data.BarCodeBdAddress;
            string path = param.ToString();
            try
            {
                init();
                BtApiManager.Inst.getHandleById(this.id).openComport(
                    binding_data.DongleComport,
                    "3000000",
                    true, "h4", UartComportSetting.Handshake.DISABLE);
                BtApiManager.Inst.getHandleById(this.id).registerCallback(8, this.CreateObserverFuncInstence(this.id));

                if (BtApiManager.Inst.getHandleById(this.id).ConnectDeviceByDongle(bda) != 0)
                {
                    throw new Exception("Connect fail.");
                }
                try
                {
                    BtApiManager.Inst.getHandleById(id).dspRealtimeSuspend();
                }
                catch (Exception ex)
                {
                    WriteMessage(ex.Message);
                }
                // loadNvAsNvrFile gets the path the user chose in the save dialog.
                BtApiManager.Inst.getHandleById(this.id).loadNvAsNvrFile(path);
                BtApiManager.Inst.getHandleById(this.id).DisconnectDeviceByDongle();
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                updateButtonBackground(this.btnBackupNvr, Brushes.LightGreen);
                WriteMessage("Backup nvr Succeeded");
            }
            catch (Exception ex)
            {
                // Disconnect is called even when the connect failed.
                BtApiManager.Inst.getHandleById(this.id).DisconnectDeviceByDongle();
                BtApiManager.Inst.getHandleById(this.id).closeComport();
                resetDongle();
                updateButtonBackground(this.btnBackupNvr, Brushes.Red);
                WriteMessage("Backup nvr Failed: " + ex.Message);
            }
            binding_data.IsUpdateRunning = false;
        }

        private void BackupNvr_Click(object sender, RoutedEventArgs e)
        {
            if (binding_data.IsUpdateRunning)
            {
                return;
            }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Gardavex NV File|*.nvr";
            // The dialog runs on the UI thread, and only a confirmed path starts the worker.
            // Cancel leaves everything unchanged.
            if (dlg.ShowDialog().Value)
            {
                initVersion();
                Thread thread = new Thread(BackupNvr);
                // The file name is passed as the thread's start object, and BackupNvr turns it
                // back into a string.
                thread.Start(dlg.FileName);
            }
        }

        /// <summary>
        /// Runs the same cleanup as the inquiry timeout, but on the user's request. The auto flag
        /// is left as it is.
        /// </summary>
        private void StopInquiry_Click(object sender, RoutedEventArgs e)
        {
            _inquiry_timer.Stop();
            BtApiManager.Inst.getHandleById(this.id).closeComport();
            resetDongle();

            binding_data.IsUpdateRunning = false;
            binding_data.IsInquiryRunning = false;
        }

        private System.Timers.Timer _timer_repeat;

        /// <summary>
        /// True from an auto tick until the chained update finishes or the chain is dropped, and
        /// while it is true further auto ticks are skipped. It is read and written from timer, UI
        /// and worker threads.
        /// </summary>
        private bool _is_auto_fota_ongoing;
        /// <summary>
        /// Drives auto mode. Each tick may start an inquiry, and the rest of the chain runs from
        /// InquiryFinished.
        /// </summary>
        private System.Timers.Timer _timer_auto_fota;
        private void AutoFota_Click(object sender, RoutedEventArgs e)
        {
            // The handler is detached before it is added again, so repeated clicks leave exactly
            // one handler and just restart the timer with the current interval.
            if (_timer_auto_fota != null)
            {
                _timer_auto_fota.Stop();
                _timer_auto_fota.Elapsed -= _timer_auto_fota_update;
            }
            else
            {
                _timer_auto_fota = new System.Timers.Timer();
            }
            _timer_auto_fota.Interval = Convert.ToInt32(tbInterval.Text);
            _timer_auto_fota.Elapsed -= _timer_auto_fota_update;
            _timer_auto_fota.Elapsed += new ElapsedEventHandler(_timer_auto_fota_update);
            _timer_auto_fota.Start();
        }

        private void _timer_auto_fota_update(object sender, ElapsedEventArgs e)
        {
            // A tick that arrives while an auto cycle is still running is skipped, so cycles do
            // not overlap.
            if (_is_auto_fota_ongoing)
            {
                return;
            }
            _is_auto_fota_ongoing = true;
            this.Inquiry_Click(null, null);
        }

        /// <summary>
        /// Stops future auto ticks. A cycle that has already started runs to its end.
        /// </summary>
        private void btnAutoCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_timer_auto_fota != null)
            {
                _timer_auto_fota.Elapsed -= _timer_auto_fota_update;
                _timer_auto_fota.Stop();
            }
        }
        /// <summary>
        /// Read by ObserverFunc for each inquiry result. It is updated only by the checkbox
        /// handler.
        /// </summary>
        bool _is_filter_dev_name = false;

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The flag is set from IsChecked rather than from which event fired, so it follows the
            // box's current state whichever event calls this handler.
            if (((CheckBox)sender).IsChecked == true)
            {
                _is_filter_dev_name = true;
            }
            else
            {
                _is_filter_dev_name = false;
            }
        }
    }
}
