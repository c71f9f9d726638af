/*
 * Hosts an OTA update tool that splits its window into 1, 2, 4 or 8 cells, each with its own
 * handle from BtApiManager. Its settings are deserialized from OtaByDongleDescription.xml in the
 * OtaTool folder beside the executable before the XAML is built. Window_Initialized then lays out
 * the grid, and every cell and the settings dialog share that one description object. Password
 * input switches the cells between engineer, debug and repeat modes. Closing is refused while any
 * cell is updating; otherwise the description is serialized back to the same file.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Windows.Threading;
using System.ComponentModel;
using Gardavex.Console;
using Gardavex.Project.FotaTool;
using Gardavex.Utility;
using Gardavex.Project._Controller;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Gardavex.Project
{
    /// <summary>
    /// OtaByDongleNewWindow.xaml 的互動邏輯
    /// </summary>
    public partial class OtaByDongleNewWindow : Window, INotifyPropertyChanged
    {
        #region Constructor //=======================================================================================


        private OtaByDongleDescription fota_tool_description;
        /// <summary>
        /// Built from the folder that holds the executing assembly, and used for both loading and
        /// saving.
        /// </summary>
        private static String xml_setting_file = Directory.GetParent(Assembly.GetExecutingAssembly().Location)?.ToString() + "\\OtaTool\\" + "\\OtaByDongleDescription.xml";

        public OtaByDongleNewWindow()
        {
            // Loads the description before InitializeComponent, so it already exists when
            // Window_Initialized passes it on. If loading fails, the field stays null and the
            // window is queued to close.
            WindowEntranceInitialize(ApplicationAugument.Inst.cmd_args, ApplicationAugument.Inst.current_entrance_description_node);
            InitializeComponent();
        }

        public bool WindowEntranceInitialize(ConsoleArgument cmd_args, XmlNode entrance_description_node)
        {
            try
            {
                // The second argument gives the root element name expected by XmlSerializeHelper
                // for this type.
                fota_tool_description = XmlSerializeHelper.Deserialize<OtaByDongleDescription>(File.ReadAllText(xml_setting_file), "OtaByDongleDescription");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                // The close is queued on the dispatcher, so it runs after the constructor has
                // returned rather than during it.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(delegate
                {
                    this.Close();
                    return null;
                }), null);
                return false;
            }

            return true;
        }


        #endregion

        #region Window Event Function //===========================================================================

        private void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                // SetFotaToolDescription catches its own exceptions and only shows them, so this
                // catch sees only what escapes that method.
                this.SetFotaToolDescription(fota_tool_description);
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message);
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(delegate
                {
                    this.Close();
                    return null;
                }), null);
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // One cell with IsUpdateRunning set cancels the whole close, and no save takes place.
            foreach (UIElement child in this.Main.Children)
            {
                OtaByDongleNewToolCell otatool_cell = child as OtaByDongleNewToolCell;
                if (otatool_cell != null && otatool_cell.binding_data.IsUpdateRunning)
                {
                    String message = "FOTA is Running!!\nCannot close tool.";
                    String title = "Information";
                    MessageBox.Show(message, title);
                    e.Cancel = true;
                    return;
                }
            }

            // save fota tool description xml
            try
            {
                // The description is saved on every close that isn't cancelled. Any write or
                // serialize error is swallowed, so the window still closes.
                File.WriteAllText(xml_setting_file, XmlSerializeHelper.Serialize(fota_tool_description));
            }
            catch (Exception)
            {

            }
        }
        private void setEngineerMode(bool engineer_mode)
        {
            foreach (UIElement child in this.Main.Children)
            {
                OtaByDongleNewToolCell otatool_cell = child as OtaByDongleNewToolCell;
                if (otatool_cell != null)
                {
                    otatool_cell.SetIsEngineerMode(engineer_mode);
                }
            }
        }
        private void setDebugMode(bool debug_mode)
        {
            foreach (UIElement child in this.Main.Children)
            {
                OtaByDongleNewToolCell otatool_cell = child as OtaByDongleNewToolCell;
                if (otatool_cell != null)
                {
                    otatool_cell.SetIsDebugMode(debug_mode);
                }
            }
        }

        #endregion

        #region UI Event Function //===============================================================================

        private void ucPassword_logout_event_func()
        {
            // The mode is stored in the description as well, so it is saved with the settings on
            // close.
            fota_tool_description.IsEngeneerMode = false;
            setEngineerMode(false);
        }

        private void ucPassword_submit_event_func(string password)
        {
            // The configured password is checked first. If it also equals one of the keywords
            // below, the engineer login wins.
            if (password == ConfigurationManager.AppSettings["LoginPassword"])
            {
                fota_tool_description.IsEngeneerMode = true;
                setEngineerMode(true);
                MessageBox.Show("Login success!");
            }
            else if (password == "RepeatOn")
            {
                PrivilegeArg arg = new PrivilegeArg { state = PrivilegeState.EngineerModeRepeatOn };
                // Only direct children of Main that are ucPrivilege receive the repeat state.
                // Cells aren't ucPrivilege, so they are skipped.
                foreach (UIElement child in this.Main.Children)
                {
                    if (child is ucPrivilege)
                    {
                        (child as ucPrivilege).ChangePrivilege(arg);
                    }
                }
            }
            else if (password == "RepeatOff")
            {
                PrivilegeArg arg = new PrivilegeArg { state = PrivilegeState.EngineerModeRepeatOff };
                foreach (UIElement child in this.Main.Children)
                {
                    if (child is ucPrivilege)
                    {
                        (child as ucPrivilege).ChangePrivilege(arg);
                    }
                }
            }
            else if (password == "DebugOn")
            {
                // Debug mode is applied to the cells only and isn't stored in the description, so
                // it doesn't persist.
                setDebugMode(true);
            }
            else if (password == "DebugOff")
            {
                setDebugMode(false);
            }
            else
            {
                MessageBox.Show("Password failed!");
            }
        }
        
        #endregion

        #region General Event Function and Property //==============================================================

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        #endregion

        #region Function //========================================================================================


        public void SetFotaToolDescription(OtaByDongleDescription fota_tool_description)
        {
            try
            {
                this.fota_tool_description = fota_tool_description;
                // Bindings in the window read the same object that is passed to each cell.
                this.DataContext = fota_tool_description;

                // Rows and columns are added to whatever Main already holds. Any value other than
                // 1, 2, 4 or 8 throws before a cell is created.
                switch (fota_tool_description.SplitCountNew)
                {
                    case 1:
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        break;
                    case 2:
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        break;
                    case 4:
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        break;
                    // Eight cells use 4 columns and 2 rows.
                    case 8:
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        Main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        Main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        break;
                    default:
                        throw new Exception(String.Format("SplitCountNew={0} is not support", fota_tool_description.SplitCountNew));
                }

                // The counts are read back after the definitions are added, so they match the
                // layout chosen above.
                int COLUMN_MAX_COUNT = Main.ColumnDefinitions.Count;
                int ROW_MAX_COUNT = Main.RowDefinitions.Count;

                for (int idx = 0; idx < fota_tool_description.SplitCountNew; ++idx)
                {
                    // Each cell gets a new handle of its own from BtApiManager, and the cell's id
                    // is set to it.
                    int handle = BtApiManager.Inst.createHandle();
                    OtaByDongleNewToolCell new_cell = new OtaByDongleNewToolCell { id = handle };
                    // All cells bind to the same description, so a setting change reaches every
                    // cell.
                    new_cell.SetBindingData(fota_tool_description);
                    this.Main.Children.Add(new_cell);
                    // Column is idx modulo the column count, and row is idx divided by the column
                    // count. With 8 cells in a 4x2 grid, idx 5 goes to column 1, row 1. With 2
                    // cells in a 2x1 grid, idx 1 goes to column 1, row 0.
                    Grid.SetColumn(new_cell, (idx % COLUMN_MAX_COUNT));
                    Grid.SetRow(new_cell, (idx / COLUMN_MAX_COUNT));
                }
            }
            catch (Exception exp)
            {
                // Errors are shown with their stack trace but not rethrown. Cells already added
                // before the error stay in the grid.
                MessageBox.Show(exp.Message + "\n" + exp.StackTrace);
            }
        }

        private void btn_setting_Click(object sender, RoutedEventArgs e)
        {
            // A new settings dialog is built on each click and bound to the shared description, so
            // its edits go straight to the cells and are saved on close.
            OtaByDongleSetting fota_tool_setting = new OtaByDongleSetting();
            fota_tool_setting.SetBindingData(fota_tool_description);
            fota_tool_setting.ShowDialog();
        }



        #endregion
    }
}
