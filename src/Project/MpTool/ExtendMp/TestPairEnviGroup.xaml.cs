/*
 * Hosts four test-pair cells, ties them to an XML flow-settings file and to per-environment run
 * data, and runs an MpFlowRunner on a background thread. The constructor reads the two barcode
 * flags. Loaded then maps XML environments to cells, builds the flow data and runner, and binds
 * each cell to its data entry. A run starts from the Start button, from the last barcode entry
 * when auto-start is on, from the stress-test timer, or right after loading. StartRunner saves the
 * XML, which the cells edit through two-way bindings, locks the UI, runs the flow, then unlocks,
 * re-arms the stress timer and refocuses barcode entry.
 */
using Gardavex.Project;
using Gardavex.Project.Console;
using Gardavex.Project.MpTool.UiSource;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using Timer = System.Timers.Timer;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// TestPairEnviGroup.xaml 的互動邏輯
    /// </summary>
    public partial class TestPairEnviGroup : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Modal settings dialog; btnSetting_Click shows it and then rereads the settings it may
        /// have changed.
        /// </summary>
        new private MpFlowSettingDialog open_setting_window;
        private FlowSettingFile flow_setting_file;
        private UiBindingData ui_binding_data;
        private ExtendMpFlowData mp_flow_data;
        private MpFlowRunner mp_flow;
        private Timer timers;

        /// <summary>
        /// Maps each environment element name to its cell. BindingXml fills it, and its keys later
        /// create the flow data entries and drive the per-cell bindings.
        /// </summary>
        public Dictionary<string, TestPairCell> test_cell_map = new Dictionary<string, TestPairCell>();
        object lock_obj = new object();
        /// <summary>
        /// When true at Loaded, a run starts as soon as the bindings are in place.
        /// </summary>
        public bool IsLoadedThenStartRunner;
        /// <summary>
        /// The four cells in screen order; barcode focus moves through them in this order.
        /// </summary>
        TestPairCell[] Envis = new TestPairCell[4];

        /// <summary>
        /// Only reads settings and fills Envis. All binding and runner setup waits for Loaded,
        /// since it needs the XML environments mapped first.
        /// </summary>
        public TestPairEnviGroup(MpFlowSettingDialog open_setting_window ,FlowSettingFile flow_setting_file, UiBindingData ui_binding_data)
        {
            this.InitializeComponent();
            // With their own DataContext, the two buttons keep binding to this control's
            // properties after Loaded sets the control's DataContext to the flow data.
            this.btnStart.DataContext = this;
            this.btnSetting.DataContext = this;
            this.flow_setting_file = flow_setting_file;
            this.ui_binding_data = ui_binding_data;
            this.open_setting_window = open_setting_window;
            if (get_barcode_mode_statas() == true)
            {
                this.IsUseBarCodeMode = true;
            }
            else
            {
                this.IsUseBarCodeMode = false;
            }
            if (get_barcode_mode_auto_start() == true)
            {
                this.IsBarCodeModeAutoStart = true;
            }
            else
            {
                this.IsBarCodeModeAutoStart = false;
            }
            // Envi1..Envi4 come from the XAML, so they exist only after InitializeComponent.
            this.Envis[0] = Envi1;
            this.Envis[1] = Envi2;
            this.Envis[2] = Envi3;
            this.Envis[3] = Envi4;
            
        }

        /// <summary>
        /// Order matters: BindingXml must fill test_cell_map before CreateEnviList reads its keys,
        /// and CreateEnviList must run before the loop indexes datas by those keys.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            BindingXml();
            OtherBinding();
            this.mp_flow_data = new ExtendMpFlowData();
            this.mp_flow = new MpFlowRunner();
            this.mp_flow.attendant = new Attendant1_8();
            this.mp_flow.SetFlowSettingFile(flow_setting_file);
            // The runner writes results into mp_flow_data, and the cells show them through the
            // bindings set below.
            this.mp_flow.MpResultSetter = this.mp_flow_data;
            this.DataContext = this.mp_flow_data;

            // The runner's start and stop events for an environment drive that cell's timer.
            this.mp_flow_data.MpStartEvent += new Action<string>(mp_flow_data_MpStartEvent);
            this.mp_flow_data.MpStopEvent += new Action<string>(mp_flow_data_MpStopEvent);

            this.timers = new Timer();
            // One-shot: each finished stress-test run re-arms it once, so runs never overlap.
            this.timers.AutoReset = false;
            this.timers.Elapsed += (sss, eee) => 
            {
                // Stopped first, so a run that re-arms the timer quickly keeps it armed.
                this.timers.Stop();
                // If stress testing was turned off while the timer was armed, the elapsed tick
                // does nothing and the loop ends.
                if(this.ui_binding_data.IsStressTest == true) this.StartRunner();
            };

            this.mp_flow_data.CreateEnviList(this.test_cell_map.Keys);

            // Each cell gets eight bindings to its data entry. After binding, the entry is reset:
            // the task reads "Ready" and both addresses and all six results are cleared.
            foreach (KeyValuePair<string, TestPairCell> pair in this.test_cell_map)
            {
                Binding binding_testitem = new Binding("mp_task");
                binding_testitem.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.TestItemProperty, binding_testitem);
                this.mp_flow_data.datas[pair.Key].mp_task = "Ready";

                Binding binding_RunState = new Binding("mp_state");
                binding_RunState.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.MpStateProperty, binding_RunState);

                Binding binding_addrA = new Binding("bd_addr_l");
                binding_addrA.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.BdAddrLProperty, binding_addrA);
                this.mp_flow_data.datas[pair.Key].bd_addr_l = "";

                Binding binding_addrB = new Binding("bd_addr_r");
                binding_addrB.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.BdAddrRProperty, binding_addrB);
                this.mp_flow_data.datas[pair.Key].bd_addr_r = "";

                Binding binding_result1 = new Binding("result_1_l");
                binding_result1.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.Result1LProperty, binding_result1);
                this.mp_flow_data.datas[pair.Key].result_1_l = "";

                Binding binding_result4 = new Binding("result_1_r");
                binding_result4.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.Result1RProperty, binding_result4);
                this.mp_flow_data.datas[pair.Key].result_1_r = "";

                Binding binding_result2 = new Binding("result_2_l");
                binding_result2.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.Result2LProperty, binding_result2);
                this.mp_flow_data.datas[pair.Key].result_2_l = "";

                Binding binding_result5 = new Binding("result_2_r");
                binding_result5.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.Result2RProperty, binding_result5);
                this.mp_flow_data.datas[pair.Key].result_2_r = "";

                Binding binding_result3 = new Binding("result_3_l");
                binding_result3.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.Result3LProperty, binding_result3);
                this.mp_flow_data.datas[pair.Key].result_3_l = "";

                Binding binding_result6 = new Binding("result_3_r");
                binding_result6.Source = this.mp_flow_data.datas[pair.Key];
                pair.Value.SetBinding(TestPairCell.Result3RProperty, binding_result6);
                this.mp_flow_data.datas[pair.Key].result_3_r = "";

            }
            // Blocks the UI thread for 50 ms before the first run.
            if (IsLoadedThenStartRunner == true)
            {
                Thread.Sleep(50);
                StartRunner();
            }

        }
        /// <summary>
        /// The first four child elements of environments map by position to Envi1..Envi4, keyed by
        /// element name. Fewer than four elements throws. A duplicate name among the first four
        /// makes Dictionary.Add throw. A fifth or later element has no cell and is kept off, so the
        /// runner skips it.
        /// </summary>
        public void BindingXml()
        {
            XmlNode node_parents = this.flow_setting_file.environments;
            // Child elements only, so a comment among them is skipped.
            XmlNodeList envi_elements = node_parents.SelectNodes("*");
            if (envi_elements.Count < this.Envis.Length) throw new Exception(string.Format("\"{0}\" has no enough environment.", this.flow_setting_file.last_load_flow_setting_path));
            for (int i = 0; i < this.Envis.Length; i++)
            {
                this.test_cell_map.Add(envi_elements[i].Name, Envis[i]);
            }
            // Example: with elements A, B, C, D, E, cells take A to D, and E gets IsEnable False.
            foreach (XmlNode node in envi_elements)
            {
                if (!this.test_cell_map.ContainsKey(node.Name))
                {
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                    continue;
                }
                // Missing attributes are created as False, so every mapped cell has an attribute
                // to bind to and starts disabled.
                if (node.Attributes["IsEnable"] == null)
                {
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                }
                XmlAttribute attribute = node.Attributes["IsEnable"];
                // Two-way, so toggling a cell writes "True" or "False" back into the XML, and the
                // next StartRunner saves it.
                Binding binding = new Binding("Value");
                binding.Mode = BindingMode.TwoWay;
                binding.Source = attribute;
                binding.Converter = new Library.WpfConverter.ObjectToBool(bool.TrueString, bool.FalseString);
                this.test_cell_map[node.Name].SetBinding(TestPairCell.EnviEnableProperty, binding);
            }
            // Requires that unified_input, and a BdAddressManager/BarCode node, exist in the file.
            show_xml_fw_info();
            XmlNode node_BdAddressManager = this.flow_setting_file.managers.SelectSingleNode("BdAddressManager/BarCode");
            if (node_BdAddressManager == null) throw new Exception(string.Format("\"{0}\" is no BdAddressManager/BarCode node.", this.flow_setting_file.last_load_flow_setting_path));
            // Each BarCode child is named after an environment; one for an environment without a
            // cell is skipped.
            foreach (XmlNode node in node_BdAddressManager.SelectNodes("*"))
            {
                string envi_str = node.Name;
                if (!this.test_cell_map.ContainsKey(envi_str)) continue;
                // Two-way on InnerText, so a barcode typed into a cell is stored in the XML and
                // saved when a run starts.
                Binding binding = new Binding("InnerText");
                binding.Mode = BindingMode.TwoWay;
                binding.Source = node;
                this.test_cell_map[envi_str].SetBinding(TestPairCell.BarCodeProperty, binding);
            }

        }
        /// <summary>
        /// Shows the FlashBin firmware name, device and BD address, or clears the text when there
        /// is no FlashBin node or its file does not exist.
        /// </summary>
        private void show_xml_fw_info()
        {
            if (flow_setting_file.unified_input.SelectNodes("FlashBin")[0] == null)
            {
                this.mp_tcb1to8_xml_fw_info.Text = "";
                return;
            }

            string fw_file_path = flow_setting_file.unified_input.SelectNodes("FlashBin")[0].InnerText;
            if (System.IO.File.Exists(fw_file_path) == true)
            {
                string fw_file_name = Path.GetFileNameWithoutExtension(fw_file_path);
                // When the FlashBin file exists, FlashBin_device_name and FlashBin_BD_address must
                // also exist.
                string fw_device = flow_setting_file.unified_input.SelectNodes("FlashBin_device_name")[0].InnerText;
                string fw_bdaddr = flow_setting_file.unified_input.SelectNodes("FlashBin_BD_address")[0].InnerText;

                this.mp_tcb1to8_xml_fw_info.Text = "FW file name : \n" + fw_file_name +
                                                    "\nDevice : " + fw_device +
                                                    "\nBD addr: " + fw_bdaddr;
            }
            else
            {
                this.mp_tcb1to8_xml_fw_info.Text = "";
            }
        }
        /// <summary>
        /// IsBarCodeEnable is true only when the environment is enabled and UiLock is true. UiLock
        /// is false during a run, so a run disables barcode entry on every cell.
        /// </summary>
        public void OtherBinding()
        {
            // One binding object shared by all four cells; IsUseBarCodeMode shows or hides every
            // barcode box at once.
            Binding binding_barcode_enable = new Binding("IsUseBarCodeMode");
            binding_barcode_enable.Mode = BindingMode.TwoWay;
            binding_barcode_enable.Source = this;
            BarCodeEnableBindingConverter_pair cg = new BarCodeEnableBindingConverter_pair();
            foreach (var envi in Envis)
            {
                envi.SetBinding(TestPairCell.IsBarCodeVisibleProperty, binding_barcode_enable);
                MultiBinding multi_binding = new MultiBinding();  
                multi_binding.Bindings.Add(new Binding("EnviEnable") { Source = envi });
                multi_binding.Bindings.Add(new Binding("UiLock") { Source = envi });
                multi_binding.Converter = cg;
                multi_binding.Mode = BindingMode.OneWay;
               
                envi.SetBinding(TestPairCell.IsBarCodeEnableProperty, multi_binding);
                // Barcode entry chains from cell to cell through this handler.
                envi.BarCodeKeyinFinished += new Action<object>(envi_BarCodeKeyinFinished);
            }
        }

       
        /// <summary>
        /// Logical AND of its two bool inputs: EnviEnable and UiLock.
        /// </summary>
        public class BarCodeEnableBindingConverter_pair : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                if((bool)values[0] && (bool)values[1])
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The binding is OneWay, so the value never flows back.
            /// </summary>
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Moves focus to the next cell after the sender whose barcode entry is enabled. Example:
        /// Envi2 finishes, Envi3 is disabled and Envi4 enabled, so Envi4 gets focus. If no later
        /// cell qualifies, for example after Envi4, focus goes to Start, and with auto-start on a
        /// run begins.
        /// </summary>
        private void envi_BarCodeKeyinFinished(object sender)
        {
            bool want_set_focus = false;
            TestPairCell send_cell = null;
            // Cells before the sender are passed over; only cells after it can take focus.
            foreach (TestPairCell cell in this.Envis)
            {
                if(want_set_focus==true && cell.IsBarCodeEnable==true)
                {
                    send_cell = cell;
                    break;
                }
                if(cell==sender)
                {
                    want_set_focus = true;
                }
               
            }
            if (send_cell != null)
            {
                send_cell.FocusBarCode();
            }
            else
            {
                this.btnStart.Focus();
                if(this.IsBarCodeModeAutoStart==true)
                {
                    this.StartRunner();
                }
                
            }

        }

        /// <summary>
        /// Restarts the environment's cell timer from zero when its flow begins.
        /// </summary>
        private void mp_flow_data_MpStartEvent(string envi_name)
        {
            this.test_cell_map[envi_name].TimerReset();
            this.test_cell_map[envi_name].TimerStart();
        }

        /// <summary>
        /// Pauses rather than resets, so the cell keeps showing the time of its last run.
        /// </summary>
        private void mp_flow_data_MpStopEvent(string envi_name)
        {
            this.test_cell_map[envi_name].TimerPause();
        }

        /// <summary>
        /// Calls SyncTimer on each mapped cell.
        /// </summary>
        public void UpdateAllTimer()
        {
            foreach (TestPairCell cell in this.test_cell_map.Values)
            {
                cell.SyncTimer();
            }
        }

        /// <summary>
        /// Raised on the runner thread once the flow ends, after UI work has been queued but
        /// possibly before it has run.
        /// </summary>
        public event Action<object> RunnerFinished;
        /// <summary>
        /// Every entry in datas is set to Runing, including those for disabled environments.
        /// </summary>
        public void StartRunner()
        {
            foreach (ExtendMpFlowData.ExtendMpFlowDataInner pair in this.mp_flow_data.datas.Values)
            {
                pair.mp_state = MpState.Runing;
            }
            // Persists XML edits made through the bindings, such as enable flags and barcodes,
            // before the flow reads them.
            this.flow_setting_file.SaveSettingToFile();
            // mp_flow.Run blocks until the flow finishes, so it runs off the UI thread.
            Thread test_runner_thread = new Thread(() =>
            {
                mp_flow.Run();

                SetUiUnlock();
                // Stress-test loop: after each run the timer is re-armed with StressTestInterval,
                // in milliseconds, and its tick calls StartRunner again.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (this.ui_binding_data.IsStressTest == true)
                    {
                        timers.Interval = this.ui_binding_data.StressTestInterval;
                        timers.Start();
                    }
                }), null);

                // Render priority queues the refocus behind pending layout updates.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (this.IsUseBarCodeMode == true)
                        this.FocusFirstBarCode();
                }), System.Windows.Threading.DispatcherPriority.Render, null);

                if (RunnerFinished != null) RunnerFinished(this);

            }
                );
            // Locks before the thread starts, so Start cannot be pressed again while the first run
            // is being set up.
            this.SetUiLock();
            test_runner_thread.Start();
        }
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            this.StartRunner();
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when the event has subscribers.
        /// </summary>
        void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Hidden until Login reports a HighLevel privilege.
        /// </summary>
        public bool _SettingButtonVisable = false;
        public bool SettingButtonVisable
        {
            get
            {
                return this._SettingButtonVisable;
            }
            set
            {
                if (this._SettingButtonVisable != value)
                {
                    this._SettingButtonVisable = value;
                    NotifyPropertyChanged("SettingButtonVisable");
                }
            }
        }
        public bool _StartButtonEnable = true;
        public bool StartButtonEnable
        {
            get
            {
                return this._StartButtonEnable;
            }
            set
            {
                if (this._StartButtonEnable != value)
                {
                    this._StartButtonEnable = value;
                    NotifyPropertyChanged("StartButtonEnable");
                }
            }
        }
        /// <summary>
        /// Disables Start and sets UiLock false on each cell, which turns off their barcode entry
        /// through the multi-binding.
        /// </summary>
        public void SetUiLock()
        {
                this.StartButtonEnable = false;
                foreach (TestPairCell cell in this.test_cell_map.Values)
                {
                    cell.UiLock = false;
                }
        }
        /// <summary>
        /// Restores the state that SetUiLock changes: Start is enabled and every cell's UiLock is
        /// true.
        /// </summary>
        public void SetUiUnlock()
        {
                this.StartButtonEnable = true;
                foreach (TestPairCell cell in this.test_cell_map.Values)
                {
                    cell.UiLock = true;
                }
        }
        /// <summary>
        /// Overwritten in the constructor from the settings; the field initializer never reaches
        /// the UI.
        /// </summary>
        public bool _IsUseBarCodeMode = true;
        public bool IsUseBarCodeMode
        {
            get
            {
                return this._IsUseBarCodeMode;
            }
            set
            {
                if (this._IsUseBarCodeMode != value)
                {
                    this._IsUseBarCodeMode = value;
                    NotifyPropertyChanged("IsUseBarCodeMode");
                }
            }
        }
        public bool _IsBarCodeModeAutoStart = true;
        public bool IsBarCodeModeAutoStart
        {
            get
            {
                return this._IsBarCodeModeAutoStart;
            }
            set
            {
                if (this._IsBarCodeModeAutoStart != value)
                {
                    this._IsBarCodeModeAutoStart = value;
                    NotifyPropertyChanged("IsBarCodeModeAutoStart");
                }
            }
        }
        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            // Blocks until the dialog closes. Then the firmware info and both barcode flags are
            // reread, since the dialog may have changed them.
            this.open_setting_window.ShowDialog();
            this.show_xml_fw_info();
            if (get_barcode_mode_statas() == true)
            {
                this.IsUseBarCodeMode = true;
            }
            else
            {
                this.IsUseBarCodeMode = false;
            }
            if (get_barcode_mode_auto_start() == true)
            {
                this.IsBarCodeModeAutoStart = true;
            }
            else
            {
                this.IsBarCodeModeAutoStart = false;
            }
        }

        /// <summary>
        /// False when there is no BdAddressManager. Otherwise it needs a BT3AddressFromBarCode
        /// child, and any letter case of "yes" means on.
        /// </summary>
        private bool get_barcode_mode_statas()
        {
            if (this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0] == null) return false;
            return this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BT3AddressFromBarCode")[0].InnerText.ToLower() == "yes";
        }
        private bool get_barcode_mode_auto_start()
        {
            // "yes" in any letter case turns auto-start on. A missing BdAddressManager or
            // BarCodeMode_AutoStart node means off.
            if (this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0] == null) return false;
            if (this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0] == null) return false;
            return this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0].InnerText.ToLower() == "yes";
        }

        /// <summary>
        /// HighLevel shows the settings button and LowLevel hides it. Any other state leaves it as
        /// it is.
        /// </summary>
        public void Login(PrivilegeArg p)
        {

            switch (p.state)
            {
                case PrivilegeState.HighLevel:
                    this.SettingButtonVisable = true;
                    break;
                case PrivilegeState.LowLevel:
                    this.SettingButtonVisable = false;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// The first pass calls FocusBarCode on every enabled cell and ends on the last one. The
        /// second pass then leaves focus on the first enabled cell.
        /// </summary>
        public void FocusFirstBarCode()
        {
            foreach (var envi in this.Envis)
            {
                if (envi.IsBarCodeEnable == true)
                    envi.FocusBarCode();
            }
            foreach (var envi in this.Envis)
            {
                if (envi.IsBarCodeEnable == true)
                {
                    envi.FocusBarCode();
                    break;
                }
            }
        }
    }
}
