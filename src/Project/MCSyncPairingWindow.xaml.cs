/*
 * Asks the operator, through a ProcessSelection dialog, which pairing or unpairing flow to run,
 * loads that flow's setting file and lays out one test group per file in main_grid. The chosen
 * PairingTask picks one of three group kinds: dongle with MCSync earbuds, dongle with headset, or
 * earbud groups. Auto-start, the one-second refresh timer, focus and login all branch on that same
 * value to reach the matching array. Set-up runs before InitializeComponent because
 * Window_Initialized reads the loaded files; if the dialog is aborted or loading throws, a Close
 * is queued on the dispatcher instead.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Gardavex.Console;
using Gardavex.Library;
using System.Xml;
using System.ComponentModel;
using System.Windows.Media.Animation;
using Gardavex.Project.MpTool;
using System.Threading;
using Gardavex.Project.MpTool.ExtendMp;
using Gardavex.Project._Controller;
using Microsoft.Win32;
using BtApiLib;
using System.Timers;
using System.Windows.Automation.Peers;

namespace Gardavex.Project
{
    /// <summary>
    /// MCSyncPairingWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MCSyncPairingWindow : Window
    {
        /// <summary>
        /// Caption for the chosen flow. WindowEntranceInitialize fills it, and it is copied into
        /// TaskItem once the controls exist. It stays empty if no switch case matched.
        /// </summary>
        String taskName = "";
        /// <summary>
        /// Selects the group layout. The two MCSync values use groupsDongleMCSync, and the three
        /// headset values use groupsDongle. MCSync_Pairing_1Wire and None fall through to the
        /// earbud groups.
        /// </summary>
        private enum PairingTask
        {
            MCSync_Pairing_1Wire,
            Dongle_Headset_HID,
            Dongle_HID_Headset_Uart,
            Dongle_HID_MCSync,
            LE_Audio_SIRK_MCSync,
            LE_Audio_SIRK_Headset,
            None

        }
        /// <summary>
        /// Holds one entry, a path prefix, to which WindowEntranceInitialize appends the chosen
        /// file name, so there is one station. As an instance field it starts from the bare prefix
        /// in each new window.
        /// </summary>
        String[] FLOW_SETTING_PATHs = { AppDomain.CurrentDomain.BaseDirectory + "\\MpTool\\ExtendSetting_" };
        /// <summary>
        /// Parsed settings, index-aligned with open_setting_window and with the grid rows; the
        /// second constructor replaces the whole array.
        /// </summary>
        private FlowSettingFile[] flow_setting_file;
        private MpFlowSettingDialog[] open_setting_window;
        /// <summary>
        /// Only one of groups, groupsDongle and groupsDongleMCSync is filled, according to
        /// runDongleWindow; the other two stay null.
        /// </summary>
        private TestPairEnviGroup[] groups;  //earbud
        private TestPairEnviSingleGroup[] groupsDongle; //dongle or headset
        private TestPairDongleEnviSingleGroup[] groupsDongleMCSync;
        private UiBindingData ui_binding_data = new UiBindingData();
        /// <summary>
        /// Stays None until a selection case matches, which sends every later branch to the earbud
        /// groups.
        /// </summary>
        PairingTask runDongleWindow = PairingTask.None;
        /// <summary>
        /// Created in Window_Loaded. Window_Closing stops it, and the finalizer stops it and drops
        /// the reference.
        /// </summary>
        private System.Timers.Timer timer;
        private PrivilegeArg privilege_arg = new PrivilegeArg() { state = PrivilegeState.NotLogin };
        /// <summary>
        /// Set from the auto-start console option. The first group then starts when it is loaded,
        /// and the window closes when that run finishes.
        /// </summary>
        private bool auto_start_requested = false;

        /// <summary>
        /// Set-up runs before InitializeComponent because Window_Initialized, raised while the XAML
        /// loads, builds the rows from flow_setting_file and runDongleWindow. When set-up fails,
        /// InitializeComponent is skipped, so no controls exist and only the queued Close follows.
        /// </summary>
        public MCSyncPairingWindow()
        {
            if (WindowEntranceInitialize(ApplicationAugument.Inst.cmd_args, ApplicationAugument.Inst.current_entrance_description_node))
            {
                InitializeComponent();
                DataContext = ui_binding_data;

                // Milliseconds between refresh ticks. Window_Loaded reads this when it creates the
                // timer, so any change must come before the window loads.
                timer_interval = 1000;
                TaskItem.Text = taskName;
            }
        }

        /// <summary>
        /// The caller's files replace the station that Window_Initialized built, as earbud groups;
        /// with the set-up aborted there is no grid, and the queued Close ends the window.
        /// </summary>
        public MCSyncPairingWindow(FlowSettingFile[] flow_setting_files, MpFlowSettingDialog[] open_setting_windows)
            : this()
        {
            if (main_grid == null) return;
            main_grid.Children.Clear();
            main_grid.RowDefinitions.Clear();
            // Resetting the task makes ConsoleCallFirstGroupStart, Window_Loaded and Login use the
            // earbud array filled below, whatever flow was picked in the dialog.
            runDongleWindow = PairingTask.None;
            flow_setting_file = flow_setting_files;
            // open_setting_windows must have at least as many entries as flow_setting_files, since
            // both are read by the same index.
            groups = new TestPairEnviGroup[flow_setting_files.Length];

            for (int i = 0; i < flow_setting_files.Length; ++i)
            {
                // Star heights split the grid equally, so with 3 files each row gets a third of
                // the height.
                this.main_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                groups[i] = new TestPairEnviGroup(open_setting_windows[i], flow_setting_files[i], ui_binding_data);
                main_grid.Children.Add(groups[i]);
                Grid.SetRow(groups[i], i);
            }
            // With auto-start, the first group built during Window_Initialized was already wired;
            // this wires the replacement first group as well.
            if (auto_start_requested) ConsoleCallFirstGroupStart();
        }

        ~MCSyncPairingWindow()
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
        }
        /// <summary>
        /// Arms auto-start on the first group of the array that runDongleWindow selects. The group
        /// starts its runner once loaded, and its RunnerFinished closes this window. Index 0
        /// requires that at least one group exists.
        /// </summary>
        public void ConsoleCallFirstGroupStart()
        {
            if (runDongleWindow == PairingTask.Dongle_HID_MCSync || runDongleWindow == PairingTask.LE_Audio_SIRK_MCSync)
            {
                groupsDongleMCSync[0].RunnerFinished += MCSyncPairingWindow_ConsoleCallFirstGroupStartRunnerFinished;
                groupsDongleMCSync[0].IsLoadedThenStartRunner = true;
            }
            else if (runDongleWindow == PairingTask.Dongle_Headset_HID || runDongleWindow == PairingTask.Dongle_HID_Headset_Uart || runDongleWindow == PairingTask.LE_Audio_SIRK_Headset)
            {
                groupsDongle[0].RunnerFinished += MCSyncPairingWindow_ConsoleCallFirstGroupStartRunnerFinished;
                groupsDongle[0].IsLoadedThenStartRunner = true;
            }
            else
            {
                groups[0].RunnerFinished += MCSyncPairingWindow_ConsoleCallFirstGroupStartRunnerFinished;
                groups[0].IsLoadedThenStartRunner = true;
            }


        }

        private void MCSyncPairingWindow_ConsoleCallFirstGroupStartRunnerFinished(object obj)
        {
            // RunnerFinished may be raised off the UI thread, but Close must run on it. The
            // handler re-posts itself at Background priority and returns, then closes on the
            // second pass.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { MCSyncPairingWindow_ConsoleCallFirstGroupStartRunnerFinished(obj); }));
                return;
            }

            Close();
        }

        /// <summary>
        /// Returns false when the operator aborts the selection dialog or anything throws. In both
        /// cases Close is posted to the dispatcher rather than called, so it runs after the
        /// constructor has returned.
        /// </summary>
        public bool WindowEntranceInitialize(ConsoleArgument cmd_args, XmlNode entrance_description_node)
        {
            try
            {
                // Window_Initialized creates the groups, then starts the first one.
                if (cmd_args != null && cmd_args.options.ContainsKey("auto-start")) auto_start_requested = true;
                // ShowDialog blocks until the selection dialog closes, so the indices read below
                // are final.
                ProcessSelection ps = new ProcessSelection();
                ps.ShowDialog();

                int processIndex = -1;
                int pairingIndex = ps.getPairingProcessIdx();
                int unpairingIndex = ps.getUnPairingProcessIdx();
                // With neither a pairing nor an unpairing choice (both -1), index 0 selects the
                // 1-wire earbud pairing flow. Otherwise processIndex takes the pairing index,
                // which is -1 when only unpairing was chosen. The first switch then matches
                // nothing, and the second switch sets the flow.
                if (pairingIndex == -1 && unpairingIndex == -1)
                {
                    processIndex = 0;
                }
                else
                {
                    processIndex = pairingIndex;
                }

                // Abort is checked after the indices are read but before any file name is appended
                // or any file loaded.
                if (ps.getAbortFlag())
                {
                    this.Dispatcher.BeginInvoke(
                 DispatcherPriority.Send, new DispatcherOperationCallback(delegate { Close(); return null; }),
                 null);

                    return false;
                }


                // Each case sets the file name, the layout and the caption together. For example,
                // index 3 appends Pairing_HID_Dongle_TWS.xml to the prefix and selects the MCSync
                // dongle layout. Unlisted indices change nothing.
                switch (processIndex)
                {
                    case 0:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "Pairing_TWSPairing1.xml";
                        runDongleWindow = PairingTask.MCSync_Pairing_1Wire;
                        taskName = "MCSync Earbuds Pairing (1WireUART)";
                        break;
                    case 1:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "Pairing_HID_DongleHeadset.xml";
                        runDongleWindow = PairingTask.Dongle_Headset_HID;
                        taskName = "ULL Dongle & Headset Pairing (USB-HID)";
                        break;
                    case 2:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "Pairing_HID_Dongle_Uart_Headset.xml";
                        runDongleWindow = PairingTask.Dongle_HID_Headset_Uart;
                        taskName = "ULL Dongle & Headset Pairing (USB-HID, 2WireUART)";
                        break;
                    case 3:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "Pairing_HID_Dongle_TWS.xml";
                        runDongleWindow = PairingTask.Dongle_HID_MCSync;
                        taskName = "ULL Dongle & MCSync Earbuds Pairing (USB-HID, 1WireUART)";
                        break;

                    case 4:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "Pairing_LEAudioDongleTWS.xml";
                        runDongleWindow = PairingTask.LE_Audio_SIRK_MCSync;
                        taskName = "LEA Dongle & MCSync Earbuds Pairing (USB-HID, 1WireUART)";
                        break;
                    case 5:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "Pairing_LEAudioDongleHeadset.xml";
                        runDongleWindow = PairingTask.LE_Audio_SIRK_Headset;
                        taskName = "LEA Dongle & Headset Pairing (USB-HID)";
                        break;
                    default:
                        break;
                }
                // Runs after the pairing switch. A matching unpairing index appends its own file
                // name and overrides the layout and the caption; an index without a case leaves
                // them as they were.
                switch (unpairingIndex)
                {
                    case 0:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "UnPairing_TWSPairing1.xml";
                        runDongleWindow = PairingTask.MCSync_Pairing_1Wire;
                        taskName = "MCSync UnPairing - 1 Wire";
                        break;
                    case 1:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "UnPairing_HID_DongleHeadset.xml";
                        runDongleWindow = PairingTask.Dongle_Headset_HID;
                        taskName = "Dongle-HID & Headset-HID UnPairing";
                        break;
                    case 3:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "UnPairing_HID_Dongle_TWS.xml";
                        runDongleWindow = PairingTask.Dongle_HID_MCSync;
                        taskName = "Dongle-HID & MCSync UnPairing - 1 Wire";
                        break;

                    case 4:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "UnPairing_LEAudioDongleTWS.xml";
                        runDongleWindow = PairingTask.LE_Audio_SIRK_MCSync;
                        taskName = "LE-Dongle SIRK & MCSync UnPairing - 1 Wire";
                        break;
                    case 5:
                        FLOW_SETTING_PATHs[0] = FLOW_SETTING_PATHs[0] + "UnPairing_LEAudioDongleHeadset.xml";
                        runDongleWindow = PairingTask.LE_Audio_SIRK_Headset;
                        taskName = "LE-Dongle SIRK & Headset-HID UnPairing";
                        break;
                    default:
                        break;
                }

                // One setting file and one settings dialog are built per path in the same order,
                // so index i of each array belongs to row i.
                flow_setting_file = new FlowSettingFile[FLOW_SETTING_PATHs.Length];
                open_setting_window = new MpFlowSettingDialog[FLOW_SETTING_PATHs.Length];
                for (int i = 0; i < FLOW_SETTING_PATHs.Length; ++i)
                {
                    flow_setting_file[i] = new FlowSettingFile();
                    // A load failure throws into the catch below, which shows the message and
                    // queues Close.
                    flow_setting_file[i].LoadFlowSettingFile(FLOW_SETTING_PATHs[i]);
                    open_setting_window[i] = new MpFlowSettingDialog(flow_setting_file[i]);
                }

                // Sets the log level on the first BtApiManager handle; an exception here fails
                // set-up in the same way as a load error.
                BtApiManager.Inst.getFirst().SetLogLevel(_Controller.BtApiHandle.LogLevel.LOG_LEVEL_APP);
            }
            catch (Exception ex)
            {
                // The message box blocks until dismissed, and only then is Close posted.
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
        /// Builds one grid row and one group per loaded setting file, using the group kind that
        /// runDongleWindow selects. The three branches do the same layout with different group
        /// types, so any change to row handling must be repeated in each. An exception shows its
        /// message and queues Close.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                if (runDongleWindow == PairingTask.Dongle_HID_MCSync || runDongleWindow == PairingTask.LE_Audio_SIRK_MCSync)
                {
                    groupsDongleMCSync = new TestPairDongleEnviSingleGroup[flow_setting_file.Length];
                    for (int i = 0; i < flow_setting_file.Length; ++i)
                    {
                        this.main_grid.RowDefinitions.Add(new RowDefinition()
                        {
                            Height = new GridLength(1, GridUnitType.Star)
                        });
                        groupsDongleMCSync[i] = new TestPairDongleEnviSingleGroup(open_setting_window[i], flow_setting_file[i], ui_binding_data);
                        main_grid.Children.Add(groupsDongleMCSync[i]);
                        Grid.SetRow(groupsDongleMCSync[i], i);
                    }
                }
                else if (runDongleWindow == PairingTask.Dongle_Headset_HID || runDongleWindow == PairingTask.Dongle_HID_Headset_Uart || runDongleWindow == PairingTask.LE_Audio_SIRK_Headset)
                {
                    groupsDongle = new TestPairEnviSingleGroup[flow_setting_file.Length];
                    for (int i = 0; i < flow_setting_file.Length; ++i)
                    {
                        this.main_grid.RowDefinitions.Add(new RowDefinition()
                        {
                            Height = new GridLength(1, GridUnitType.Star)
                        });
                        groupsDongle[i] = new TestPairEnviSingleGroup(open_setting_window[i], flow_setting_file[i], ui_binding_data);
                        main_grid.Children.Add(groupsDongle[i]);
                        Grid.SetRow(groupsDongle[i], i);
                    }
                }
                else
                {
                    groups = new TestPairEnviGroup[flow_setting_file.Length];
                    for (int i = 0; i < flow_setting_file.Length; ++i)
                    {
                        this.main_grid.RowDefinitions.Add(new RowDefinition()
                        {
                            Height = new GridLength(1, GridUnitType.Star)
                        });
                        groups[i] = new TestPairEnviGroup(open_setting_window[i], flow_setting_file[i], ui_binding_data);
                        main_grid.Children.Add(groups[i]);
                        Grid.SetRow(groups[i], i);
                    }
                }

                // Auto-start is wired only after the groups exist, because
                // ConsoleCallFirstGroupStart reads index 0 of the array just filled.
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
            // Closing is never cancelled here; stopping the timer ends the periodic calls into the
            // groups.
            if (timer != null) timer.Stop();
        }

        /// <summary>
        /// Logout drops to NotLogin, which clears the stress-test flag and passes that state to
        /// every group.
        /// </summary>
        private void ucPassword_logout_event_func()
        {
            Login(new PrivilegeArg() { state = PrivilegeState.NotLogin });
        }

        /// <summary>
        /// An exact, case-sensitive match against the LoginPassword app setting grants AdminLogin.
        /// Any other input returns false and leaves the current login untouched.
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
            // viewPassword.isLogin takes the result of every attempt, true or false.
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
        /// Creates the refresh timer and hooks its tick to the array that runDongleWindow selects.
        /// Elapsed is raised on a thread-pool thread, so each UpdateAllTimer call comes from there
        /// rather than from the UI thread. Keyboard focus then goes to the first barcode field of
        /// group 0.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            timer = new System.Timers.Timer();
            timer.Interval = timer_interval;
            if (runDongleWindow == PairingTask.Dongle_HID_MCSync || runDongleWindow == PairingTask.LE_Audio_SIRK_MCSync)
            {
                timer.Elapsed += (ss, ee) =>
                {
                    foreach (TestPairDongleEnviSingleGroup group in groupsDongleMCSync)
                    {
                        group.UpdateAllTimer();
                    }
                };
                timer.Start();
                groupsDongleMCSync[0].FocusFirstBarCode();
            }
            else if (runDongleWindow == PairingTask.Dongle_Headset_HID || runDongleWindow == PairingTask.Dongle_HID_Headset_Uart || runDongleWindow == PairingTask.LE_Audio_SIRK_Headset)
            {
                timer.Elapsed += (ss, ee) =>
                {
                    foreach (TestPairEnviSingleGroup group in groupsDongle)
                    {
                        group.UpdateAllTimer();
                    }
                };
                timer.Start();
                groupsDongle[0].FocusFirstBarCode();
            }
            else
            {
                timer.Elapsed += (ss, ee) =>
                {
                    foreach (TestPairEnviGroup group in groups)
                    {
                        group.UpdateAllTimer();
                    }
                };
                timer.Start();
                groups[0].FocusFirstBarCode();
            }
        }
        /// <summary>
        /// AdminLogin enables and NotLogin disables the shared stress-test flag, which every group
        /// sees through ui_binding_data. Any other state leaves the flag as it is but is still
        /// passed to each group of the active array.
        /// </summary>
        internal void Login(PrivilegeArg p)
        {
            switch (p.state)
            {
                case PrivilegeState.AdminLogin: ui_binding_data.IsStressTestEnable = true; break;
                case PrivilegeState.NotLogin: ui_binding_data.IsStressTestEnable = false; break;
            }

            if (runDongleWindow == PairingTask.Dongle_HID_MCSync || runDongleWindow == PairingTask.LE_Audio_SIRK_MCSync)
            {
                foreach (TestPairDongleEnviSingleGroup group in groupsDongleMCSync)
                {
                    group.Login(p);
                }
            }
            else if (runDongleWindow == PairingTask.Dongle_Headset_HID || runDongleWindow == PairingTask.Dongle_HID_Headset_Uart || runDongleWindow == PairingTask.LE_Audio_SIRK_Headset)
            {
                foreach (TestPairEnviSingleGroup group in groupsDongle)
                {
                    group.Login(p);
                }
            }
            else
            {
                foreach (TestPairEnviGroup group in groups)
                {
                    group.Login(p);
                }
            }
        }



    }
}
