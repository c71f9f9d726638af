/*
 * Settings window for OTA by dongle. It edits a FotaTool.OtaByDongleDescription bound as
 * DataContext and talks to a dongle over a comport. Three browse handlers pick the package,
 * file-system and NVR files, reject names that lack a required keyword, and store the full path
 * and file name in the description. The dongle handlers each open the comport of the first BtApi
 * handle, read or write NV keys or query the firmware version, and close the port on both success
 * and failure. SetBindingData has to be called before any handler runs, because they all read the
 * description.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO;
using Gardavex.Project._Controller;
using Gardavex.Utility;
using System.Text.RegularExpressions;
using Gardavex.UI.View.OtaByDongle;
using Gardavex.Project.MpTool;

namespace Gardavex.Project
{
    /// <summary>
    /// Interaction logic for OtaByDongleSetting.xaml
    /// </summary>
    public partial class OtaByDongleSetting : Window
    {
        /// <summary>
        /// Null until SetBindingData is called; every browse and dongle handler dereferences it.
        /// </summary>
        FotaTool.OtaByDongleDescription fota_tool_description;

        public OtaByDongleSetting()
        {
            InitializeComponent();
        }

        public void SetBindingData(FotaTool.OtaByDongleDescription fota_tool_description)
        {
            this.fota_tool_description = fota_tool_description;
            DataContext = fota_tool_description;
        }

        private void OTA_package_bin_Brower_Click(object sender, RoutedEventArgs e)
        {
            // Popup FOTA Package choose attention message window
            AttensionWindow attention_window = new AttensionWindow();
            // Modal, so the file dialog opens only after this notice is dismissed.
            attention_window.ShowDialog();

            // Open FOTA Package choose window
            string filename = OpenFileByDialog("OTA Package Bin File(*.bin)|*.bin");

            // if user cancel file choose, then return
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            // if user choose error file, then show warning
            if (!string.IsNullOrEmpty(filename) && !filename.Contains("FotaPackage"))
            {
                System.Windows.MessageBox.Show("FOTA Package filename has to contain the keyword 'FotaPackage'", "Incorrect FOTA Package File",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Update File Name UI
            fota_tool_description.ota_package_bin.input = filename;
            fota_tool_description.ota_package_bin.desc = System.IO.Path.GetFileName(filename);
        }

        private void OTA_file_system_bin_Brower_Click(object sender, RoutedEventArgs e)
        {
            // Open file choose window
            string filename = OpenFileByDialog("OTA File System Bin File(*.bin)|*.bin");

            // if user cancel file choose, then return
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            // if user choose error file, then show warning
            if (!string.IsNullOrEmpty(filename) && !filename.Contains("FileSystem"))
            {
                System.Windows.MessageBox.Show("File System filename has to contain the keyword 'FileSystem'", "Incorrect File System File",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Update File Name UI
            fota_tool_description.ota_file_system_bin.input = filename;
            fota_tool_description.ota_file_system_bin.desc = System.IO.Path.GetFileName(filename);
        }

        private void Nvr_Brower_Click(object sender, RoutedEventArgs e)
        {
            // Open file choose window
            string filename = OpenFileByDialog("Nvr File(*.nvr)|*.nvr");

            // if user cancel file choose, then return
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            // if user choose error file, then show warning
            if (!string.IsNullOrEmpty(filename) && !filename.Contains(".nvr"))
            {
                System.Windows.MessageBox.Show("NVR filename has to contain the keyword '.nvr'", "Incorrect NVR File",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Update File Name UI
            fota_tool_description.nvr.input = filename;
            fota_tool_description.nvr.desc = System.IO.Path.GetFileName(filename);
        }

        private string OpenFileByDialog(string filter)
        {
            var fd = new OpenFileDialog();
            fd.Filter = filter;
            var res = fd.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit false maps to the empty string
            // that the callers treat as a cancel.
            if (res == false)
            {
                return "";
            }
            return fd.FileName;
        }

        private void cbRofs_Click(object sender, RoutedEventArgs e)
        {
            var is_checked = ((CheckBox)sender).IsChecked;
            // IsChecked is nullable; only true forces cbFotaBin on, and unchecking this box leaves
            // cbFotaBin unchanged.
            if (is_checked == true)
            {
                cbFotaBin.IsChecked = true;
            }
        }

        private void Get_Dongle_UUID_Click(object sender, RoutedEventArgs e)
        {
            // detect port
            try
            {
                // Every failure below throws into the catch, which closes the port, so the port is
                // released on all exits, including a failed open.
                if (!BtApiManager.Inst.getFirst().openComport(
                fota_tool_description.DongleComport, 
                "3000000", true, "h4", UartComportSetting.Handshake.NONE))
                {
                    MessageBox.Show("Open Dongle Comport Fail", "Please make sure comport is not busy", MessageBoxButton.OK, MessageBoxImage.Information);
                    throw new Exception("Open Dongle Comport Fail.");
                }

                // 1.uuid_index
                UInt16 nvkey_id = 0x1813; // uuid_index
                byte[] uuid_index_ba = BtApiManager.Inst.getFirst().nvkeyReadFullKey(nvkey_id);
                if (uuid_index_ba.Count() == 0)
                {
                    // Each failure shows its own box here, then the catch shows the exception text
                    // a second time under the "Failed" caption.
                    MessageBox.Show("Get Dongle UUID index failed", "Dongle UUID is empty", MessageBoxButton.OK, MessageBoxImage.Information);
                    throw new Exception("Get Dongle UUID index Failed");
                }
                // Only the first byte of this key is used, as the slot index into the uuid key.
                byte uuid_index = uuid_index_ba[0];

                // 2.uuid
                nvkey_id = 0x1814; // uuid_max
                byte[] uuid_ba = BtApiManager.Inst.getFirst().nvkeyReadFullKey(nvkey_id);
                WriteMessage("uuid nvkey 0x" + nvkey_id.ToString("X4") + "=" + BitConverter.ToString(uuid_ba).Replace("-", ""));

                // The uuid key holds one leading byte followed by 16-byte slots, with slot n
                // starting at 1 + n*16. For index 2 the slot is bytes 33 to 48, so at least 49
                // bytes are needed.
                if (uuid_ba.Count() < (1 + uuid_index * 16 + 16))
                {
                    MessageBox.Show("Get Dongle UUID Failed", "Dongle UUID size is wrong", MessageBoxButton.OK, MessageBoxImage.Information);
                    throw new Exception("Get Dongle UUID size is wrong");
                }

                // Yields 32 uppercase hex digits once BitConverter's dashes are removed.
                string uuid = BitConverter.ToString(uuid_ba, 1 + uuid_index * 16, 16).Replace("-", "");

                tbDongleUUID.Text = uuid;
                // Setting is enabled here only after a successful read.
                btnSetDongleUUID.IsEnabled = true;

                BtApiManager.Inst.getFirst().closeComport();

                MessageBox.Show("Get Dongle UUID Success", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                BtApiManager.Inst.getFirst().closeComport();
                MessageBox.Show((string)ex.Message, "Get Dongle UUID Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        private bool checkHexStr(string s)
        {
            // Matches only a string made wholly of hex digits, e.g. "0a1F" passes and "0a 1F"
            // fails; \Z also lets a single trailing newline through.
            return Regex.IsMatch(s, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        private void Set_Dongle_UUID_Click(object sender, RoutedEventArgs e)
        {
            // 32 hex digits encode the 16-byte UUID.
            if (tbDongleUUID.Text.Length != 32)
            {
                MessageBox.Show("UUID Length is Wrong", "UUID Length should be 16 bytes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!(checkHexStr(tbDongleUUID.Text)))
            {
                MessageBox.Show("UUID Format is Wrong", "Please input hex string", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                if (!BtApiManager.Inst.getFirst().openComport(fota_tool_description.DongleComport, "3000000", true, "h4", UartComportSetting.Handshake.NONE))
                {
                    MessageBox.Show("Open Dongle Comport Fail", "Please make sure comport is not busy", MessageBoxButton.OK, MessageBoxImage.Information);
                    throw new Exception("Open Dongle Comport Fail.");
                }

                // set uuid
                UInt16 nvkey_id = 0x1814; // uuid_max
                
                // Writes a leading byte of 1 and then the UUID as slot 0, 17 bytes in all. With
                // uuid_index written as 0 below, Get_Dongle_UUID reads it back from offset 1, and
                // its length check of 1 + 0*16 + 16 = 17 is met exactly.
                string nvkey_data = "01" + tbDongleUUID.Text;

                byte[] send_data = DataConverter.hexStringToByteArray(nvkey_data);
                BtApiManager.Inst.getFirst().nvkeyWriteFullKey(nvkey_id, send_data);

                // set uuid_index
                nvkey_id = 0x1813; // uuid_index
                byte[] write_data = new byte[1] { 0 };
                BtApiManager.Inst.getFirst().nvkeyWriteFullKey(nvkey_id, write_data);

                BtApiManager.Inst.getFirst().FcdMCSyncAgentFactoryReset();

                BtApiManager.Inst.getFirst().closeComport();

                MessageBox.Show("Set Dongle UUID Success", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                BtApiManager.Inst.getFirst().closeComport();
                MessageBox.Show((string)ex.Message, "Set Dongle UUID Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        private void Get_Dongle_Version_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!BtApiManager.Inst.getFirst().openComport(fota_tool_description.DongleComport, "3000000", true, "h4", UartComportSetting.Handshake.NONE))
                {
                    MessageBox.Show("Open Dongle Comport Fail", "Please make sure comport is not busy", MessageBoxButton.OK, MessageBoxImage.Information);
                    throw new Exception("Open Dongle Comport Fail.");
                }

                // get dongle version
                string dongle_version = "";
                // The version string is filled through the ref argument and stays empty if the
                // call sets nothing.
                BtApiManager.Inst.getFirst().queryFwVersion(ref dongle_version);

                BtApiManager.Inst.getFirst().closeComport();

                // The port is closed before the result box is shown, so it is not held open while
                // the modal box waits.
                MessageBox.Show(dongle_version, "Dongle Version", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                BtApiManager.Inst.getFirst().closeComport();
                MessageBox.Show((string)ex.Message, "Get Dongle Version Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        private void WriteMessage(string msg)
        {
            // The same text goes to the API log with an "[ota_new]" prefix and to the message area
            // without it.
            BtApiManager.Inst.getFirst().writeLog("[ota_new] " + msg);
            MessageAreaManager.Inst.SendMessage(MessageAreaManager.MessageCode.MESSAGE_LOG, msg);
        }
    }
}
