/*
 * Hosts one or more test groups in a window. Settings files are loaded into parallel arrays of
 * flow settings and setting dialogs. One TestEnviGroup per entry is then built and stacked in
 * equal-height rows of main_grid. Construction runs WindowEntranceInitialize before
 * InitializeComponent, so those arrays exist when the Initialized handler builds the groups. On
 * load, a timer starts that refreshes every group's timers, and closing is refused while the
 * shared binding data reports a run. An "auto-start" command option makes the first group start
 * and closes the window when its runner finishes, while login state is pushed down to each group.
 */
using System;
using System.Configuration;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using Gardavex.Utility;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Windows.Markup;
using Gardavex.Project.MpTool;
using Gardavex.Project.MpTool.ExtendMp;
using Gardavex.UI.View.OtaByDongle;
using Gardavex.Project._Controller;

namespace Gardavex.Project
{
    public partial class MpTool1_8Window : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// One path per test group; every array built in WindowEntranceInitialize is sized from
        /// this list, so adding a path adds a group and a grid row.
        /// </summary>
        private readonly string[] FLOW_SETTING_PATHs = new string[]
        {
            AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\ExtendMpFlowSetting.xml",
        };
        /// <summary>
        /// Passed to every group and set as the window's DataContext, so state such as IsRunning
        /// and IsStressTestEnable is shared between the window and all groups.
        /// </summary>
        Gardavex.Project.MpTool.UiBindingData ui_binding_data = new Gardavex.Project.MpTool.UiBindingData();
        PrivilegeArg privilege_arg = new PrivilegeArg { state = PrivilegeState.RESTRICTED };

        /// <summary>
        /// user definition
        /// </summary>
        private Gardavex.Project.MpTool.FlowSettingFile[] flow_setting_file;
        /// <summary>
        /// Index-aligned with flow_setting_file: entry i is the dialog for settings entry i, and
        /// both are handed to group i.
        /// </summary>
        private MpFlowSettingDialog[] open_setting_window;
        private Gardavex.Project.MpTool.ExtendMp.TestEnviGroup[] groups;
        /// <summary>
        /// Created only in Window_Loaded, so it is null before the window loads; Window_Closing and
        /// the finalizer check for that.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Set only by WindowEntranceInitialize from the command line, and read after the groups
        /// are built to start the first one.
        /// </summary>
        private bool auto_start_requested;

        public MpTool1_8Window()
        {
            // Must come before InitializeComponent, because the Initialized handler reads the
            // arrays this call fills.
            WindowEntranceInitialize(
                ApplicationAugument.Inst.cmd_args,
                ApplicationAugument.Inst.current_entrance_description_node);

            InitializeComponent();

            DataContext = ui_binding_data;
            // Milliseconds; it is read once in Window_Loaded, so changing it later does not alter
            // a timer that is already running.
            timer_interval = 1000f;
        }
        private double _timer_interval;
        public double timer_interval
        {
            set
            {
                _timer_interval = value;
            }
            get
            {
                return _timer_interval;
            }
        }

