/*
 * Builds a WPF window with one station row for each flow setting file and runs the configured
 * flows through those stations. The constructor loads each XML flow setting file and its settings
 * dialog before the XAML content is built. Window_Initialized then turns each loaded pair into a
 * TestEnviGroup in its own star-sized grid row, and every group shares one UiBindingData.
 * Window_Loaded starts a timer that refreshes every group on each tick, and password login state
 * passes through Login to the binding data and to each group. With the auto-start option, the
 * first group starts on load and the window closes when its runner finishes.
 */
namespace Gardavex.Project
{
    using Gardavex.Console;
    using Gardavex.Project._Controller;
    using Gardavex.Project.MpTool;
    using Gardavex.Project.MpTool.ExtendMp;
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    /// <summary>
    /// DfuToolWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DfuToolWindow : Window
    {
        public DfuToolWindow()
        {
            // Runs before InitializeComponent so that the settings and dialogs exist when the
            // groups are built from them. Its false result on failure is not checked here; the
            // window is instead closed by the Close call it queues.
            this.WindowEntranceInitialize(ApplicationAugument.Inst.cmd_args, ApplicationAugument.Inst.current_entrance_description_node);

            InitializeComponent();
            this.DataContext = this.ui_binding_data;

            // Set after InitializeComponent but read only when Window_Loaded creates the timer, so
            // a caller can still change it before the window loads. Later changes do not reach a
            // timer that is already running.
            this.timer_interval = 1000;
        }

        /// <summary>
        /// A second place where the timer is stopped, besides Window_Closing. Clearing the field
        /// also releases the reference to the timer.
        /// </summary>
        ~DfuToolWindow()
        {
            if (this.timer != null)
            {
                this.timer.Stop();
                this.timer = null;
            }
        }

        /// <summary>
        /// Two paths give two stations. The length of this array sets how many settings, dialogs,
        /// groups and grid rows are built, and index i links each of them.
        /// </summary>
        readonly string[] FLOW_SETTING_PATHs =
                                                { AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\OneWireDfuFlowSetting1.xml",
                                                  AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\OneWireDfuFlowSetting2.xml" };

        Gardavex.Project.MpTool.FlowSettingFile[] flow_setting_file = null;
        MpFlowSettingDialog[] open_setting_window = null;
        TestEnviGroup[] groups = null;
        /// <summary>
        /// Set from the auto-start command-line option and acted on once the groups exist.
        /// </summary>
        bool auto_start_requested = false;

        /// <summary>
        /// Arms only the first group: it starts its runner once loaded, and its RunnerFinished
        /// event then closes this window. The groups must already be built, which is why it is
        /// called after the group loop.
        /// </summary>
        public void ConsoleCallFirstGroupStart()
        {
            this.groups[0].RunnerFinished += this.MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished;
            this.groups[0].IsLoadedThenStartRunner = true;
        }

        /// <summary>
        /// RunnerFinished may be raised off the UI thread. In that case the same call is re-posted
        /// to the application dispatcher at Background priority, so Close always runs on the UI
        /// thread.
        /// </summary>
        void MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(object obj)
        {
            if (!(Application.Current.Dispatcher.CheckAccess()))
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                {
                    this.MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(obj);
                }));
                return;
            }
            this.Close();
        }

        public Boolean WindowEntranceInitialize(ConsoleArgument cmd_args, System.Xml.XmlNode entrance_description_node)
        {
            try
            {
                // Only recorded here: the groups are created in Window_Initialized.
                if (cmd_args != null && cmd_args.options.ContainsKey("auto-start"))
                {
                    this.auto_start_requested = true;
                }

                // One settings object and one dialog per path. The dialog here and the group later
                // receive the same FlowSettingFile instance.
                this.flow_setting_file = new FlowSettingFile[FLOW_SETTING_PATHs.Length];
                this.open_setting_window = new MpFlowSettingDialog[FLOW_SETTING_PATHs.Length];

                for (int i = 0; i < FLOW_SETTING_PATHs.Length; ++i)
                {
                    this.flow_setting_file[i] = new FlowSettingFile();
                    this.flow_setting_file[i].LoadFlowSettingFile(FLOW_SETTING_PATHs[i]);

                    this.open_setting_window[i] = new MpFlowSettingDialog(this.flow_setting_file[i]);
                }

                // Turns off logging on the handle returned by getFirst. An exception from it also
                // falls into the catch below.
                BtApiManager.Inst.getFirst().SetLogLevel(BtApiHandle.LogLevel.OFF);
            }
            catch (Exception te)
            {
                // Any load failure shows its message and queues Close on this window's dispatcher
                // at Send priority, rather than closing in the middle of construction.
                MessageBox.Show(te.Message);
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(delegate
                {
                    this.Close();
                    return null;
                }), null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The caller's arrays replace the loaded ones. open_setting_windows needs at least as many
        /// entries as flow_setting_files. The rows and stations that Window_Initialized built give
        /// way to the caller's.
        /// </summary>
        public DfuToolWindow(FlowSettingFile[] flow_setting_files, MpFlowSettingDialog[] open_setting_windows) : this()
        {
            this.main_grid.Children.Clear();
            this.main_grid.RowDefinitions.Clear();
            this.flow_setting_file = flow_setting_files;
            // The group array is sized from the caller's array, so the station count can differ
            // from FLOW_SETTING_PATHs. open_setting_windows[i] is paired with
            // flow_setting_files[i].
            this.groups = new TestEnviGroup[flow_setting_files.Length];

            for (int i = 0; i < flow_setting_files.Length; ++i)
            {
                this.main_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                this.groups[i] = new TestEnviGroup(open_setting_windows[i], flow_setting_files[i], this.ui_binding_data);
                this.main_grid.Children.Add(this.groups[i]);
                Grid.SetRow(this.groups[i], i);
            }

            // The new first group is armed for auto-start, because arming of the replaced groups
            // does not carry over to these new objects.
            if (this.auto_start_requested)
            {
                this.ConsoleCallFirstGroupStart();
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                // Every group receives this window's ui_binding_data, so Login and Window_Closing
                // work on the same object the groups hold.
                this.groups = new TestEnviGroup[this.flow_setting_file.Length];

                for (int i = 0; i < this.flow_setting_file.Length; ++i)
                {
                    // Each row takes an equal share of the height: with two files, two 1* rows
                    // each get half of the grid.
                    this.main_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    this.groups[i] = new TestEnviGroup(this.open_setting_window[i], this.flow_setting_file[i], this.ui_binding_data);
                    this.main_grid.Children.Add(this.groups[i]);
                    Grid.SetRow(this.groups[i], i);
                }

                if (this.auto_start_requested)
                {
                    this.ConsoleCallFirstGroupStart();
                }
            }
            catch (Exception te)
            {
                // A failure while building groups is handled the same way as a load failure: the
                // message is shown, then Close is queued.
                MessageBox.Show(te.Message);
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(delegate
                {
                    this.Close();
                    return null;
                }), null);
            }

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // The close is cancelled while a run is in progress; otherwise the station timer
                // stops. An exception from this check is swallowed, and the close then goes ahead.
                if (this.ui_binding_data.IsRunning == true)
                {
                    System.Windows.Forms.MessageBox.Show("DFU Tool is running.\nCannot close tool.", "Information", System.Windows.Forms.MessageBoxButtons.OK);
                    e.Cancel = true;
                }
                else if (this.timer != null)
                {
                    this.timer.Stop();
                }
            }
            catch { }
        }  
              
        private void ucPassword_logout_event_func()
        {
            // Logging out always returns to User privileges, which turns stress testing off and
            // passes User to each group.
            this.Login(new PrivilegeArg() { state = PrivilegeState.User }); // User
        }

        public Boolean SubmitPassword(String p)
        {
            // Only an exact, case-sensitive match with the fixed admin string grants Admin. Any
            // other input, including null, returns false without changing the current privileges.
            if (p == "<ADMIN_PASSWORD>")
            {
                this.Login(new PrivilegeArg() { state = PrivilegeState.Admin }); // Admin

                return true;
            }

            return false;
        }

        private void ucPassword_submit_event_func(string password)
        {
            // A failed attempt sets isLogin to false and reports failure, but leaves an earlier
            // Admin login in force, because only a match calls Login.
            viewPassword.isLogin = SubmitPassword(password);
            if (viewPassword.isLogin)
            {
                MessageBox.Show("Login success!");
            }
            else
            {
                MessageBox.Show("Password failed!");
            }
        }

        private PrivilegeArg privilege_arg = new PrivilegeArg() { state = PrivilegeState.User };

        public double timer_interval
        {
            get;
            set;
        }
        System.Timers.Timer timer = null;
        private UiBindingData ui_binding_data = new UiBindingData();
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so UpdateAllTimer runs
            // off the UI thread once per interval, every 1000 ms by default.
            this.timer = new System.Timers.Timer() { Interval = this.timer_interval };
            timer.Elapsed += new ElapsedEventHandler((sss, eee) =>
            {
                foreach (var i in this.groups)
                {
                    i.UpdateAllTimer();
                }
            });
            timer.Start();

            // Input focus starts in the first group's barcode entry, so at least one group must
            // exist by the time the window loads.
            this.groups[0].FocusFirstBarCode();
        }

        internal void Login(PrivilegeArg p)
        {
            // Admin enables stress testing and User disables it. Any other state leaves the flag
            // unchanged but is still passed on to every group.
            switch (p.state)
            {
                case PrivilegeState.Admin:
                {
                    this.ui_binding_data.IsStressTestEnable = true;
                    break;
                }

                case PrivilegeState.User:
                {
                    this.ui_binding_data.IsStressTestEnable = false;
                    break;
                }
            }

            foreach (var i in this.groups)
            {
                i.Login(p);
            }
        }
    }
}
