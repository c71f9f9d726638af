/*
 * Loads a tool description from an XML file in the OtaTool folder beside the executable. It then
 * builds a grid of OtaByDongleToolCell controls, one per SplitCount, and passes that same
 * description object to every cell. The constructor must load the description before
 * InitializeComponent, because Window_Initialized hands the stored field to
 * SetFotaToolDescription. A password login sets the engineer-mode flag on the description and on
 * every cell, and logout clears both. The browse handlers check the chosen file's name and store
 * the path in the matching input of the shared description.
 */
using Gardavex.Console;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
using Gardavex.Project;
using Gardavex.Project._Controller;
using Gardavex.Project.FotaTool;
using Gardavex.UI.View.OtaByDongle;
using Gardavex.Utility;

namespace Gardavex.Project
{
    /// <summary>
    /// OtaByDongleWindow.xaml 的互動邏輯
    /// </summary>
    public partial class OtaByDongleWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved once, relative to the assembly's folder. If GetParent returns null, the
        /// null-conditional yields null, string concatenation treats it as empty, and the result is
        /// a relative path.
        /// </summary>
        private static string xml_setting_file = (Directory.GetParent(Assembly.GetExecutingAssembly().Location))?.ToString() + "\\OtaTool\\" +
                                                             "\\" + "OtaByDongleDescription.xml";

        /// <summary>
        /// This one instance becomes the DataContext, is passed to every cell, and is the target of
        /// the browse handlers and the login flag.
        /// </summary>
        OtaByDongleDescription fota_tool_description;

        public OtaByDongleWindow()
        {
            // Runs before InitializeComponent so the field is filled before the Initialized event
            // handler reads it.
            WindowEntranceInitialize(ApplicationAugument.Inst.cmd_args, ApplicationAugument.Inst.current_entrance_description_node);
            InitializeComponent();
        }

