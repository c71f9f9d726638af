/*
 * Runs two test stations side by side, one per setting file under MpTool, each shown as a group in
 * its own equal-height row of main_grid. The constructor loads both files and their dialogs before
 * InitializeComponent, so Window_Initialized can build the groups from them. A one-second timer
 * started on load refreshes every group, and admin login toggles a shared stress-test flag. With
 * the auto-start option the first station runs once loaded, and the window closes when it
 * finishes.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

using Gardavex.Console;
using Gardavex.Library;

using System.Xml;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Gardavex.Project.MpTool;
using Gardavex.Project.MpTool.ExtendMp;
using Gardavex.Project._Controller;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;
using BtApiLib;
using System.Timers;
using System.Windows.Automation.Peers;

namespace Gardavex.Project
{
    /// <summary>
    /// MDTool1_10Window.xaml 的互動邏輯
    /// </summary>
    public partial class MDTool1_10Window : Window
    {

        private FlowSettingFile[] flow_setting_file;
        private MpFlowSettingDialog[] open_setting_window;
        /// <summary>
        /// Two entries give two stations, and their order decides which file goes to row 0 and
        /// which to row 1.
        /// </summary>
        private readonly string[] FLOW_SETTING_PATHs =
        {
            AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\ExtendMDFlowSetting.xml",
            AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\ExtendMDFlowSetting2.xml"
        };

        /// <summary>
        /// Index-aligned with flow_setting_file, open_setting_window and the grid rows.
        /// </summary>
        private TestEnviGroupWoTCB[] groups;
        private UiBindingData ui_binding_data = new UiBindingData();

        private System.Timers.Timer timer;
        private PrivilegeArg privilege_arg = new PrivilegeArg() { state = PrivilegeState.NotLogin };
        private bool auto_start_requested = false;

        /// <summary>
        /// The return value is ignored, so InitializeComponent runs even after a load failure, with
        /// Close already queued.
        /// </summary>
        public MDTool1_10Window()
        {
            WindowEntranceInitialize(ApplicationAugument.Inst.cmd_args, ApplicationAugument.Inst.current_entrance_description_node);
            InitializeComponent();
            DataContext = ui_binding_data;

            // Milliseconds. Window_Loaded reads this value, so it must be set before the window
            // loads.
            timer_interval = 1000;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the default files are loaded and rows
        /// built before the caller's files replace the arrays, the rows and the groups.
        /// </summary>
        public MDTool1_10Window(FlowSettingFile[] flow_setting_files, MpFlowSettingDialog[] open_setting_windows)
            : this()
        {
            main_grid.Children.Clear();
            main_grid.RowDefinitions.Clear();
            flow_setting_file = flow_setting_files;
            groups = new TestEnviGroupWoTCB[flow_setting_files.Length];

            for (int i = 0; i < flow_setting_files.Length; ++i)
            {
                this.main_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                groups[i] = new TestEnviGroupWoTCB(open_setting_windows[i], flow_setting_files[i], ui_binding_data);
                main_grid.Children.Add(groups[i]);
                Grid.SetRow(groups[i], i);
            }
            // With auto-start, this wires the replacement first group; the one built in
            // Window_Initialized was wired earlier.
            if (auto_start_requested) ConsoleCallFirstGroupStart();
        }

        /// <summary>
        /// Stops the refresh timer if the window is finalized; Window_Closing stops it but keeps
        /// the reference.
        /// </summary>
        ~MDTool1_10Window()
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
        }
        /// <summary>
        /// Arms the first station. It starts its runner once loaded, and its RunnerFinished handler
        /// closes the window.
        /// </summary>
        public void ConsoleCallFirstGroupStart()
        {
            groups[0].RunnerFinished += MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished;
            groups[0].IsLoadedThenStartRunner = true;
        }

        /// <summary>
        /// When raised off the UI thread, the handler re-posts itself to the UI dispatcher at
        /// Background priority, because Close must run there.
        /// </summary>
        private void MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(object obj)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(obj); }));
                return;
            }

            Close();
        }

        /// <summary>
        /// Returns false and queues Close if either file fails to load or the log level cannot be
        /// set.
        /// </summary>
        public bool WindowEntranceInitialize(ConsoleArgument cmd_args, XmlNode entrance_description_node)
        {
            try
            {
                // With auto-start the first station starts as soon as it is loaded, and the window
                // closes when that run finishes. Window_Initialized creates the station.
                if (cmd_args != null && cmd_args.options.ContainsKey("auto-start")) auto_start_requested = true;

                // Builds a setting file and a settings dialog per path, in path order.
                flow_setting_file = new FlowSettingFile[FLOW_SETTING_PATHs.Length];
                open_setting_window = new MpFlowSettingDialog[FLOW_SETTING_PATHs.Length];
                for (int i = 0; i < FLOW_SETTING_PATHs.Length; ++i)
                {
                    flow_setting_file[i] = new FlowSettingFile();
                    flow_setting_file[i].LoadFlowSettingFile(FLOW_SETTING_PATHs[i]);
                    open_setting_window[i] = new MpFlowSettingDialog(flow_setting_file[i]);
                }
                BtApiManager.Inst.getFirst().SetLogLevel(_Controller.BtApiHandle.LogLevel.LOG_LEVEL_APP);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                //fail to initial connection, close MP Tool
                this.Dispatcher.BeginInvoke(
             DispatcherPriority.Send, new DispatcherOperationCallback(delegate { Close(); return null; }),
             null);


                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates one row and one group per loaded setting file, then arms auto-start once
        /// groups[0] exists. An exception shows its message and queues Close.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                groups = new TestEnviGroupWoTCB[flow_setting_file.Length];
                for (int i = 0; i < flow_setting_file.Length; ++i)
                {
                    this.main_grid.RowDefinitions.Add(new RowDefinition()
                    {
                        Height = new GridLength(1, GridUnitType.Star)
                    });
                    groups[i] = new TestEnviGroupWoTCB(open_setting_window[i], flow_setting_file[i], ui_binding_data);
                    main_grid.Children.Add(groups[i]);
                    Grid.SetRow(groups[i], i);
                }
                if (auto_start_requested) ConsoleCallFirstGroupStart();
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message);
                //fail to initial connection, close MP Tool
                this.Dispatcher.BeginInvoke(
             DispatcherPriority.Send, new DispatcherOperationCallback(delegate { Close(); return null; }),
             null);
            }

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // While any station reports a run in progress, cancelling the event keeps the
                // window open; otherwise the station timer stops.
                if (ui_binding_data.IsRunning == true)
                {
                    string messageBoxText = "MP Tool is running.\nCannot close tool.";
                    string caption = "Information";
                    System.Windows.Forms.MessageBoxButtons button = System.Windows.Forms.MessageBoxButtons.OK;
                    System.Windows.Forms.MessageBox.Show(messageBoxText, caption, button);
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
            Login(new PrivilegeArg(){state = PrivilegeState.NotLogin});
        }

        /// <summary>
        /// An exact, case-sensitive match against the LoginPassword app setting switches to
        /// AdminLogin. Otherwise nothing changes and false is returned.
        /// </summary>
        public bool SubmitPassword(string p)
        {
            if (p == ConfigurationManager.AppSettings["LoginPassword"])
            {
                Login(new PrivilegeArg() { state = PrivilegeState.AdminLogin });
                return true;
            }
            return false;
        }
        private void ucPassword_submit_event_func(string password)
        {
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
        public double timer_interval { get; set; }
        /// <summary>
        /// Starts the refresh timer, whose Elapsed runs on a thread-pool thread and calls
        /// UpdateAllTimer on both groups. Focus then goes to the first barcode field of station 0.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            timer = new System.Timers.Timer();
            timer.Interval = timer_interval;
            timer.Elapsed += (ss, ee) =>
            {
                foreach (TestEnviGroupWoTCB group in groups)
                {
                    group.UpdateAllTimer();
                }
            };
            timer.Start();
            groups[0].FocusFirstBarCode();
        }
        /// <summary>
        /// AdminLogin and NotLogin set the shared stress-test flag. The state is then passed to
        /// every group, including states the switch ignores.
        /// </summary>
        internal void Login(PrivilegeArg p)
        {
            switch (p.state)
            {
                case PrivilegeState.AdminLogin: ui_binding_data.IsStressTestEnable = true; break;
                case PrivilegeState.NotLogin: ui_binding_data.IsStressTestEnable = false; break;
            }
            foreach (TestEnviGroupWoTCB group in groups)
            {
                group.Login(p);
            }
        }
    }
}
