/*
 * Builds a small window in code with a pairing list, an unpairing list and a Start button, and
 * lets the user pick at most one entry across both lists. After the window closes, the caller
 * reads getAbortFlag and then the index from getPairingProcessIdx or getUnPairingProcessIdx. Only
 * one of those two getters can return a value other than -1.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Gardavex.Project
{
    /// <summary>
    /// Asks which pairing or unpairing process MCSyncPairingWindow runs. The indices returned are
    /// the case numbers of that window's switches.
    /// </summary>
    public class ProcessSelection : Window
    {
        private static readonly string[] PAIRING_PROCESSES =
        {
            "MCSync Earbuds Pairing (1WireUART)",
            "ULL Dongle & Headset Pairing (USB-HID)",
            "ULL Dongle & Headset Pairing (USB-HID, 2WireUART)",
            "ULL Dongle & MCSync Earbuds Pairing (USB-HID, 1WireUART)",
            "LEA Dongle & MCSync Earbuds Pairing (USB-HID, 1WireUART)",
            "LEA Dongle & Headset Pairing (USB-HID)"
        };
        private static readonly string[] UNPAIRING_PROCESSES =
        {
            "MCSync UnPairing - 1 Wire",
            "Dongle-HID & Headset-HID UnPairing",
            "Dongle-HID & MCSync UnPairing - 1 Wire",
            "LE-Dongle SIRK & MCSync UnPairing - 1 Wire",
            "LE-Dongle SIRK & Headset-HID UnPairing"
        };
        /// <summary>
        /// Maps each row of UNPAIRING_PROCESSES to a case number, so both arrays must keep the same
        /// length and order. Case 2 has no row: picking the third row, "Dongle-HID &amp; MCSync
        /// UnPairing - 1 Wire", gives case 3.
        /// </summary>
        private static readonly int[] UNPAIRING_CASES = { 0, 1, 3, 4, 5 };

        private readonly ListBox pairing_list = new ListBox { ItemsSource = PAIRING_PROCESSES, Margin = new Thickness(4) };
        private readonly ListBox unpairing_list = new ListBox { ItemsSource = UNPAIRING_PROCESSES, Margin = new Thickness(4) };
        /// <summary>
        /// Starts true, so closing the window any way other than Start reports an abort.
        /// </summary>
        private bool is_abort = true;

        public ProcessSelection()
        {
            Title = "Process Selection";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Selecting a row clears the other list. Clearing sets that list's index to -1 and
            // raises its SelectionChanged, but the >= 0 guard stops the handlers from clearing
            // each other back and forth.
            pairing_list.SelectionChanged += (sender, e) => { if (pairing_list.SelectedIndex >= 0) unpairing_list.SelectedIndex = -1; };
            unpairing_list.SelectionChanged += (sender, e) => { if (unpairing_list.SelectedIndex >= 0) pairing_list.SelectedIndex = -1; };
            Button start = new Button { Content = "Start", Margin = new Thickness(4), Padding = new Thickness(12, 2, 12, 2), HorizontalAlignment = HorizontalAlignment.Right };
            // Start does not require a selection; with nothing picked, both getters return -1
            // while the abort flag is false.
            start.Click += (sender, e) => { is_abort = false; Close(); };

            StackPanel panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(new TextBlock { Text = "Pairing", FontWeight = FontWeights.Bold });
            panel.Children.Add(pairing_list);
            panel.Children.Add(new TextBlock { Text = "UnPairing", FontWeight = FontWeights.Bold });
            panel.Children.Add(unpairing_list);
            panel.Children.Add(start);
            Content = panel;
        }

        public int getPairingProcessIdx()
        {
            return pairing_list.SelectedIndex;
        }

        public int getUnPairingProcessIdx()
        {
            // Returns -1 when no row is selected; otherwise it translates the row through
            // UNPAIRING_CASES, so row 3 gives case 4.
            return unpairing_list.SelectedIndex < 0 ? -1 : UNPAIRING_CASES[unpairing_list.SelectedIndex];
        }

        public bool getAbortFlag()
        {
            return is_abort;
        }
    }
}
