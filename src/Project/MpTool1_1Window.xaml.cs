/*
 * Runs a manufacturing flow on up to eight test positions named DUT1 to DUT8 and shows its state
 * in a WPF window. The window first loads the flow setting XML, from a path given on the command
 * line or from the runner's default path. It then shares that one FlowSettingFile with the flow
 * data, the flow runner and the setting dialog. Each DUT toggle button is bound to the IsEnable
 * attribute of the matching environment element, so the settings saved on Start reflect the
 * toggles. Start runs the flow on a worker thread. In stress-test mode, a one-shot timer restarts
 * the run after each finish, for as long as IsStressTest stays set.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using System.ComponentModel;
using System.Xml;
using Microsoft.Win32;
using Gardavex.Library;
using System.IO;
using Gardavex.Library.WpfConverter;
using System.Timers;
using System.Runtime.CompilerServices;
using Gardavex.Project.Console;
using Gardavex.Project.MpTool;
using Gardavex.Project.MpTool.UiSource;
using Gardavex.Console;
using Gardavex.Project._Controller;

namespace Gardavex.Project
{
	/// <summary>
	/// MpTool1_1Window.xaml 的互動邏輯
	/// </summary>
	public partial class MpTool1_1Window : Window
	{
		#region Constructor //=======================================================================================

        /// <summary>
        /// The one settings object that the flow data, the runner and the setting dialog all read
        /// from and write to.
        /// </summary>
        private Gardavex.Project.MpTool.FlowSettingFile flow_setting_file = new Gardavex.Project.MpTool.FlowSettingFile();
        /// <summary>
        /// Starts as the runner's default path and is replaced only when the command line supplies
        /// flow_setting_path.
        /// </summary>
        public String flow_setting_path = MpFlowRunner.DEFAULT_FLOW_SETTING_PATH;

        /// <summary>
        /// Maps each toggle button's Name to the button, so a name must equal the XML element name
        /// of its environment under environments.
        /// </summary>
        private Dictionary<string, ToggleButton> envi_controls = new Dictionary<string, ToggleButton>();
        
        public ConsoleArgument _ca;
        public Gardavex.Project.MpTool.MpFlowData mp_flow_data;
        public Gardavex.Project.MpTool.MpFlowRunner mp_flow;

        private Gardavex.Project.MpTool.UiBindingData ui_binding_data = new Gardavex.Project.MpTool.UiBindingData();
        
        private MpFlowSettingDialog setting_window;
        
        /// <summary>
        /// Drives stress-test repeats, and is armed only after a run finishes.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();

        private PrivilegeArg privilege_arg = new PrivilegeArg { state = PrivilegeState.NormalMode };
		
        public MpTool1_1Window()
		{
            // Runs before InitializeComponent, so the settings are loaded and the dialog exists
            // before any XAML-bound code uses them. If loading fails, the window is queued to
            // close, but construction still carries on.
            WindowEntranceInitialize(ApplicationAugument.Inst.cmd_args, ApplicationAugument.Inst.current_entrance_description_node);
            
            InitializeComponent();

            envi_controls.Add(this.DUT1.Name, this.DUT1);
            envi_controls.Add(this.DUT2.Name, this.DUT2);
            envi_controls.Add(this.DUT3.Name, this.DUT3);
            envi_controls.Add(this.DUT4.Name, this.DUT4);
            envi_controls.Add(this.DUT5.Name, this.DUT5);
            envi_controls.Add(this.DUT6.Name, this.DUT6);
            envi_controls.Add(this.DUT7.Name, this.DUT7);
            envi_controls.Add(this.DUT8.Name, this.DUT8);

            // Both objects are taken from the window's XAML resources, so they exist only after
            // InitializeComponent has run.
            mp_flow_data = this.Resources["MpFlowData"] as Gardavex.Project.MpTool.MpFlowData;
            mp_flow_data.SetFlowSettingFile(flow_setting_file);
            mp_flow = this.Resources["MpFlow"] as Gardavex.Project.MpTool.MpFlowRunner;
            mp_flow.attendant = new Attendant1_1();
            mp_flow.SetFlowSettingFile(flow_setting_file);

            // The runner writes its results through mp_flow_data, which the UI shows.
            mp_flow.MpResultSetter = mp_flow_data;

            this.DataContext = ui_binding_data;
		}

        /// <summary>
        /// this() has already given the default file to mp_flow_data, mp_flow and the setting
        /// dialog, so the supplied file is handed to each of them again.
        /// </summary>
        public MpTool1_1Window(Gardavex.Project.MpTool.FlowSettingFile flow_setting_file)
            : this()
        {
            this.flow_setting_file = flow_setting_file;
            mp_flow_data.SetFlowSettingFile(flow_setting_file);
            mp_flow.SetFlowSettingFile(flow_setting_file);
            setting_window = new MpFlowSettingDialog(flow_setting_file);
            Gardavex.Project.MpTool.MenuObjectSingleton.Inst.open_setting_window = new MpFlowSettingDialog[] { setting_window };
        }


        #endregion

        #region Window Event Function //===========================================================================

        /// <summary>
        /// Returns false after showing the error and queuing Close on the dispatcher. The close is
        /// queued rather than called directly, so it runs after the current call, here the
        /// constructor, has returned.
        /// </summary>
        public bool WindowEntranceInitialize(Gardavex.Console.ConsoleArgument cmd_args, XmlNode entrance_description_node)
        {
            try
            {
                if (cmd_args != null && cmd_args.options.ContainsKey("flow_setting_path"))
                {
                    // A relative option is resolved against the application folder. An absolute
                    // option replaces the base directory in Path.Combine, and GetFullPath
                    // normalises the result.
                    string joined = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cmd_args.options["flow_setting_path"]);
                    this.flow_setting_path = System.IO.Path.GetFullPath(joined);
                    if (!System.IO.File.Exists(this.flow_setting_path))
                    {
                        // Thrown so that it lands in the catch below, which shows the message and
                        // closes the window.
                        throw new Exception(String.Format("Console option input \"-flow_setting_path\" \"{0}\" didn't exist", this.flow_setting_path));
                    }
                }

                flow_setting_file.LoadFlowSettingFile(flow_setting_path);

                setting_window = new MpFlowSettingDialog(flow_setting_file);
                Gardavex.Project.MpTool.MenuObjectSingleton.Inst.open_setting_window = new MpFlowSettingDialog[] { setting_window };
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(delegate
                {
                    this.Close();
                    return null;
                }), null);
                return false;
            }

            return true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
        
        #endregion

        #region UI Event Function //===============================================================================

        private void ucPassword_logout_event_func()
        {
            // Logging out drops back to normal mode, which disables the stress-test and setting
            // controls.
            Login(new PrivilegeArg { state = PrivilegeState.NormalMode });
        }

        public bool SubmitPassword(string p)
        {
            // The password is compared with the LoginPassword value in the application
            // configuration. Only an exact match grants engineer mode.
            if (p == ConfigurationManager.AppSettings["LoginPassword"])
            {
                Login(new PrivilegeArg { state = PrivilegeState.EngineerMode });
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
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            XmlNode environments = flow_setting_file.environments;
            // Makes sure that all eight DUT elements exist. Missing ones are created as disabled,
            // so every toggle has an attribute to bind to.
            foreach (string envi_name in envi_controls.Keys)
            {
                // if environment DUTx doesn't exsit, create new XmlElement
                if (environments.SelectSingleNode(envi_name) == null)
                {
                    XmlElement xmlElement = flow_setting_file.flow_setting_doc.CreateElement(envi_name);
                    xmlElement.SetAttribute("IsEnable", bool.FalseString);
                    environments.AppendChild(xmlElement);
                }
            }

            // Every child element gets an IsEnable attribute. Elements that have no matching
            // toggle are forced to False, so they stay disabled because the UI has no way to
            // switch them on.
            foreach (XmlNode node in environments.SelectNodes("*"))
            {
                if (node.Attributes["IsEnable"] == null)
                {
                    (node as XmlElement).SetAttribute("IsEnable", bool.FalseString);
                }

                XmlAttribute is_enable = node.Attributes["IsEnable"];

                if (envi_controls.ContainsKey(node.Name) == false)
                {
                    is_enable.Value = bool.FalseString;
                }
                else
                {
                    // Binds IsChecked to the attribute's string Value. A click on the toggle
                    // writes back to the XML, and Start_Click then saves that XML.
                    Binding binding_isChecked = new Binding("Value");
                    binding_isChecked.Source = is_enable;
                    binding_isChecked.Converter = new ObjectToBool(bool.TrueString, bool.FalseString);
                    envi_controls[node.Name].SetBinding(ToggleButton.IsCheckedProperty, binding_isChecked);
                }
            }

            show_xml_fw_info();

            // With AutoReset off, the timer fires once per Start call. A stress test therefore
            // continues only because aw re-arms the timer after each run.
            timer.AutoReset = false;
            timer.Elapsed += delegate(object sss, ElapsedEventArgs eee)
            {
                // Elapsed is raised on a thread-pool thread. Clearing IsStressTest before the
                // interval ends stops the loop.
                if (ui_binding_data.IsStressTest)
                {
                    this.Start_Click(this.btnStart, null);
                }
                timer.Stop();
            };
        }
        private void show_xml_fw_info()
        {
            // Expects unified_input to contain FlashBin, FlashBin_device_name and
            // FlashBin_BD_address, and uses the first match of each. The label is cleared when the
            // FlashBin file isn't on disk.
            string fw_bin = flow_setting_file.unified_input.SelectNodes("FlashBin")[0].InnerText;

            if (File.Exists(fw_bin))
            {
                String fw_bin_name = System.IO.Path.GetFileNameWithoutExtension(fw_bin);
                String fw_bin_device_name = flow_setting_file.unified_input.SelectNodes("FlashBin_device_name")[0].InnerText;
                String fw_bin_bd_address = flow_setting_file.unified_input.SelectNodes("FlashBin_BD_address")[0].InnerText;
                mp_tcb1to1_xml_fw_info.Content = "FW file name : " + fw_bin_name + "\nDevice : " + fw_bin_device_name + "\nBD addr: " + fw_bin_bd_address;
            }
            else
            {
                mp_tcb1to1_xml_fw_info.Content = "";
            }
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Every DUT state is reset to Standby before a new run.
            for (int i = 0; i < mp_flow_data.mp_state.Count; ++i)
            {
                mp_flow_data.mp_state[i] = MpState.Standby;
            }

            // The settings, including the toggle states, are saved before the flow thread starts,
            // so the run uses the current choices.
            flow_setting_file.SaveSettingToFile();

            Thread mp_flow_thread = new Thread(aw);
            // IsRunning is set before the thread starts, so the UI shows the run as busy with no
            // gap.
            ui_binding_data.IsRunning = true;
            mp_flow_thread.Start();
        }
        
        private void aw()
        {
            // Blocks this worker thread until the whole flow has finished.
            this.mp_flow.Run();

            // The UI flags and the timer are updated on the dispatcher thread. If stress mode is
            // on, the timer is armed with StressTestInterval to trigger the next Start.
            Dispatcher.BeginInvoke((Action)delegate()
            {
                this.ui_binding_data.IsRunning = false;

                if (this.ui_binding_data.IsStressTest)
                {
                    this.timer.Interval = this.ui_binding_data.StressTestInterval;
                    this.timer.Start();
                }

            });
        }

        public void Login(PrivilegeArg arg)
        {
            // Only NormalMode and EngineerMode change the flags. Any other state leaves them as
            // they are.
            switch (arg.state)
            {
                case PrivilegeState.NormalMode:
                    {
                        this.ui_binding_data.IsStressTestEnable = false;
                        this.ui_binding_data.IsSettingEnable = false;
                    }
                    break;
                case PrivilegeState.EngineerMode:
                    {
                        this.ui_binding_data.IsStressTestEnable = true;
                        this.ui_binding_data.IsSettingEnable = true;
                    }
                    break;
            }
        }

        private void btnOpenSetting_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is shown modally and edits the shared settings file. The firmware label
            // is then refreshed, because FlashBin may have changed.
            Gardavex.Project.MpTool.MenuObjectSingleton.Inst.open_setting_window[0].ShowDialog();

            show_xml_fw_info();
        }
		#endregion
	}
}
