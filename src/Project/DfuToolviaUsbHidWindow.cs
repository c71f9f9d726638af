/*
 * Hosts one test group per flow-setting XML file and keeps the groups refreshed and in step with
 * the login privilege. The default constructor first loads each flow file and its settings dialog,
 * and it reads the auto-start option from the stored console arguments. The Initialized handler
 * then gives each file one equal grid row and one TestEnviSingleGroup. All groups share one
 * UiBindingData that is also the DataContext. On load a timer refreshes every group's timers each
 * tick, and with auto-start the first group's finish closes the window.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using Gardavex.Library;
using Gardavex.Project.MpTool;
using Gardavex.Project.MpTool.ExtendMp;
using Gardavex.Project._Controller;

namespace Gardavex.Project
{
    /// <summary>
    /// Interaction logic for DfuToolviaUsbHidWindow.xaml
    /// </summary>
    public partial class DfuToolviaUsbHidWindow : Window
    {
        /// <summary>
        /// Each path yields one flow file, one settings dialog and one group, so the length of this
        /// array sets the group count.
        /// </summary>
        readonly string[] FLOW_SETTING_PATHs = { AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\UsbHidDfuFlowSetting1.xml" };
        FlowSettingFile[] flow_setting_file;
        MpFlowSettingDialog[] open_setting_window;
        TestEnviSingleGroup[] groups;
        System.Timers.Timer timer = null;
        /// <summary>
        /// Passed to every group and used as the DataContext; Window_Closing reads its IsRunning
        /// and Login sets its IsStressTestEnable.
        /// </summary>
        UiBindingData ui_binding_data = new UiBindingData();
        PrivilegeArg privilege_arg = new PrivilegeArg() { state = PrivilegeState.normal };
        bool auto_start = false;

        public DfuToolviaUsbHidWindow()
        {
            // Runs before InitializeComponent so the flow files, dialogs and auto_start are ready
            // for the Initialized handler. Its result is not checked; on failure it has already
            // shown the error and posted a Close.
            this.WindowEntranceInitialize(ApplicationAugument.Inst.cmd_args, ApplicationAugument.Inst.current_entrance_description_node);
            InitializeComponent();
            this.DataContext = ui_binding_data;
            // Read only in Window_Loaded, so a change after the window loads does not reach the
            // running timer; 1000 ms gives one tick per second.
            timer_interval = 1000;
           
        }

        /// <summary>
        /// Replaces the rows and groups that the base constructor's Initialized handler built with
        /// rows and groups for the given files.
        /// </summary>
        public DfuToolviaUsbHidWindow(FlowSettingFile[] flow_setting_files, MpFlowSettingDialog[] open_setting_windows)
            : this()
        {
            main_grid.Children.Clear();
            main_grid.RowDefinitions.Clear();
            flow_setting_file = flow_setting_files;
            // open_setting_windows is indexed with the same counter, so it needs at least as many
            // entries as flow_setting_files.
            groups = new TestEnviSingleGroup[flow_setting_files.Length];
            for (int iTestEnviGrp = 0; iTestEnviGrp < flow_setting_files.Length; iTestEnviGrp++)
            {
                main_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                groups[iTestEnviGrp] = new TestEnviSingleGroup(open_setting_windows[iTestEnviGrp], flow_setting_files[iTestEnviGrp], ui_binding_data); 
                main_grid.Children.Add(groups[iTestEnviGrp]);
                Grid.SetRow(groups[iTestEnviGrp], iTestEnviGrp);
            }
            if (auto_start)
            {
                this.ConsoleCallFirstGroupStart();
            }
        }

        /// <summary>
        /// Stops the timer started at load, if closing has not stopped it already.
        /// </summary>
        ~DfuToolviaUsbHidWindow()
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
        }

        public void ConsoleCallFirstGroupStart()
        {
            // Needs at least one group; once the first group's runner finishes, the handler closes
            // the window.
            groups[0].RunnerFinished += MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished;
            groups[0].IsLoadedThenStartRunner = true;
        }

        void MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(object obj)
        {
            // RunnerFinished may arrive off the UI thread. The call then re-posts itself to the
            // application dispatcher at Background priority and returns, so Close always runs on
            // the UI thread.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => { MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(obj); }));
                return;
            }
            Close();
            
        }

        public bool WindowEntranceInitialize(Gardavex.Console.ConsoleArgument cmd_args, System.Xml.XmlNode entrance_description_node)
        {
            try
            {
                if (cmd_args != null && cmd_args.options.ContainsKey("auto-start"))
                {
                    auto_start = true;
                }

                flow_setting_file = new Project.MpTool.FlowSettingFile[FLOW_SETTING_PATHs.Length];
                open_setting_window = new MpFlowSettingDialog[FLOW_SETTING_PATHs.Length];
                for (int i = 0; i < FLOW_SETTING_PATHs.Length; i++)
                {
                    flow_setting_file[i] = new FlowSettingFile();
                    flow_setting_file[i].LoadFlowSettingFile(FLOW_SETTING_PATHs[i]);
                    open_setting_window[i] = new MpFlowSettingDialog(flow_setting_file[i]);
                }
                _Controller.BtApiManager.Inst.getFirst().SetLogLevel(Project._Controller.BtApiHandle.LogLevel.L3);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                // BeginInvoke defers the Close until the current constructor or handler has
                // returned; the method still reports false.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                    new System.Windows.Threading.DispatcherOperationCallback((object s) => { Close(); return null; }), null);
                return false;
            }
            return true;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                // If the flow files failed to load, any exception here is shown and a Close is
                // posted the same way.
                this.groups = new TestEnviSingleGroup[flow_setting_file.Length];
                for (int iTestEnviGrp = 0; iTestEnviGrp < flow_setting_file.Length; iTestEnviGrp++)
                {
                    // Star height with factor 1 splits the grid equally; for example, two files
                    // give each group half the height.
                    main_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    this.groups[iTestEnviGrp] = new TestEnviSingleGroup(open_setting_window[iTestEnviGrp], flow_setting_file[iTestEnviGrp], ui_binding_data); 
                    main_grid.Children.Add(this.groups[iTestEnviGrp]);
                    Grid.SetRow(this.groups[iTestEnviGrp], iTestEnviGrp);
                }
                if (auto_start)
                {
                    this.ConsoleCallFirstGroupStart();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                    new System.Windows.Threading.DispatcherOperationCallback((object s) => { Close(); return null; }), null);
            }
        }

        /// <summary>
        /// Closing is refused while a run is in progress so a firmware update is not cut off;
        /// otherwise the group timer stops.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Any exception in this handler is swallowed, so the close goes ahead unless
                // Cancel was already set.
                if (ui_binding_data.IsRunning)
                {
                    string message = "DFU Tool is running.\nCannot close tool.";
                    string title = "Information";
                    System.Windows.Forms.MessageBoxButtons buttons = System.Windows.Forms.MessageBoxButtons.OK;
                    System.Windows.Forms.MessageBox.Show(message, title, buttons);
                    e.Cancel = true;
                }
                else if (timer != null)
                {
                    timer.Stop();
                }
            }
            catch
            {
            }
        }

        private void ucPassword_logout_event_func()
        {
            Login(new PrivilegeArg(){state = PrivilegeState.normal});
        }

        public bool SubmitPassword(String p)
        {
            // A match with the LoginPassword application setting raises the privilege to omp for
            // the window and every group.
            if (p == ConfigurationManager.AppSettings["LoginPassword"])
            {
                Login(new PrivilegeArg(){ state = PrivilegeState.omp});
                return true;
            }
            return false;
        }

        private void ucPassword_submit_event_func(string password)
        {
            // A wrong password sets isLogin to false but does not call Login, so a privilege
            // granted by an earlier login stays until logout.
            viewPassword.isLogin = this.SubmitPassword(password);
            if (viewPassword.isLogin)
            {
                MessageBox.Show("Login success!");
            }
            else
            {
                MessageBox.Show("Password failed!");
            }
        }

        public double timer_interval { get; set; }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The Elapsed event of System.Timers.Timer fires on a thread-pool thread, so each
            // group's UpdateAllTimer is called off the UI thread.
            timer = new System.Timers.Timer { Interval = timer_interval };

            timer.Elapsed += new System.Timers.ElapsedEventHandler((sss, eee) =>
            {


                foreach (TestEnviSingleGroup tesg in this.groups)
                {
                    tesg.UpdateAllTimer();
                }
            });
            timer.Start();
            this.groups[0].FocusFirstBarCode();
        }

        internal void Login(PrivilegeArg p)
        {
            // omp enables the stress-test switch, normal disables it and any other state leaves it
            // unchanged; every group receives the privilege in all cases.
            switch (p.state)
            {
                case PrivilegeState.omp:
                     ui_binding_data.IsStressTestEnable=true;
                    break;
                case PrivilegeState.normal:
                     ui_binding_data.IsStressTestEnable=false;
                    break;
                default:
                    break;
            }
            foreach (TestEnviSingleGroup cur in this.groups)
            {
                cur.Login(p);
            }
        }
    }
}
