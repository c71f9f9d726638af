/*
 * A WPF panel that drives four test-pair cells in one group. It maps the first four environment
 * elements of a flow-setting XML to the cells Envi1 to Envi4, binds each cell's enable flag and
 * barcode two-way to that XML, and binds each cell's task, state, addresses and results to
 * per-environment records in an ExtendMpFlowData. StartRunner marks every record Running, saves
 * the setting file, locks the UI and runs MpFlowRunner.Run on a new thread; that thread then
 * unlocks the UI, queues barcode refocus and raises RunnerFinished. In stress-test mode a one-shot
 * timer restarts the run after StressTestInterval. Start and stop events from the data reset,
 * start and pause each cell's stopwatch.
 */
using Gardavex.Library.WpfConverter;
using Gardavex.Project;
using Gardavex.Project.Console;
using Gardavex.Project.MpTool.ExtendMp;
using Gardavex.Project.MpTool.UiSource;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.IO.Ports;
using System.Windows.Threading;
using System.Timers;
using System.Xml;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// TestPairEnviSingleGroup.xaml 的互動邏輯
    /// </summary>
    /// 
    public partial class TestPairEnviSingleGroup : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// When true, UserControl_Loaded starts a run itself once all bindings are in place.
        /// </summary>
        public bool IsLoadedThenStartRunner = false;
        /// <summary>
        /// A one-shot timer created in UserControl_Loaded; with no synchronizing object its Elapsed
        /// handler runs on a thread-pool thread, so a stress-test restart calls StartRunner from
        /// there.
        /// </summary>
        private System.Timers.Timer timers;
              
        
        /// <summary>
        /// Raised on the runner's worker thread, not on the UI thread.
        /// </summary>
        public event System.Action<object> RunnerFinished = null;
        private MpFlowSettingDialog open_setting_window;
        private FlowSettingFile flow_setting_file;        
        private UiBindingData ui_binding_data;
        private ExtendMpFlowData mp_flow_data;
        private MpFlowRunner mp_flow;
        
        /// <summary>
        /// Keyed by environment element name and filled in BindingXml with Add, so duplicate
        /// element names, or a second call, throw.
        /// </summary>
        public Dictionary<string, TestPairCell> test_cell_map = new Dictionary<string, TestPairCell>();
        private object lock_obj = new object();

        /// <summary>
        /// The four cells in a fixed order; this order decides both which XML environment each cell
        /// gets and the order of barcode focus.
        /// </summary>
        private TestPairCell[] Envis = new TestPairCell[4];

        /// <summary>
        /// Public backing fields; assigning them directly skips PropertyChanged, so bound buttons
        /// follow only changes made through the properties.
        /// </summary>
        public bool _StartButtonEnable = true;        
        public bool _SettingButtonVisable = false;
        public bool _IsUseBarCodeMode = true;
        public bool _IsBarCodeModeAutoStart = true;

        public TestPairEnviSingleGroup(MpFlowSettingDialog open_setting_window, FlowSettingFile flow_setting_file, UiBindingData ui_binding_data)
        {
            InitializeComponent();

            // The two buttons get this control as DataContext, because the control's own
            // DataContext is switched to mp_flow_data in UserControl_Loaded.
            btnStart.DataContext = this;
            btnSetting.DataContext = this;

            this.flow_setting_file = flow_setting_file;
            this.ui_binding_data = ui_binding_data;
            this.open_setting_window = open_setting_window;

            // Reading the flags needs flow_setting_file.managers; if BdAddressManager exists
            // without a BT3AddressFromBarCode child, get_barcode_mode_statas throws here.
            if (get_barcode_mode_statas())
                IsUseBarCodeMode = true;
            else
                IsUseBarCodeMode = false;


            if (get_barcode_mode_auto_start())
                IsBarCodeModeAutoStart = true;
            else
                IsBarCodeModeAutoStart = false;


            Envis[0] = Envi1;
            Envis[1] = Envi2;
            Envis[2] = Envi3;
            Envis[3] = Envi4;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // BindingXml must run first because it fills test_cell_map, whose keys CreateEnviList
            // and the loop below use; if it throws, Loaded stops before mp_flow exists.
            BindingXml();
            OtherBinding();
      
            mp_flow_data = new ExtendMpFlowData();

            mp_flow = new MpFlowRunner();
            mp_flow.attendant = new Attendant1_8();
            mp_flow.SetFlowSettingFile(flow_setting_file);
            // MpResultSetter is mp_flow_data, so the runner is handed the same records the cells
            // are bound to.
            mp_flow.MpResultSetter = mp_flow_data;

            this.DataContext = mp_flow_data;

            mp_flow_data.MpStartEvent += mp_flow_data_MpStartEvent;
            mp_flow_data.MpStopEvent += mp_flow_data_MpStopEvent;


            timers = new System.Timers.Timer();
            timers.AutoReset = false;
            timers.Elapsed += delegate(object sss, ElapsedEventArgs eee)
            {
                // Stop is called before StartRunner, so a Start issued by a very fast run is not
                // cancelled.
                timers.Stop();

                if (ui_binding_data.IsStressTest)
                    StartRunner();

            };


            // Creates one record per mapped environment name; datas is then indexed by the same
            // keys as test_cell_map.
            mp_flow_data.CreateEnviList(test_cell_map.Keys);

            foreach (KeyValuePair<string, TestPairCell> kp_envi_cell in test_cell_map)
            {
                // Task bind

                Binding bd_task = new Binding("mp_task");                
                bd_task.Source = mp_flow_data.datas[kp_envi_cell.Key];                
                kp_envi_cell.Value.SetBinding(TestPairCell.TestItemProperty, bd_task);

                // Values assigned after each binding are the starting display: the task reads
                // Ready, and the addresses and results are empty.
                mp_flow_data.datas[kp_envi_cell.Key].mp_task = "Ready";

                // Status bind

                Binding bd_state = new Binding("mp_state");
                bd_state.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.MpStateProperty, bd_state);

                //// BD Addr

                Binding bd_bd_addr_l = new Binding("bd_addr_l");
                bd_bd_addr_l.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.BdAddrLProperty, bd_bd_addr_l);
                mp_flow_data.datas[kp_envi_cell.Key].bd_addr_l = "";

                Binding bd_bd_addr_r = new Binding("bd_addr_r");
                bd_bd_addr_r.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.BdAddrRProperty, bd_bd_addr_r);
                mp_flow_data.datas[kp_envi_cell.Key].bd_addr_r = "";

                //// Result                

                Binding bd_result_1_l = new Binding("result_1_l");
                bd_result_1_l.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.Result1LProperty, bd_result_1_l);
                mp_flow_data.datas[kp_envi_cell.Key].result_1_l = "";

                Binding bd_result_1_r = new Binding("result_1_r");
                bd_result_1_r.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.Result1RProperty, bd_result_1_r);
                mp_flow_data.datas[kp_envi_cell.Key].result_1_r = "";

                Binding bd_result_2_l = new Binding("result_2_l");
                bd_result_2_l.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.Result2LProperty, bd_result_2_l);
                mp_flow_data.datas[kp_envi_cell.Key].result_2_l = "";

                Binding bd_result_2_r = new Binding("result_2_r");
                bd_result_2_r.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.Result2RProperty, bd_result_2_r);
                mp_flow_data.datas[kp_envi_cell.Key].result_2_r = "";

                Binding bd_result_3_l = new Binding("result_3_l");
                bd_result_3_l.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.Result3LProperty, bd_result_3_l);
                mp_flow_data.datas[kp_envi_cell.Key].result_3_l = "";

                Binding bd_result_3_r = new Binding("result_3_r");
                bd_result_3_r.Source = mp_flow_data.datas[kp_envi_cell.Key];
                kp_envi_cell.Value.SetBinding(TestPairCell.Result3RProperty, bd_result_3_r);
                mp_flow_data.datas[kp_envi_cell.Key].result_3_r = "";


                
            }

            // Thread.Sleep blocks the UI thread for 50 ms before the automatic start.
            if (IsLoadedThenStartRunner)
            {
                Thread.Sleep(50);
                StartRunner();
            }

        }

        /// <summary>
        /// The XML needs at least as many environment elements as there are cells; extra elements
        /// beyond four are not mapped and are kept off. It also needs a BdAddressManager/BarCode
        /// node; a child of it for an environment without a cell is skipped.
        /// </summary>
        public void BindingXml()
        {
            XmlNode enviroment = flow_setting_file.environments;
            // Child elements only, so a comment among them is skipped.
            XmlNodeList envi_elements = enviroment.SelectNodes("*");

            // folow xml setting order, EnviCell1 Visible
            if (envi_elements.Count < Envis.Length)
                throw new Exception(string.Format("\"{0}\" has no enough environment.", flow_setting_file.last_load_flow_setting_path));

            // Cells are matched by position, not by name: with elements Left, Right, Top, Bottom,
            // Envi3 gets Top. The count check above keeps every index in range.
            for(int i = 0; i < Envis.Length; i++)
                test_cell_map.Add(envi_elements[i].Name, Envis[i]);

            // This loops over every environment element; a fifth or later one has no cell and is
            // kept off, so the runner skips it.
            foreach (XmlNode node in envi_elements)
            {
                if (!test_cell_map.ContainsKey(node.Name))
                {
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                    continue;
                }

                // A missing IsEnable attribute is created as False, which gives the binding a
                // target and leaves that cell disabled.
                if (node.Attributes["IsEnable"] == null)
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);

                XmlAttribute enable = node.Attributes["IsEnable"];

                // Binds the cell's enable flag two-way to the attribute's Value through
                // ObjectToBool with the True and False strings; StartRunner saves this XML before
                // each run.
                Binding bd_enable = new Binding("Value");
                bd_enable.Mode = BindingMode.TwoWay;
                bd_enable.Source = enable;
                bd_enable.Converter = new ObjectToBool(bool.TrueString, bool.FalseString);

                test_cell_map[node.Name].SetBinding(TestPairCell.EnviEnableProperty, bd_enable);
            }

            show_xml_fw_info();

            // Required: its absence throws after the environment bindings above are already set.
            XmlNode barcode = flow_setting_file.managers.SelectSingleNode("BdAddressManager/BarCode");
            if (barcode == null)
                throw new Exception(string.Format("\"{0}\" is no BdAddressManager/BarCode node.", flow_setting_file.last_load_flow_setting_path));

            foreach (XmlNode node in barcode.SelectNodes("*"))
            {
                string name = node.Name;
                // Barcode children are matched to cells by element name, unlike environments,
                // which are matched by position; each match is bound two-way to the node's
                // InnerText.
                if (!test_cell_map.ContainsKey(name))
                    continue;

                Binding bd_bar_code = new Binding("InnerText");
                bd_bar_code.Mode = BindingMode.TwoWay;
                bd_bar_code.Source = node;
                test_cell_map[name].SetBinding(TestPairCell.BarCodeProperty, bd_bar_code);

            }
        }

        /// <summary>
        /// Shows firmware info from unified_input. The text is empty when there is no FlashBin node
        /// or its path is not an existing file. Otherwise it shows the file name without extension,
        /// then FlashBin_device_name and FlashBin_BD_address, which must exist in that case. For a
        /// path ending in fw\app.bin the name shown is app.
        /// </summary>
        private void show_xml_fw_info()
        {
            if (flow_setting_file.unified_input.SelectNodes("FlashBin")[0] == null)
            {
                mp_tcb1to8_xml_fw_info.Text = "";
                return;
            }

            string file_full_path = flow_setting_file.unified_input.SelectNodes("FlashBin")[0].InnerText;

            if (File.Exists(file_full_path))
            {
                string fw_file_name = System.IO.Path.GetFileNameWithoutExtension(file_full_path);
                string device = flow_setting_file.unified_input.SelectNodes("FlashBin_device_name")[0].InnerText;
                string bd_addr = flow_setting_file.unified_input.SelectNodes("FlashBin_BD_address")[0].InnerText;
                mp_tcb1to8_xml_fw_info.Text = "FW file name : \n" + fw_file_name + "\nDevice : " + device + "\nBD addr: " + bd_addr;
            }
            else
            {
                mp_tcb1to8_xml_fw_info.Text = "";
            }

        }

        public void OtherBinding()
        {
            
        }        

        /// <summary>
        /// Moves barcode entry along Envis: the first cell after the sender with IsBarCodeEnable
        /// gets focus. If the sender is Envi2, Envi3 is disabled and Envi4 is enabled, Envi4 gets
        /// focus. If no enabled cell follows, focus goes to Start and, with auto start on, the run
        /// begins.
        /// </summary>
        private void envi_BarCodeKeyinFinished(object sender)
        {
            bool isNext = false;

            TestPairCell next_envi = null;

            foreach (TestPairCell envi in Envis)
            {
                // Tested before the sender match, so the sender itself is never picked and only
                // later cells count.
                if (isNext && envi.IsBarCodeEnable)
                {
                    next_envi = envi;
                    break;                    
                }

                if (envi == sender)
                {
                    isNext = true;
                }
            }

            if (next_envi != null)
            {
                next_envi.FocusBarCode();
                return;
            }

            this.btnStart.Focus();


            if (IsBarCodeModeAutoStart)
                StartRunner();
                
        }

        void mp_flow_data_MpStartEvent(string envi_name)
        {
            // Reset before start, so each run times from zero instead of resuming a paused value.
            test_cell_map[envi_name].TimerReset();
            test_cell_map[envi_name].TimerStart();
        }

        void mp_flow_data_MpStopEvent(string envi_name)
        {
            // Pausing keeps the final elapsed time on the cell until its next start.
            test_cell_map[envi_name].TimerPause();
        }

        /// <summary>
        /// Stopwatches advance only on SyncTimer, so running cells show new times only when this is
        /// called.
        /// </summary>
        public void UpdateAllTimer()
        {
            foreach (TestPairCell envi_cell in test_cell_map.Values)
            {
                envi_cell.SyncTimer();
            }
        }
        /// <summary>
        /// Runs on the caller's thread up to thread.Start: it marks every record Running, saves the
        /// setting file with the enable flags and barcodes bound into it, and locks the UI. Each
        /// call starts a new thread.
        /// </summary>
        public void StartRunner()
        {
            foreach (ExtendMpFlowData.ExtendMpFlowDataInner data in mp_flow_data.datas.Values)
                data.mp_state = MpState.Running;

            flow_setting_file.SaveSettingToFile();

            // A foreground thread, so the process stays alive until Run returns.
            Thread thread = new Thread(new ThreadStart
                (
                        delegate
                        {
                            mp_flow.Run();

                            // Called on the worker thread after Run returns.
                            SetUiUnlock();

                            this.Dispatcher.BeginInvoke(new Action
                                (
                                 delegate
                                 {

                                     if (ui_binding_data.IsStressTest)
                                     {
                                         // Interval is in milliseconds; starting the one-shot
                                         // timer here schedules the next StartRunner.
                                         timers.Interval = ui_binding_data.StressTestInterval;
                                         timers.Start();
                                     }
                                 }

                               ));

                            // Queued at Render priority on the application dispatcher; in barcode
                            // mode focus returns to the first enabled barcode box.
                            Application.Current.Dispatcher.BeginInvoke
                                (
                                 DispatcherPriority.Render,
                                        new Action(() =>
                                        {
                                            if (IsUseBarCodeMode)
                                                FocusFirstBarCode();

                                        })
                                );

                            // Handlers run on the worker thread, possibly before the UI actions
                            // queued above have run.
                            if (RunnerFinished != null)
                                RunnerFinished(this);

                        }
                )
            );

            // Locked before the thread starts, so the Start button is disabled before Run begins.
            SetUiLock();

            thread.Start();

            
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
        /// UiLock false on the cells marks them as locked; SetUiUnlock sets it back to true.
        /// </summary>
        public void SetUiLock()
        {
            StartButtonEnable = false;
            foreach (TestPairCell envi_cell in test_cell_map.Values)
                envi_cell.UiLock = false;
        }
        public void SetUiUnlock()
        {
            StartButtonEnable = true;
            foreach (TestPairCell envi_cell in test_cell_map.Values)
                envi_cell.UiLock = true;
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


        /// <summary>
        /// ShowDialog blocks until the settings dialog closes; the firmware text and both barcode
        /// flags are then read again, since the XML may have changed.
        /// </summary>
        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            open_setting_window.ShowDialog();
            this.show_xml_fw_info();

            if (get_barcode_mode_statas())
                IsUseBarCodeMode = true;
            else
                IsUseBarCodeMode = false;


            if (get_barcode_mode_auto_start())
                IsBarCodeModeAutoStart = true;
            else
                IsBarCodeModeAutoStart = false;
        }

        /// <summary>
        /// True only when BT3AddressFromBarCode reads yes in any letter case: YES gives true and 1
        /// gives false. A missing BdAddressManager gives false, and a missing BT3AddressFromBarCode
        /// child throws.
        /// </summary>
        private bool get_barcode_mode_statas()
        {
            if (flow_setting_file.managers.SelectNodes("BdAddressManager")[0] == null)
                return false;

            string barcode = flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BT3AddressFromBarCode")[0].InnerText;

            return barcode.ToLower() == "yes";
            
            
        }
        /// <summary>
        /// Like get_barcode_mode_statas, this returns false when BdAddressManager is missing, and
        /// also when the BarCodeMode_AutoStart child is missing.
        /// </summary>
        private bool get_barcode_mode_auto_start()
        {
            if (flow_setting_file.managers.SelectNodes("BdAddressManager")[0] == null)
                return false;
            if (flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0] == null)
                return false;

            string auto_start = flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0].InnerText;

            return auto_start.ToLower() == "yes";
            
        }

        /// <summary>
        /// Super shows the setting button, User hides it, and Normal or any other state leaves it
        /// unchanged.
        /// </summary>
        public void Login(PrivilegeArg state)
        {
            switch (state.state)
            {
                case PrivilegeState.Normal:
                    break;
                case PrivilegeState.Super:
                    SettingButtonVisable = true;
                    break;
                case PrivilegeState.User:
                    SettingButtonVisable = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The first loop focuses each enabled cell in turn, and the second then focuses the first
        /// enabled one, so focus ends on the first cell with IsBarCodeEnable; with none enabled,
        /// focus is unchanged.
        /// </summary>
        public void FocusFirstBarCode()
        {

            // other action: set focus to first envi bar_code
            foreach (TestPairCell envi in Envis)
            {
                if (envi.IsBarCodeEnable == true)                                       
                    envi.FocusBarCode();
                
            }

            foreach (TestPairCell envi in Envis)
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
