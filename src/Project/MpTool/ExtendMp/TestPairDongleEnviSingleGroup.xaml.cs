/*
 * Shows four fixed test cells, Envi1 to Envi4, and drives one MpFlowRunner over them. On load, the
 * environment elements of the flow setting XML are mapped by name to the cells and bound two-way
 * to each cell's enable flag and barcode text. A per-environment ExtendMpFlowData entry is also
 * bound to each cell's address and result fields. StartRunner saves the settings, locks the UI and
 * runs the flow on a worker thread, which then unlocks the UI, re-arms the stress-test timer,
 * moves focus back to barcode entry and raises RunnerFinished. The two barcode mode flags come
 * from the BdAddressManager node and are read at construction and again after the settings dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using Gardavex.Project.Console;
using Gardavex.Project;
using Gardavex.Library.WpfConverter;
using Gardavex.Library;
using System.IO.Ports;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// TestPairDongleEnviSingleGroup.xaml 的互動邏輯
    /// </summary>
    public partial class TestPairDongleEnviSingleGroup : UserControl, INotifyPropertyChanged
    {
        MpFlowSettingDialog open_setting_window; 

        FlowSettingFile flow_setting_file;
        UiBindingData ui_binding_data;
        ExtendMpFlowData mp_flow_data;
        MpFlowRunner mp_flow;

        // barcode async mode start mp test
        public bool IsLoadedThenStartRunner = false;

        /// <summary>
        /// One-shot timer that starts the flow again after StressTestInterval while stress testing
        /// is on. It is created in UserControl_Loaded and re-armed through the control's dispatcher
        /// at the end of each run.
        /// </summary>
        System.Timers.Timer timers;
        /// <summary>
        /// Keyed by environment element name from the setting XML and filled once by BindingXml, so
        /// its keys are the first four element names and every value is one of Envis.
        /// </summary>
        public Dictionary<String, TestPairDongleCell> test_cell_map = new Dictionary<String, TestPairDongleCell>();

        object lock_obj = new object();

        /// <summary>
        /// Fixed order Envi1 to Envi4. This order decides which XML element each cell gets, the
        /// barcode focus sequence and which cell FocusFirstBarCode picks.
        /// </summary>
        TestPairDongleCell[] Envis = new TestPairDongleCell[4];

        // Binding
        public bool _SettingButtonVisable = false;
        public bool _StartButtonEnable = true;
        public bool _IsUseBarCodeMode = true;
        public bool _IsBarCodeModeAutoStart = true;

        /// <summary>
        /// Only reads settings here. The XML-to-cell mapping and the runner wait for Loaded, so
        /// test_cell_map stays empty until then. Both barcode flags are read from BdAddressManager;
        /// see get_barcode_mode_statas for what that node must contain.
        /// </summary>
        public TestPairDongleEnviSingleGroup(MpFlowSettingDialog open_setting_window, FlowSettingFile flow_setting_file, UiBindingData ui_binding_data)
        {
            InitializeComponent();
            btnStart.DataContext = this;
            btnSetting.DataContext = this;
            this.flow_setting_file = flow_setting_file;
            this.ui_binding_data = ui_binding_data;
            this.open_setting_window = open_setting_window;

            if (get_barcode_mode_statas())
            {
                IsUseBarCodeMode = true;               
            }
            else
            {
                IsUseBarCodeMode = false;
            }
            if (get_barcode_mode_auto_start())
            {
                IsBarCodeModeAutoStart = true;
            }
            else
            {
                IsBarCodeModeAutoStart = false;
            }

            Envis[0] = Envi1;
            Envis[1] = Envi2;
            Envis[2] = Envi3;
            Envis[3] = Envi4;
        }

        /// <summary>
        /// Order matters. BindingXml must fill test_cell_map before CreateEnviList uses its keys
        /// and before the loop below reads mp_flow_data.datas by those keys. A second Loaded would
        /// add the same names to the map again, and Dictionary.Add throws on a duplicate key.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Binding
            BindingXml();
            OtherBinding();

            // main control
            mp_flow_data = new ExtendMpFlowData();
            mp_flow = new MpFlowRunner();
            mp_flow.attendant = new Attendant1_8();
            mp_flow.SetFlowSettingFile(flow_setting_file);
            // The runner reports results into mp_flow_data, whose entries the cells bind to below.
            mp_flow.MpResultSetter = mp_flow_data;

            // Binding
            this.DataContext = mp_flow_data;

            // Both handlers index test_cell_map by environment name, so every name these events
            // carry must be one of the mapped element names, or the lookup throws.
            mp_flow_data.MpStartEvent += mp_flow_data_MpStartEvent;
            mp_flow_data.MpStopEvent += mp_flow_data_MpStopEvent;

            timers = new System.Timers.Timer();
            timers.AutoReset = false;
            // With AutoReset false this fires once per Start. IsStressTest is checked again on
            // firing, so turning stress mode off during the interval stops the chain. The stop
            // comes first, so a run that re-arms the timer quickly keeps it armed.
            timers.Elapsed += (sss, eee) => { timers.Stop(); if(ui_binding_data.IsStressTest)StartRunner(); };

            // individual Binding
            mp_flow_data.CreateEnviList(test_cell_map.Keys);
            foreach (var kv in test_cell_map)
            {
                // Binding
                {
                    // Each binding is set before its value is written. The cell therefore starts
                    // out showing Ready and empty address and result fields.
                    kv.Value.SetBinding(TestPairDongleCell.TestItemProperty, new Binding("mp_task") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].mp_task = "Ready";

                    kv.Value.SetBinding(TestPairDongleCell.MpStateProperty, new Binding("mp_state") { Source = mp_flow_data.datas[kv.Key] });

                    // For Extend result mp_result

                    kv.Value.SetBinding(TestPairDongleCell.BdAddrLProperty, new Binding("bd_addr_l") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].bd_addr_l = "";

                    kv.Value.SetBinding(TestPairDongleCell.BdAddrMProperty, new Binding("bd_addr_m") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].bd_addr_m = "";

                    kv.Value.SetBinding(TestPairDongleCell.BdAddrRProperty, new Binding("bd_addr_r") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].bd_addr_r = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result1LProperty, new Binding("result_1_l") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_1_l = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result1MProperty, new Binding("result_1_m") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_1_m = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result1RProperty, new Binding("result_1_r") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_1_r = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result2LProperty, new Binding("result_2_l") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_2_l = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result2MProperty, new Binding("result_2_m") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_2_m = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result2RProperty, new Binding("result_2_r") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_2_r = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result3LProperty, new Binding("result_3_l") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_3_l = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result3MProperty, new Binding("result_3_m") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_3_m = "";

                    kv.Value.SetBinding(TestPairDongleCell.Result3RProperty, new Binding("result_3_r") { Source = mp_flow_data.datas[kv.Key] });
                    mp_flow_data.datas[kv.Key].result_3_r = "";
                }
            }

            // barcode async mode start mp test
            if (IsLoadedThenStartRunner)
            {
                // This sleep runs inside Loaded, so it delays the first auto-started run by 50 ms
                // and holds this thread for that time.
                Thread.Sleep(50);
                StartRunner();
            }
        }

        /// <summary>
        /// Throws when there are fewer than four environment elements or when
        /// BdAddressManager/BarCode is missing. A duplicate name among the first four also makes
        /// test_cell_map.Add throw.
        /// </summary>
        public void BindingXml()
        {
            XmlNode envis = flow_setting_file.environments;
            // Child elements only, so a comment among them is skipped.
            XmlNodeList envi_elements = envis.SelectNodes("*");

            // At least four environment elements are required. The first four, in document order,
            // map by element name to Envi1 to Envi4; extra elements get no cell.
            if (envi_elements.Count < Envis.Length)
            {
                throw new System.Exception(String.Format("\"{0}\" has no enough environment.", flow_setting_file.last_load_flow_setting_path));
            }
            for (int i = 0; i < Envis.Length; ++i)
            {
                test_cell_map.Add(envi_elements[i].Name, Envis[i]);
            }
            // This loop covers all child elements. Those beyond four have no cell and are kept
            // off, so the runner skips them.
            foreach (XmlNode e in envi_elements)
            {
                if (!test_cell_map.ContainsKey(e.Name))
                {
                    (e as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                    continue;
                }
                // A mapped element without IsEnable gets it added as False. The two-way binding
                // below then always has an attribute to write to, and such an environment starts
                // disabled.
                if (e.Attributes["IsEnable"] == null)
                {
                    (e as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                }
                XmlAttribute is_enable = e.Attributes["IsEnable"];
                Binding bind = new Binding("Value");
                bind.Mode = BindingMode.TwoWay;
                bind.Source = is_enable;
                // The converter is built from the strings True and False, the same values
                // SetAttribute writes above.
                bind.Converter = new ObjectToBool(bool.TrueString, bool.FalseString);
                test_cell_map[e.Name].SetBinding(TestPairDongleCell.EnviEnableProperty, bind);
            }
            show_xml_fw_info();
            XmlNode fw_pool_id_node = flow_setting_file.managers.SelectSingleNode("BdAddressManager/BarCode");
            if (fw_pool_id_node == null)
            {
                throw new System.Exception(String.Format("\"{0}\" is no BdAddressManager/BarCode node.", flow_setting_file.last_load_flow_setting_path));
            }
            // Each child of BdAddressManager/BarCode is named like an environment node; one for an
            // environment without a cell is skipped. Barcode text is edited straight into
            // InnerText.
            foreach (XmlNode e in fw_pool_id_node.SelectNodes("*"))
            {
                String node_name = e.Name;
                if (!test_cell_map.ContainsKey(node_name)) continue;
                Binding bind = new Binding("InnerText");
                bind.Mode = BindingMode.TwoWay;
                bind.Source = e;
                test_cell_map[node_name].SetBinding(TestPairDongleCell.BarCodeProperty, bind);
            }
        }

        /// <summary>
        /// XmlNodeList's indexer returns null past the end, so a missing FlashBin node just clears
        /// the text. When FlashBin names an existing file, FlashBin_device_name and
        /// FlashBin_BD_address must also exist, because their first match is read without a null
        /// check. A path ending in name.bin shows "name" as the file name.
        /// </summary>
        private void show_xml_fw_info()
        {
            if (flow_setting_file.unified_input.SelectNodes("FlashBin")[0] == null)
            {
                mp_tcb1to8_xml_fw_info.Text = "";
                return;
            }
            String FlashBin = flow_setting_file.unified_input.SelectNodes("FlashBin")[0].InnerText;
            if (File.Exists(FlashBin))
            {
                string fw_file_name = System.IO.Path.GetFileNameWithoutExtension(FlashBin);
                string device = flow_setting_file.unified_input.SelectNodes("FlashBin_device_name")[0].InnerText;
                string bd_addr = flow_setting_file.unified_input.SelectNodes("FlashBin_BD_address")[0].InnerText;

                mp_tcb1to8_xml_fw_info.Text = "FW file name : \n" + fw_file_name + "\nDevice : " + device + "\nBD addr: " + bd_addr;
                return;
            }
            else
            {
                mp_tcb1to8_xml_fw_info.Text = "";
                return;
            }
        }

        public void OtherBinding()
        {
        }

        /// <summary>
        /// Moves barcode focus to the next cell after the sender, in Envis order, that has barcode
        /// entry enabled; cells before the sender are never chosen. Example: with sender Envi2,
        /// Envi3 disabled and Envi4 enabled, the result is Envi4. With no such cell after it, focus
        /// goes to Start, and if auto start is on the run begins.
        /// </summary>
        private void envi_BarCodeKeyinFinished(object sender)
        {
            bool next = false;
            TestPairDongleCell next_envi = null;
            foreach (TestPairDongleCell envi in Envis)
            {
                if (next == true && envi.IsBarCodeEnable)
                {
                    next_envi = envi;
                    break;
                }
                if (envi == sender)
                {
                    next = true;
                }
            }
            if (next_envi != null)
            {
                next_envi.FocusBarCode();
            }
            else
            {
                btnStart.Focus();
                if (IsBarCodeModeAutoStart)
                {
                    StartRunner();
                }
            }
        }

        /// <summary>
        /// Start and Stop Timer
        /// </summary>
        /// <param name="envi_name"></param>
        #region
        private void mp_flow_data_MpStartEvent(string envi_name)
        {
            // Reset comes before start, so each run's elapsed time counts from zero. envi_name
            // must be a key of test_cell_map.
            test_cell_map[envi_name].TimerReset();
            test_cell_map[envi_name].TimerStart();
        }

        private void mp_flow_data_MpStopEvent(string envi_name)
        {
            test_cell_map[envi_name].TimerPause();
        }

        /// <summary>
        /// Asks each mapped cell to resynchronise its timer, visiting the cells in the map's
        /// enumeration order.
        /// </summary>
        public void UpdateAllTimer()
        {
            foreach (TestPairDongleCell test_PairDongleCell in test_cell_map.Values)
            {
                test_PairDongleCell.SyncTimer();
            }
        }
        #endregion

        /// <summary>
        /// Raised on the runner's worker thread after each run. Handlers that touch WPF objects
        /// must dispatch to the UI thread themselves.
        /// </summary>
        public event Action<Object> RunnerFinished;

        /// <summary>
        /// RunnerThread
        /// </summary>
        #region
        public void StartRunner()
        {
            foreach (ExtendMpFlowData.ExtendMpFlowDataInner ui_source in mp_flow_data.datas.Values)
            {
                ui_source.mp_state = MpTool.UiSource.MpState.Running;
            }
            // Saving before the thread starts writes the current XML to file, including the
            // barcode text and IsEnable values edited through the two-way bindings.
            flow_setting_file.SaveSettingToFile();
            Thread th = new Thread(new ThreadStart(() =>
            {
                mp_flow.Run();
                SetUiUnlock();
                // The interval is read at the end of each run, so a change to StressTestInterval
                // applies from the next run. If stress mode is off at this moment, the chain ends
                // here.
                Dispatcher.BeginInvoke(new Action(() => { if (ui_binding_data.IsStressTest){ timers.Interval = ui_binding_data.StressTestInterval; timers.Start(); } }));
                // Queued at Render priority on the application dispatcher. When barcode mode is
                // on, it returns keyboard focus to the first enabled barcode field after every
                // run.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { if (IsUseBarCodeMode) { FocusFirstBarCode(); } }), DispatcherPriority.Render);

                if (RunnerFinished != null)
                {
                    RunnerFinished(this);
                }
            }));
            SetUiLock();
            th.Start();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            StartRunner();
        }
        #endregion

        /// <summary>
        /// UI相關
        /// </summary>
        #region
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each setter raises PropertyChanged only when the value really changes. btnStart and
        /// btnSetting see these properties because the constructor sets their DataContext to this
        /// control.
        /// </summary>
        public bool SettingButtonVisable
        {
            get { return _SettingButtonVisable; }
            set
            {
                if (_SettingButtonVisable != value)
                {
                    _SettingButtonVisable = value;
                    NotifyPropertyChanged("SettingButtonVisable");
                }
            }
        }

        public bool StartButtonEnable
        {
            get { return _StartButtonEnable; }
            set
            {
                if (_StartButtonEnable != value)
                {
                    _StartButtonEnable = value;
                    NotifyPropertyChanged("StartButtonEnable");
                }
            }
        }

        /// <summary>
        /// SetUiLock clears StartButtonEnable and sets each cell's UiLock to false, and SetUiUnlock
        /// sets both back to true. StartRunner pairs them around every run.
        /// </summary>
        public void SetUiLock()
        {
            StartButtonEnable = false;
            foreach (var cell in test_cell_map.Values)
            {
                cell.UiLock = false;
            }
        }

        public void SetUiUnlock()
        {
            StartButtonEnable = true;
            foreach (var cell in test_cell_map.Values)
            {
                cell.UiLock = true;
            }
        }

        public bool IsUseBarCodeMode
        {
            get { return _IsUseBarCodeMode; }
            set
            {
                if (_IsUseBarCodeMode != value)
                {
                    _IsUseBarCodeMode = value;
                    NotifyPropertyChanged("IsUseBarCodeMode");
                }
            }
        }

        public bool IsBarCodeModeAutoStart
        {
            get { return _IsBarCodeModeAutoStart; }
            set
            {
                if (_IsBarCodeModeAutoStart != value)
                {
                    _IsBarCodeModeAutoStart = value;
                    NotifyPropertyChanged("IsBarCodeModeAutoStart");
                }
            }
        }

        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes. Afterwards the firmware info and both
            // barcode flags are read again, so the view follows the settings as they now stand.
            open_setting_window.ShowDialog();
            show_xml_fw_info();

            if (get_barcode_mode_statas())
            {
                IsUseBarCodeMode = true;
            }
            else
            {
                IsUseBarCodeMode = false;
            }
            if (get_barcode_mode_auto_start())
            {
                IsBarCodeModeAutoStart = true;
            }
            else
            {
                IsBarCodeModeAutoStart = false;
            }
        }

        /// <summary>
        /// Returns false when there is no BdAddressManager node. If that node exists, its
        /// BT3AddressFromBarCode child must exist too, since its first match is read without a null
        /// check. The text is lower-cased first, so Yes and YES also count.
        /// </summary>
        private bool get_barcode_mode_statas()
        {
            if (flow_setting_file.managers.SelectNodes("BdAddressManager")[0] == null)
            {
                return false;
            }
            else
            {
                return flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BT3AddressFromBarCode")[0].InnerText.ToLower() == "yes";
            }
        }

        /// <summary>
        /// Unlike get_barcode_mode_statas, this also returns false when the BarCodeMode_AutoStart
        /// child is missing, so such a file simply leaves auto start off.
        /// </summary>
        private bool get_barcode_mode_auto_start()
        {
            if (flow_setting_file.managers.SelectNodes("BdAddressManager")[0] == null
                || flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0] == null)
            {
                return false;
            }
            else
            {
                return flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0].InnerText.ToLower() == "yes";
            }
        }

        /// <summary>
        /// Only Supervisor and Operator change the setting button's visibility; any other state
        /// leaves it as it was.
        /// </summary>
        public void Login(PrivilegeArg p)
        {
            PrivilegeState privilege = p.state;
            if (privilege == PrivilegeState.Supervisor)
            {
                SettingButtonVisable = true;
            }
            else if (privilege == PrivilegeState.Operator)
            {
                SettingButtonVisable = false;
            }
        }        
        #endregion

        /// <summary>
        /// The first loop calls FocusBarCode on every enabled cell in turn. The second focuses the
        /// first enabled one again and stops, so focus ends on the first enabled cell in Envis
        /// order. With no enabled cell, focus stays where it was.
        /// </summary>
        public void FocusFirstBarCode()
        {
            foreach (var envi in Envis)
            {
                if (envi.IsBarCodeEnable)
                {
                    envi.FocusBarCode();
                }
            }
            foreach (var envi in Envis)
            {
                if (envi.IsBarCodeEnable)
                {
                    envi.FocusBarCode();
                    return;
                }
            }
        }
    }
}