        /// <summary>
        /// Returns false if reading or deserializing fails, after showing the error and queuing the
        /// window to close.
        /// </summary>
        public bool WindowEntranceInitialize(ConsoleArgument cmd_args, XmlNode entrance_description_node)
        {
            try
            {
                fota_tool_description = XmlSerializeHelper.Deserialize<OtaByDongleDescription>(File.ReadAllText(xml_setting_file), "OtaByDongleDescription");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                // The close is queued on the dispatcher at Send priority rather than called
                // directly, because this runs while the window is still being constructed.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(delegate
                {
                    this.Close();
                    return null;
                }), null);
                return false;
            }

            return true;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                // On failure, the window shows the error and closes itself the same way the loader
                // does.
                SetFotaToolDescription(fota_tool_description);
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message);
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(delegate
                {
                    this.Close();
                    return null;
                }), null);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        private void setEngineerMode(bool engineer_mode)
        {
            // Only OtaByDongleToolCell children are updated, and any other child of the grid is
            // skipped.
            foreach (var si in Main.Children)
            {
                OtaByDongleToolCell dongleToolCell = si as OtaByDongleToolCell;
                if (dongleToolCell != null)
                {
                    dongleToolCell.SetIsEngineerMode(engineer_mode);
                }
            }
        }

        private void ucPassword_logout_event_func()
        {
            fota_tool_description.IsEngeneerMode = false;
            setEngineerMode(false);
        }

        private void ucPassword_submit_event_func(string password)
        {
            // An exact, case-sensitive comparison with the LoginPassword app setting.
            if (password == ConfigurationManager.AppSettings["LoginPassword"])
            {
                fota_tool_description.IsEngeneerMode = true;
                // Login sets isLogin on the password view, but logout does not reset it here.
                viewPassword.isLogin = true;
                setEngineerMode(true);
                MessageBox.Show("Login success!");
            }
            else
            {
                MessageBox.Show("Password failed!");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void SetFotaToolDescription(OtaByDongleDescription fota_tool_description)
        {
            try
            {
                this.fota_tool_description = fota_tool_description;
                this.DataContext = fota_tool_description;
                int total_col;
                // Builds equal star-sized tracks: 1 gives 1×1, 2 gives two columns in one row, and
                // 4 gives 2×2. Any other value throws, and the catch below reports it with its
                // stack trace.
                switch (fota_tool_description.SplitCount)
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
                        Main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        Main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        break;
                    default:
                        throw new Exception(String.Format("SplitCount={0} is not support", fota_tool_description.SplitCount));
                }
                total_col = Main.ColumnDefinitions.Count;
                int total_row = Main.RowDefinitions.Count;
                // A cell's column is index % column count and its row is index / row count. With
                // SplitCount 4 (2×2), indices 0–3 land at (0,0), (1,0), (0,1), (1,1). With
                // SplitCount 2 there is one row, so cell 1 gets row 1, and the Grid clamps that to
                // its only row.
                for (int node_index = 0; node_index < fota_tool_description.SplitCount; node_index++)
                {
                    // Each cell gets its own handle from BtApiManager, stored as its id, before it
                    // is bound and added.
                    int i = BtApiManager.Inst.createHandle();
                    OtaByDongleToolCell fotaToolCell;
                    fotaToolCell = new OtaByDongleToolCell();
                    fotaToolCell.id = i;
                    fotaToolCell.SetBindingData(fota_tool_description);

                    Main.Children.Add(fotaToolCell);
                    Grid.SetColumn(fotaToolCell, node_index % total_col);
                    Grid.SetRow(fotaToolCell, node_index / total_row);
                }
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message+"\n"+e.StackTrace);
            }
            
        }


        private void OTA_package_bin_Brower_Click(object sender, RoutedEventArgs e)
        {
            // A modal AttensionWindow is shown first, and the file dialog opens only after it
            // closes.
            AttensionWindow dialog = new AttensionWindow();
            dialog.ShowDialog();
            // An empty result means the dialog was cancelled, and the description is left
            // unchanged.
            string OpenFile = OpenFileByDialog("OTA Package Bin File(*.bin)|*.bin");
            if (string.IsNullOrEmpty(OpenFile))
            {
                return;
            }
            else if (!string.IsNullOrEmpty(OpenFile) && !OpenFile.Contains("FotaPackage"))
            {
                MessageBox.Show("FOTA Package filename has to contain the keyword 'FotaPackage'",
                    "Incorrect FOTA Package File", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            else
            {
                fota_tool_description.ota_package_bin.input = OpenFile;
            }
        }

        private void OTA_file_system_bin_Brower_Click(object sender, RoutedEventArgs e)
        {
            string OpenFile = OpenFileByDialog("OTA File System Bin File(*.bin)|*.bin");
            if (string.IsNullOrEmpty(OpenFile))
            {
                return;
            }
            else if (!string.IsNullOrEmpty(OpenFile) && !OpenFile.Contains("FileSystem"))
            {
                MessageBox.Show("File System filename has to contain the keyword 'FileSystem'",
                    "Incorrect File System File", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            else
            {
                fota_tool_description.ota_file_system_bin.input = OpenFile;
            }
        }

        private void Nvr_Brower_Click(object sender, RoutedEventArgs e)
        {
            string OpenFile = OpenFileByDialog("Nvr File(*.nvr)|*.nvr");
            if (string.IsNullOrEmpty(OpenFile))
            {
                return;
            }
            else if (!string.IsNullOrEmpty(OpenFile) && !OpenFile.Contains(".nvr"))
            {
                MessageBox.Show("NVR filename has to contain the keyword '.nvr'", "Incorrect NVR File",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            else
            {
                fota_tool_description.nvr.input = OpenFile;
            }
        }

        /// <summary>
        /// Returns the selected full path, or an empty string when the dialog is cancelled, which
        /// callers treat as "do nothing".
        /// </summary>
        private string OpenFileByDialog(string filter)
        {
            // Configure open file dialog box  
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = filter;
            // ShowDialog returns a nullable bool, and .Value reads it directly.
            if (openFileDialog.ShowDialog().Value == false)
            {
                return "";
            }
            else
            {
                return openFileDialog.FileName;
            }
        }

        private void cbRofs_Click(object sender, RoutedEventArgs e)
        {
            // Checking this box also checks cbFotaBin, while unchecking it leaves cbFotaBin as it
            // is.
            if (((CheckBox)sender).IsChecked == true)
            {
                cbFotaBin.IsChecked = true;
            }
        }
    }
}
