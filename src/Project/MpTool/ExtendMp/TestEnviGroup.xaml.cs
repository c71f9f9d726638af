/*
 * Shows eight test cells for the environments listed in a flow settings XML document, binds each
 * cell to its environment's enable flag, barcode text and run results, and runs the flow on a
 * worker thread. The constructor reads the barcode-mode flags and fills the fixed cell array. The
 * Loaded handler then maps the first eight environment elements to cells by element name, builds
 * the runner and its result data, and binds cell properties to that data. StartRunner locks the
 * cells, saves the settings and runs the flow on a new thread, then unlocks, re-arms the
 * stress-test timer when stress mode is on, and returns focus to barcode entry. Barcode entry
 * moves focus from cell to cell in array order and can start a run after the last enabled cell.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Threading;
using System.ComponentModel;
using System.Timers;
using System.Xml;
using Gardavex.Library.WpfConverter;
using Gardavex.Project.MpTool.UiSource;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// TestEnviGroup.xaml 的互動邏輯
    /// </summary>
    public partial class TestEnviGroup : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Modal dialog shown by the settings button; once it closes, the firmware path and barcode
        /// flags are read again.
        /// </summary>
        MpFlowSettingDialog open_setting_window;
        /// <summary>
        /// Settings document shared with the runner; its environments element drives the cell
        /// mapping and its managers element holds the barcode flags.
        /// </summary>
        FlowSettingFile flow_setting_file;
        UiBindingData ui_binding_data;
        /// <summary>
        /// Per-environment result data, created in the Loaded handler and used as this control's
        /// DataContext; StartRunner relies on it, so Loaded must have run first.
        /// </summary>
        ExtendMpFlowData mp_flow_data;
        MpFlowRunner mp_flow;
        /// <summary>
        /// One-shot timer that restarts the runner in stress mode; it is armed again after each run
        /// ends.
        /// </summary>
        System.Timers.Timer timers;
        /// <summary>
        /// Read only in the Loaded handler, so it takes effect only if set before the control
        /// loads.
        /// </summary>
        public bool IsLoadedThenStartRunner = false;
        /// <summary>
        /// Keyed by environment element name and filled with the first eight environments only, so
        /// any other environment name has no cell.
        /// </summary>
        public Dictionary<string, TestCell> test_cell_map = new Dictionary<string, TestCell>();
        object lock_obj = new object();
        /// <summary>
        /// Position in this array fixes which environment element each cell gets and the order in
        /// which barcode focus moves.
        /// </summary>
        TestCell[] Envis = new TestCell[8];
        public bool _SettingButtonVisable;
        public bool _StartButtonEnable = true;
        public bool _IsUseBarCodeMode = true;
        public bool _IsBarCodeModeAutoStart = true;

        /// <summary>
        /// Reading the barcode flags here needs managers to contain BdAddressManager with a
        /// BT3AddressFromBarCode child; without them the lookup yields null and construction
        /// throws.
        /// </summary>
        public TestEnviGroup(MpFlowSettingDialog open_setting_window, FlowSettingFile flow_setting_file, UiBindingData ui_binding_data)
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

            // > init test cell array
            Envis[0] = Envi1;
            Envis[1] = Envi2;
            Envis[2] = Envi3;
            Envis[3] = Envi4;
            Envis[4] = Envi5;
            Envis[5] = Envi6;
            Envis[6] = Envi7;
            Envis[7] = Envi8;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters: BindingXml fills test_cell_map, whose keys then size the result data,
            // and the per-cell bindings below need both.
            BindingXml();
            OtherBinding();

            mp_flow_data = new ExtendMpFlowData();
            mp_flow = new MpFlowRunner();
            mp_flow.attendant = new Attendant1_8();
            mp_flow.SetFlowSettingFile(flow_setting_file);
            mp_flow.MpResultSetter = mp_flow_data;

            DataContext = mp_flow_data;

            // > test event
            mp_flow_data.MpStartEvent += new Action<string>(mp_flow_data_MpStartEvent);
            mp_flow_data.MpStopEvent += new Action<string>(mp_flow_data_MpStopEvent);

            // > setup restart timer
            timers = new System.Timers.Timer();
            // Fires once per Start; each finished stress run starts it again, rather than the
            // timer repeating on its own.
            timers.AutoReset = false;
            timers.Elapsed += (sss, eee) =>
                {
                    // Stopped first, so a run that re-arms the timer quickly keeps it armed.
                    timers.Stop();

                    // Checked when the timer fires, so clearing stress mode during the wait ends
                    // the loop. The handler runs on a thread-pool thread, so StartRunner is
                    // entered off the UI thread here.
                    if (ui_binding_data.IsStressTest)
                        StartRunner();
                };


            // > create mp_flow_data, gui must create first.
            mp_flow_data.CreateEnviList(test_cell_map.Keys);

            // > bind data to gui
            foreach (KeyValuePair<string, TestCell> kvp in test_cell_map)
            {
                // > binding convert to testcell's property

                Binding bindTestProperty = new Binding("mp_task");
                bindTestProperty.Source = mp_flow_data.datas[kvp.Key];
                kvp.Value.SetBinding(TestCell.TestItemProperty, bindTestProperty);
                // Set after binding so the cell shows Ready at once; the addresses are cleared the
                // same way below.
                mp_flow_data.datas[kvp.Key].mp_task = "Ready";

                Binding bindStateProperty = new Binding("mp_state");
                bindStateProperty.Source = mp_flow_data.datas[kvp.Key];
                kvp.Value.SetBinding(TestCell.MpStateProperty, bindStateProperty);

                Binding bindBdAddr = new Binding("bd_addr");
                bindBdAddr.Source = mp_flow_data.datas[kvp.Key];
                kvp.Value.SetBinding(TestCell.BdAddrProperty, bindBdAddr);
                mp_flow_data.datas[kvp.Key].bd_addr = "";

                Binding bindLeAddr = new Binding("le_addr");
                bindLeAddr.Source = mp_flow_data.datas[kvp.Key];
                kvp.Value.SetBinding(TestCell.LeAddrProperty, bindLeAddr);
                mp_flow_data.datas[kvp.Key].le_addr = "";
            }

            // > Run After UI binding done...
            if (IsLoadedThenStartRunner)
            {
                Thread.Sleep(50);
                StartRunner();
            }
        }

        public void BindingXml()
        {
            XmlNode n_env = flow_setting_file.environments;
            // Child elements only, so a comment among them is skipped.
            XmlNodeList envi_elements = n_env.SelectNodes("*");

            // >
            // Basic Editor Setting
            if (envi_elements.Count < Envis.Length)
                throw new Exception(string.Format("\"{0}\" has no enough environment.", flow_setting_file.last_load_flow_setting_path));

            // The first eight elements in document order go to Envi1..Envi8, and a repeated name
            // among them makes Add throw. Example: with DUT_1..DUT_10, DUT_1 maps to Envi1 while
            // DUT_9 and DUT_10 get no cell.
            for (int i = 0; i < Envis.Length; i++)
                test_cell_map.Add(envi_elements[i].Name, Envis[i]);

            // Every environment element is visited, not just the first eight; one beyond them has
            // no cell and is kept off, so the runner skips it.
            foreach (XmlNode node in envi_elements)
            {
                if (!test_cell_map.ContainsKey(node.Name))
                {
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                    continue;
                }

                // If attribute IsEnable is not found then just added one.
                // Ex. <DUT_1 IsEnable="true"></DUT_1>
                if (node.Attributes["IsEnable"] == null)
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);

                XmlAttribute attr = node.Attributes["IsEnable"];

                // Register change event then need to call UpdateSource();
                Binding b_attr = new Binding("Value");
                // Two-way, so toggling a cell writes back through the converter into the attribute
                // of the loaded document, which StartRunner saves before each run.
                b_attr.Mode = BindingMode.TwoWay;
                b_attr.Source = attr;
                b_attr.Converter = new ObjectToBool(bool.TrueString, bool.FalseString);

                test_cell_map[node.Name].SetBinding(TestCell.EnviEnableProperty, b_attr);
            }

            show_xml_fw_info();

            // > txt_barcode binding
            XmlNode barcodes = flow_setting_file.managers.SelectSingleNode("BdAddressManager/BarCode");
            // A settings file without this node fails the whole load, as does one with fewer than
            // eight environments above.
            if (barcodes == null)
                throw new Exception(string.Format("\"{0}\" is no BdAddressManager/BarCode node.", flow_setting_file.last_load_flow_setting_path));

            foreach (XmlNode attr in barcodes.SelectNodes("*"))
            {
                string name = attr.Name;
                if (!test_cell_map.ContainsKey(name))
                    continue;

                // Register change event then need to call UpdateSource();
                Binding b_attr = new Binding("InnerText");
                // Two-way, so a typed barcode goes straight into the element's text and is saved
                // with the settings at the next run.
                b_attr.Mode = BindingMode.TwoWay;
                b_attr.Source = attr;

                // Each barcode child element is named after the environment whose cell it feeds;
                // one for an environment without a cell is skipped above.
                test_cell_map[name].SetBinding(TestCell.BarCodeProperty, b_attr);
            }
        }

        /// <summary>
        /// Shows the first FlashBin path only when that file exists on disk; a missing element and
        /// a missing file both leave the text empty.
        /// </summary>
        private void show_xml_fw_info()
        {
            if (flow_setting_file.unified_input.SelectNodes("FlashBin")[0] == null)
            {
                mp_tcb1to8_xml_fw_info.Text = "";
                return;
            }

            string flashBinPath = flow_setting_file.unified_input.SelectNodes("FlashBin")[0].InnerText;
            if (System.IO.File.Exists(flashBinPath))
            {
                mp_tcb1to8_xml_fw_info.Text = "Firmware Path : \n" + flashBinPath;
                return;
            }

            mp_tcb1to8_xml_fw_info.Text = "";
        }

        public void OtherBinding()
        {
            // >
            // Other
            Binding b_isBarCodeVisible = new Binding("IsUseBarCodeMode");
            // This one binding object is applied to all eight cells, so the barcode visibility of
            // each cell follows IsUseBarCodeMode.
            b_isBarCodeVisible.Mode = BindingMode.TwoWay;
            b_isBarCodeVisible.Source = this;

            BarCodeEnableBindingConverter bcebc = new BarCodeEnableBindingConverter();

            foreach (var e in Envis)
            {
                e.SetBinding(TestCell.IsBarCodeVisibleProperty, b_isBarCodeVisible);

                MultiBinding _mb;

                _mb = new MultiBinding();
                _mb.Bindings.Add(new Binding("EnviEnable")
                {
                    Source = e
                });
                // UiLock is true while idle (SetUiUnlock) and false during a run (SetUiLock), so
                // barcode entry is enabled only on an enabled environment between runs.
                _mb.Bindings.Add(new Binding("UiLock")
                {
                    Source = e
                });
                _mb.Converter = bcebc;
                _mb.Mode = BindingMode.OneWay;
                e.SetBinding(TestCell.IsBarCodeEnableProperty, _mb);

                // event register.
                e.BarCodeKeyinFinished += new Action<object>(envi_BarCodeKeyinFinished);
            }
        }

        /// <summary>
        /// Looks only at cells after the sender in array order and takes the first whose barcode
        /// entry is enabled; it does not wrap to earlier cells. Example: with sender Envi3, Envi4
        /// disabled and Envi5 enabled, focus goes to Envi5. With no such cell, focus goes to the
        /// start button and, when auto start is set, a run begins.
        /// </summary>
        private void envi_BarCodeKeyinFinished(object sender)
        {
            bool next_is_output = false;
            TestCell next_input = null;

            foreach (var e in Envis)
            {
                if (next_is_output && e.IsBarCodeEnable)
                {
                    next_input = e;
                    break;
                }

                if (e == sender) next_is_output = true;
            }

            // > if have next input then focus
            if (next_input != null)
                next_input.FocusBarCode();
            else
            {
                btnStart.Focus();
                if (IsBarCodeModeAutoStart)
                    StartRunner();
            }
        }

        public class BarCodeEnableBindingConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Values arrive in the order the MultiBinding added them, EnviEnable then UiLock,
                // and both must be true.
                if ((bool)values[0] && (bool)values[1])
                    return true;

                return false;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }


        void mp_flow_data_MpStartEvent(string envi_name)
        {
            // The environment name must be a key of test_cell_map. Resetting before starting makes
            // each run count from zero, while a stop only pauses, so the last elapsed time stays
            // shown.
            test_cell_map[envi_name].TimerReset();
            test_cell_map[envi_name].TimerStart();
        }

        void mp_flow_data_MpStopEvent(string envi_name)
        {
            test_cell_map[envi_name].TimerPause();
        }

        public void UpdateAllTimer()
        {
            foreach (TestCell tc in test_cell_map.Values)
                tc.SyncTimer();
        }

        public event Action<object> RunnerFinished;

        /// <summary>
        /// Reached from the start button, barcode auto start and the stress timer; it uses the
        /// runner and result data made in the Loaded handler.
        /// </summary>
        public void StartRunner()
        {
            foreach (var e in mp_flow_data.datas.Values)
                e.mp_state = MpState.Running;

            // SaveSettingToFile
            flow_setting_file.SaveSettingToFile();

            Action main_action = () =>
            {
                ((Gardavex.Project.Console.ConsoleRunnerBase)mp_flow).Run();

                SetUiUnlock();

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ui_binding_data.IsStressTest)
                    {
                        // Interval is in milliseconds, so a StressTestInterval of 5000 restarts
                        // about five seconds after the run ends.
                        timers.Interval = ui_binding_data.StressTestInterval;
                        timers.Start();
                    }
                }));

                // ContextIdle sits below binding and render priority, so the cells' barcode enable
                // state, freed by the unlock, is updated before focus is set.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsUseBarCodeMode)
                    {
                        FocusFirstBarCode();
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                // Raised on the worker thread, possibly before the queued timer and focus work
                // above has run.
                if (RunnerFinished != null) RunnerFinished(this);
            };

            // Locked before the thread starts, so the start button is already disabled when this
            // method returns.
            SetUiLock();

            Thread mainThread = new Thread(main_action.Invoke);
            mainThread.Start();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            StartRunner();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool SettingButtonVisable
        {
            get
            {
                return _SettingButtonVisable;
            }

            set
            {
                if (_SettingButtonVisable == value)
                    return;

                _SettingButtonVisable = value;
                NotifyPropertyChanged("SettingButtonVisable");
            }
        }

        public bool StartButtonEnable
        {
            get
            {
                return _StartButtonEnable;
            }

            set
            {
                if (_StartButtonEnable == value)
                    return;

                _StartButtonEnable = value;
                NotifyPropertyChanged("StartButtonEnable");
            }
        }

        public void SetUiLock()
        {
            ui_binding_data.IsRunning = true;
            StartButtonEnable = false;

            foreach (var tc in test_cell_map.Values)
                tc.UiLock = false;
        }

        public void SetUiUnlock()
        {
            StartButtonEnable = true;

            foreach (var tc in test_cell_map.Values)
                tc.UiLock = true;

            ui_binding_data.IsRunning = false;
        }

        public bool IsUseBarCodeMode
        {
            get
            {
                return _IsUseBarCodeMode;
            }

            set
            {
                if (_IsUseBarCodeMode == value)
                    return;

                _IsUseBarCodeMode = value;
                NotifyPropertyChanged("IsUseBarCodeMode");
            }
        }

        public bool IsBarCodeModeAutoStart
        {
            get
            {
                return _IsBarCodeModeAutoStart;
            }

            set
            {
                if (_IsBarCodeModeAutoStart == value)
                    return;

                _IsBarCodeModeAutoStart = value;
                NotifyPropertyChanged("IsBarCodeModeAutoStart");
            }
        }

        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes; the firmware text and barcode flags are
            // then read again so they match flow_setting_file as it stands afterwards.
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

        private bool get_barcode_mode_statas()
        {
            // Lower-casing makes Yes and YES count as well; the first BdAddressManager and
            // BT3AddressFromBarCode nodes must exist or this throws.
            return flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BT3AddressFromBarCode")[0].InnerText.ToLower() == "yes";
        }

        private bool get_barcode_mode_auto_start()
        {
            // A missing BarCodeMode_AutoStart node means false, but BdAddressManager itself must
            // still exist.
            if (flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0] == null)
            {
                return false;
            }

            return flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0].InnerText.ToLower() == "yes";
        }

        public void Login(PrivilegeArg p)
        {
            // Only these two states change the button; any other state leaves it as it was.
            switch (p.state)
            {
                case PrivilegeState.Administrator:
                    SettingButtonVisable = true;
                    break;

                case PrivilegeState.Standard:
                    SettingButtonVisable = false;
                    break;

            }

        }

        public void FocusFirstBarCode()
        {
            foreach (var tc in Envis)
                if (tc.IsBarCodeEnable)
                {
                    tc.FocusBarCode();
                }

            // This pass stops at the first enabled cell, so focus ends there after the pass above;
            // with no cell enabled, focus stays where it was.
            foreach (var tc in Envis)
                if (tc.IsBarCodeEnable)
                {
                    tc.FocusBarCode();
                    return;
                }
        }
    }
}