        /// <summary>
        /// The chained constructor has already raised Initialized and built groups from the
        /// settings files, so this removes them and their rows, then builds rows and groups from
        /// the passed arrays.
        /// </summary>
        public MpTool1_8Window(Gardavex.Project.MpTool.FlowSettingFile[] flow_setting_files, MpFlowSettingDialog[] open_setting_windows)
            : this()
        {
            main_grid.Children.Clear();
            main_grid.RowDefinitions.Clear();
            flow_setting_file = flow_setting_files;
            groups = new Gardavex.Project.MpTool.ExtendMp.TestEnviGroup[flow_setting_files.Length];
            for (int i = 0; i < flow_setting_files.Length; ++i)
            {
                main_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1f, GridUnitType.Star) });

                // open_setting_windows must be at least as long as flow_setting_files, since both
                // are indexed with the same i.
                groups[i] = new Gardavex.Project.MpTool.ExtendMp.TestEnviGroup(open_setting_windows[i],
                    flow_setting_files[i], ui_binding_data
                    );

                main_grid.Children.Add(groups[i]);
                Grid.SetRow(groups[i], i);
            }

            // Groups built during Initialized may already have been flagged; this flags the first
            // group of the new set, the one now shown.
            if (auto_start_requested && groups.Length > 0)
            {
                ConsoleCallFirstGroupStart();
            }
        }

        /// <summary>
        /// Window_Closing stops the timer when the window closes; this covers a window that was
        /// never closed.
        /// </summary>
        ~MpTool1_8Window()
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
        }

        public void ConsoleCallFirstGroupStart()
        {
            // Subscribed before the flag is set; when the first group raises RunnerFinished, the
            // handler below closes the window.
            groups[0].RunnerFinished += MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished;
            groups[0].IsLoadedThenStartRunner = true;
        }

        private void MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(object obj)
        {
            // RunnerFinished may arrive off the UI thread, and Close must run on the dispatcher
            // thread, so the call is reposted at Background priority and this method runs again
            // with access.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, 
                    new Action(() =>
                {
                    MpTool1_8Window_ConsoleCallFirstGroupStartRunnerFinished(obj);
                }));
                return;
            }

            Close();
        }

        public bool WindowEntranceInitialize(Gardavex.Console.ConsoleArgument cmd_args, System.Xml.XmlNode entrance_description_node)
        {
            try
            {
                // Only the presence of the option counts; its value is not read.
                if (cmd_args != null && cmd_args.options.ContainsKey("auto-start"))
                {
                    auto_start_requested = true;
                }

                flow_setting_file = new Gardavex.Project.MpTool.FlowSettingFile[FLOW_SETTING_PATHs.Length];
                open_setting_window = new MpFlowSettingDialog[FLOW_SETTING_PATHs.Length];
                // If any step throws, the loop stops and the catch below runs, leaving later array
                // entries null.
                for (int i = 0; i < FLOW_SETTING_PATHs.Length; i++)
                {
                    flow_setting_file[i] = new Gardavex.Project.MpTool.FlowSettingFile();
                    flow_setting_file[i].LoadFlowSettingFile(FLOW_SETTING_PATHs[i]);
                    open_setting_window[i] = new MpFlowSettingDialog(flow_setting_file[i]);
                }

                BtApiManager.Inst.getFirst().SetLogLevel(BtApiHandle.LogLevel.ARPLEVEL);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);

                // This runs from the constructor, so Close is posted to the dispatcher instead of
                // called directly; Send priority makes it the next work item processed.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new System.Windows.Threading.
                    DispatcherOperationCallback((object t) =>
                    {
                        Close();
                        return null;
                    }), null);

                // The constructor does not check this result; the posted Close is what ends the
                // window.
                return false;
            }

            return true;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                // Uses the arrays filled by WindowEntranceInitialize; one star-height row per
                // group gives each group an equal share of the height, e.g. two groups get half
                // each.
                groups = new Gardavex.Project.MpTool.ExtendMp.TestEnviGroup[flow_setting_file.Length];
                for (int i = 0; i < flow_setting_file.Length; ++i)
                {
                    main_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1f, GridUnitType.Star) });

                    groups[i] = new Gardavex.Project.MpTool.ExtendMp.TestEnviGroup(open_setting_window[i],
                        flow_setting_file[i], ui_binding_data
                        );

                    main_grid.Children.Add(groups[i]);
                    Grid.SetRow(groups[i], i);
                }

                if (auto_start_requested && groups.Length > 0)
                {
                    ConsoleCallFirstGroupStart();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new System.Windows.Threading.
                   DispatcherOperationCallback((object t) =>
                   {
                       Close();
                       return null;
                   }), null);               
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // While a run is flagged in the shared binding data, closing is cancelled and the
                // timer keeps running.
                if (ui_binding_data.IsRunning == true)
                {
                    System.Windows.Forms.MessageBox.Show("MP Tool is running.\nCannot close tool.", "Information", System.Windows.Forms.MessageBoxButtons.OK);
                    e.Cancel = true;
                }
                else if (timer != null)
                {
                    timer.Stop();
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        private void ucPassword_logout_event_func()
        {
            // Logging out drops to RESTRICTED, which turns the stress-test switch off and is
            // forwarded to every group.
            Login(new PrivilegeArg { state = PrivilegeState.RESTRICTED });
            
        }

        public bool SubmitPassword(string p)
        {
            // A match raises privilege to ROOT; a mismatch returns false without changing the
            // current privilege.
            if (p == ConfigurationManager.AppSettings["LoginPassword"])
            {
                Login(new PrivilegeArg { state = PrivilegeState.ROOT });
                return true;
            }

            return false;
        }

        private void ucPassword_submit_event_func(string password)
        {
            // isLogin mirrors the result of the last submit, so a wrong password also clears an
            // earlier login flag in the view.
            viewPassword.isLogin = SubmitPassword(password);
            if (viewPassword.isLogin == true)
            {
                MessageBox.Show("Login success!");
            }
            else
            {
                MessageBox.Show("Password failed!");
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
           
            timer = new System.Timers.Timer();
            timer.Interval = timer_interval;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so each group's
            // UpdateAllTimer is called from there once per interval.
            timer.Elapsed += new System.Timers.ElapsedEventHandler((object sss, System.Timers.ElapsedEventArgs eee) =>
            {
                foreach (var grp in groups)
                {
                    grp.UpdateAllTimer();
                }
            });
            timer.Start();

            // Assumes at least one group exists; focus goes to the first group's barcode input.
            groups[0].FocusFirstBarCode();
        }

       
        internal void Login(PrivilegeArg p)
        {
            // Only ROOT and RESTRICTED change the stress-test switch; any other state leaves it as
            // is but is still passed on to the groups.
            switch (p.state)
            {
                // root
                case PrivilegeState.ROOT:
                    ui_binding_data.IsStressTestEnable = true;
                    break;

                // restricted
                case PrivilegeState.RESTRICTED:
                    ui_binding_data.IsStressTestEnable = false;
                    break;

                // self-define
                default:
                    break;
            }

            // groups must already be built, so this works only after Window_Initialized or the
            // array constructor has run.
            foreach (var grp in groups)
            {
                grp.Login(p);
            }
        }
    }
}
