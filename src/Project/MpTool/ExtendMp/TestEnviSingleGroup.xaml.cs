/*
 * Hosts eight test cells for one test group, maps them to the first eight environment elements of
 * a loaded flow-setting XML, and runs the flow runner for the group. On load, BindingXml ties each
 * cell's enable flag and barcode two-way to nodes in that XML. A flow-data object is then created
 * with one entry per mapped environment name, and each cell's task, state and address displays are
 * bound to its entry. StartRunner saves the settings, locks the UI and runs the flow on a worker
 * thread; when the run returns, the UI is unlocked, a stress-test rerun may be scheduled and
 * barcode focus goes back to the first enabled cell. Finishing a barcode moves focus from cell to
 * cell in order and can start a run by itself.
 */
using Gardavex.Library.WpfConverter;
using Gardavex.Project;
using Gardavex.Project.Console;
using Gardavex.Project.MpTool.UiSource;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// Interaction logic for TestEnviSingleGroup.xaml
    /// </summary>
    public partial class TestEnviSingleGroup : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Keyed by environment element name and filled once by BindingXml. The flow's
        /// per-environment events and data entries are routed to cells through it, so any name the
        /// flow data raises must be a key here.
        /// </summary>
        public Dictionary<String, TestCell> test_cell_map = new Dictionary<string, TestCell>();
        MpFlowSettingDialog open_setting_window;
        private FlowSettingFile flow_setting_file;
        private UiBindingData ui_binding_data;
        private ExtendMpFlowData mp_flow_data;
        private MpFlowRunner mp_flow;
        private Object lock_obj = new Object();
        private System.Timers.Timer timers;
        public bool IsLoadedThenStartRunner = false;
        public TestEnviSingleGroup(MpFlowSettingDialog open_setting_window, FlowSettingFile flow_setting_file, UiBindingData ui_binding_data)
        {
            InitializeComponent();
            // The two buttons get this control as their DataContext, so bindings on them resolve
            // against this control's properties rather than against the flow data that becomes the
            // control's own DataContext on Loaded.
            btnStart.DataContext = this;
            btnSetting.DataContext = this;
            this.flow_setting_file = flow_setting_file;
            this.ui_binding_data = ui_binding_data;
            this.open_setting_window = open_setting_window;

            // Barcode flags are read here and again after the settings dialog closes; both reads
            // need BdAddressManager to exist under managers.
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
            // The order Envi1 to Envi8 fixes which XML environment element each cell gets and the
            // order in which barcode focus moves through the cells.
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
            // BindingXml must run first: it fills test_cell_map, whose keys become the flow data's
            // environment list below.
            BindingXml();
            OtherBinding();

            mp_flow_data = new ExtendMpFlowData();
            mp_flow = new MpFlowRunner();
            mp_flow.attendant = new Attendant1_8();
            mp_flow.SetFlowSettingFile(flow_setting_file);
            mp_flow.MpResultSetter = mp_flow_data;
            this.DataContext = mp_flow_data;
            this.mp_flow_data.MpStartEvent += mp_flow_data_MpStartEvent;
            this.mp_flow_data.MpStopEvent += mp_flow_data_MpStopEvent;
            // One-shot timer, since AutoReset is false. StartRunner arms it after each finished
            // run in stress-test mode, and its Elapsed handler starts the next run, so runs repeat
            // until IsStressTest turns false.
            timers = new System.Timers.Timer();
            timers.AutoReset = false;
            timers.Elapsed += (sss, eee) =>
            {

                // Stopped first, so a run that re-arms the timer quickly keeps it armed.
                timers.Stop();
                // IsStressTest is checked again when the timer fires, so turning stress test off
                // during the wait stops the next run.
                if (ui_binding_data.IsStressTest)
                {
                    this.StartRunner();
                }
            };
            // CreateEnviList gets the same names as the cell map, so datas[key] below finds an
            // entry for each cell.
            mp_flow_data.CreateEnviList(test_cell_map.Keys);
            foreach (KeyValuePair<string, TestCell> map_data in test_cell_map)
            {
                // Each cell shows four properties of its own data entry: the task text, the state
                // and the two addresses.
                var binding_test_task = new Binding("mp_task")
                {
                    Source = mp_flow_data.datas[map_data.Key],
                };
                var binding_mp_state = new Binding("mp_state")
                {
                    Source = mp_flow_data.datas[map_data.Key],
                };
                var bding_bdaddr = new Binding("bd_addr")
                {
                    Source = mp_flow_data.datas[map_data.Key],
                };
                var bding_leaddr = new Binding("le_addr")
                {
                    Source = mp_flow_data.datas[map_data.Key],
                };
                map_data.Value.SetBinding(TestCell.TestItemProperty, binding_test_task);
                map_data.Value.SetBinding(TestCell.MpStateProperty, binding_mp_state);
                map_data.Value.SetBinding(TestCell.BdAddrProperty, bding_bdaddr);
                map_data.Value.SetBinding(TestCell.LeAddrProperty, bding_leaddr);
                // Each entry starts with task Ready and empty addresses.
                mp_flow_data.datas[map_data.Key].mp_task = "Ready";
                mp_flow_data.datas[map_data.Key].bd_addr = "";
                mp_flow_data.datas[map_data.Key].le_addr = "";
            }

            // Set by the creator before Loaded to start a run as soon as the control has loaded;
            // the 50 ms sleep blocks the UI thread before that run starts.
            if (IsLoadedThenStartRunner)
            {
                Thread.Sleep(50);
                StartRunner();
            }
        }

        public void BindingXml()
        {
            var environment_node = this.flow_setting_file.environments;
            // Child elements only, so a comment among them is skipped.
            XmlNodeList envi_elements = environment_node.SelectNodes("*");
            // Fewer child elements than eight cells would leave cells unmapped, so loading fails
            // with the file path in the message. Extra elements are allowed. Only the first eight
            // get cells.
            if (envi_elements.Count < Envis.Length)
            {
                throw new Exception(String.Format("\"{0}\" has no enough environment.", this.flow_setting_file.last_load_flow_setting_path));
            }
            for (int i = 0; i < Envis.Length; i++)
            {
                // Dictionary.Add throws if two of the first eight elements share a name, so
                // environment names must be unique.
                test_cell_map.Add(envi_elements[i].Name, Envis[i]);
            }
            foreach (XmlNode node in envi_elements)
            {
                // An element beyond the first eight has no cell and is kept off, so the runner
                // skips it.
                if (!test_cell_map.ContainsKey(node.Name))
                {
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                    continue;
                }
                // A missing IsEnable is created as False, so the two-way binding below has an
                // attribute to read and write; such an environment starts disabled.
                if (node.Attributes["IsEnable"] == null)
                {
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                }
                var xml_attribute = node.Attributes["IsEnable"];
                // Two-way through ObjectToBool, which is given the True and False strings, so
                // toggling a cell's enable flag rewrites the attribute text in the loaded XML.
                var binding = new Binding("Value")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    Source = xml_attribute,
                    Converter = new ObjectToBool(bool.TrueString, bool.FalseString)
                };
                test_cell_map[node.Name].SetBinding(TestCell.EnviEnableProperty, binding);
            }

            show_xml_fw_info();

            // A missing manager node throws with the file path, so a settings file without it
            // cannot load the control.
            var bad_addr_node = this.flow_setting_file.managers.SelectSingleNode("BdAddressManager/BarCode");
            if (bad_addr_node == null)
            {
                throw new Exception(String.Format("\"{0}\" is no BdAddressManager/BarCode node.", this.flow_setting_file.last_load_flow_setting_path));
            }
            // Each barcode child node is named after an environment; one for an environment
            // without a cell is skipped. Edits in a cell write back into the node's text.
            foreach (XmlNode node in bad_addr_node.SelectNodes("*"))
            {
                var node_name = node.Name;
                if (!test_cell_map.ContainsKey(node_name)) continue;
                var binding = new Binding("InnerText")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    Source = node,
                };
                test_cell_map[node_name].SetBinding(TestCell.BarCodeProperty, binding);
            }
        }

        /// <summary>
        /// Shows the path from the first FlashBin node under unified_input, but only if that file
        /// exists on disk. With no FlashBin node, or a path that is not found, the text is cleared
        /// instead. It runs at binding time and again after the settings dialog closes.
        /// </summary>
        private void show_xml_fw_info()
        {
            if (this.flow_setting_file.unified_input.SelectNodes("FlashBin")[0] == null)
            {
                this.mp_tcb1to8_xml_fw_info.Text = "";

                return;
            }

            String fw_file_path = this.flow_setting_file.unified_input.SelectNodes("FlashBin")[0].InnerText;
            if (System.IO.File.Exists(fw_file_path))
            {
                this.mp_tcb1to8_xml_fw_info.Text = "Firmware Path : \n" + fw_file_path;
            }
            else
            {
                this.mp_tcb1to8_xml_fw_info.Text = "";
            }
        }

        public void OtherBinding()
        {
        }

        TestCell[] Envis = new TestCell[8];
        /// <summary>
        /// Walks Envis in order, and the first barcode-enabled cell after the sender gets focus.
        /// Example: with cells 2, 5 and 7 enabled, finishing on cell 5 focuses cell 7, while
        /// finishing on cell 7 finds none. If none follows, or the sender is not in Envis, focus
        /// goes to Start and, with auto-start on, a run begins.
        /// </summary>
        private void envi_BarCodeKeyinFinished(object sender)
        {
            Boolean is_finded = false;
            TestCell not_finished_cell = null;
            foreach (TestCell cell in Envis)
            {
                if (is_finded && cell.IsBarCodeEnable)
                {
                    not_finished_cell = cell;
                    break;
                }
                if (cell == sender)
                {
                    is_finded = true;
                }
            }
            if (not_finished_cell != null)
            {
                not_finished_cell.FocusBarCode();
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

        void mp_flow_data_MpStartEvent(string envi_name)
        {
            // The named environment's cell timer restarts from zero at each start event but only
            // pauses at stop, so it keeps showing the last run's duration.
            this.test_cell_map[envi_name].TimerReset();
            this.test_cell_map[envi_name].TimerStart();
        }

        void mp_flow_data_MpStopEvent(string envi_name)
        {
            this.test_cell_map[envi_name].TimerPause();
        }

        /// <summary>
        /// Refreshes each cell's shown elapsed time from its own start point; running timers
        /// advance, paused ones keep their value.
        /// </summary>
        public void UpdateAllTimer()
        {
            foreach (var tc in test_cell_map.Values)
            {
                tc.SyncTimer();
            }
        }

        /// <summary>
        /// Raised with this control as argument on the worker thread after each run returns, not on
        /// the UI thread.
        /// </summary>
        public event Action<Object> RunnerFinished;

        public void StartRunner()
        {
            // Every entry goes to Testing, settings are written to file, and the UI is locked
            // before the worker thread starts, so Start stays disabled for the whole run.
            foreach (var not_setting_data in mp_flow_data.datas.Values)
            {
                not_setting_data.mp_state = MpState.Testing;
            }
            this.flow_setting_file.SaveSettingToFile();
            Action act = () =>
            {
                // Run blocks this worker thread until the flow finishes; everything after it is
                // the end-of-run sequence.
                this.mp_flow.Run();
                SetUiUnlock();
                // In stress-test mode the one-shot timer is armed on the UI thread. Interval is in
                // milliseconds, so a StressTestInterval of 5000 starts the next run five seconds
                // after this one returned.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ui_binding_data.IsStressTest)
                    {
                        timers.Interval = ui_binding_data.StressTestInterval;
                        timers.Start();
                    }
                }));
                // Barcode focus returns to the first enabled cell only in barcode mode, queued on
                // the application dispatcher at Render priority.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (IsUseBarCodeMode)
                        FocusFirstBarCode();
                }), System.Windows.Threading.DispatcherPriority.Render);
                if (RunnerFinished != null)
                    RunnerFinished(this);
            };
            SetUiLock();
            var th = new Thread(new ThreadStart(act));
            th.Start();
        }
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            StartRunner();
        }


        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shown only while logged in; Login switches it.
        /// </summary>
        public bool _SettingButtonVisable = false;
        public Boolean SettingButtonVisable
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

        /// <summary>
        /// False while a run is in progress; SetUiLock and SetUiUnlock set it.
        /// </summary>
        public bool _StartButtonEnable = true;
        public Boolean StartButtonEnable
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

        /// <summary>
        /// Marks the group as running, disables Start and sets each cell's UiLock to false.
        /// SetUiUnlock restores the opposite values and clears IsRunning last.
        /// </summary>
        public void SetUiLock()
        {
            ui_binding_data.IsRunning = true;

            StartButtonEnable = false;
            foreach (var tc in test_cell_map.Values)
            {
                tc.UiLock = false;
            }
        }
        public void SetUiUnlock()
        {
            StartButtonEnable = true;
            foreach (var tc in test_cell_map.Values)
            {
                tc.UiLock = true;
            }

            ui_binding_data.IsRunning = false;
        }


        /// <summary>
        /// Mirrors BT3AddressFromBarCode and decides whether focus returns to the barcode cells
        /// after a run.
        /// </summary>
        public bool _IsUseBarCodeMode = true;
        public Boolean IsUseBarCodeMode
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

        /// <summary>
        /// Mirrors BarCodeMode_AutoStart; when true, finishing the last enabled barcode starts a
        /// run.
        /// </summary>
        public bool _IsBarCodeModeAutoStart = true;
        public Boolean IsBarCodeModeAutoStart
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
            // ShowDialog blocks until the dialog closes. Firmware info and both barcode flags are
            // then reread, so they match the settings as they stand after it.
            this.open_setting_window.ShowDialog();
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

        private Boolean get_barcode_mode_statas()
        {
            // True only when the node text is "yes" in any letter case, such as "Yes" or "YES".
            // Both BdAddressManager and BT3AddressFromBarCode must be present.
            return this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BT3AddressFromBarCode")[0].InnerText.ToLower() == "yes";
        }

        private Boolean get_barcode_mode_auto_start()
        {
            // A missing BarCodeMode_AutoStart node means false; otherwise the same "yes" test
            // applies in any letter case.
            if (this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0] == null)
                return false;
            return this.flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0].InnerText.ToLower() == "yes";
        }

        public void Login(PrivilegeArg p)
        {
            var state = p.state;
            // Login shows the settings button, Logout hides it, and any other state leaves it as
            // it is.
            switch (state)
            {
                case PrivilegeState.Login:
                    this.SettingButtonVisable = true;
                    break;
                case PrivilegeState.Logout:
                    this.SettingButtonVisable = false;
                    break;
                default:
                    break;
            }
        }

        public void FocusFirstBarCode()
        {
            // The first pass focuses each enabled barcode cell in turn; the second focuses the
            // first one again, so focus ends on the first enabled cell. With none enabled, focus
            // is left where it was.
            foreach (var cell in Envis)
            {
                if (cell.IsBarCodeEnable)
                {
                    cell.FocusBarCode();
                }
            }
            foreach (TestCell cell in Envis)
            {
                if (cell.IsBarCodeEnable)
                {
                    cell.FocusBarCode();
                    break;
                }
            }
        }

    }
}
