using System.IO.Ports;
using System.Windows.Controls;

namespace Gardavex.Project.MpTool
{
    /// <summary>
    /// Editable list of the serial ports of this computer, filled again each time it opens.
    /// </summary>
    public class UartSelectItem : ComboBox
    {
        public UartSelectItem()
        {
            IsEditable = true;
            ItemsSource = SerialPort.GetPortNames();
            DropDownOpened += (sender, e) => ItemsSource = SerialPort.GetPortNames();
        }
    }
}
