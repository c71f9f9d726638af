/*
 * Lets the user edit a loaded flow setting file in a window built in code. Every element under
 * UnifiedInput and Managers that has no child elements gets a label and a text box. Each text box
 * is two-way bound to that element's InnerText, so typing changes the XML document in memory. Save
 * writes that document back to its file and hides the window. Closing the window also only hides
 * it, so the same instance can be shown again.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;

namespace Gardavex.Project.MpTool
{
    /// <summary>
    /// Edits the values of a flow file's UnifiedInput and Managers: one labelled box a leaf
    /// element, bound to its text. Save writes the file. The windows open the same dialog again
    /// and again, so closing only hides it.
    /// </summary>
    public class MpFlowSettingDialog : Window
    {
        public MpFlowSettingDialog(FlowSettingFile flow_setting_file)
        {
            Title = "Flow Setting";
            Width = 640;
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Grid grid = new Grid { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (XmlNode parent in new[] { flow_setting_file.unified_input, flow_setting_file.managers })
            {
                // Picks elements with no child elements at any depth, so a container such as
                // BarCode is skipped while its children each get a row.
                foreach (XmlElement leaf in parent.SelectNodes(".//*").OfType<XmlElement>().Where(e => !e.HasChildNodes || e.ChildNodes.OfType<XmlElement>().Count() == 0))
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    // A direct child shows its own name. A deeper one is prefixed with its parent,
                    // e.g. an element under BarCode shows as "BarCode/<name>".
                    string label = leaf.ParentNode == parent ? leaf.Name : leaf.ParentNode.Name + "/" + leaf.Name;
                    TextBlock name = new TextBlock { Text = label, Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
                    TextBox value = new TextBox { Margin = new Thickness(2) };
                    // Edits go straight into the shared XmlDocument, so they are visible to
                    // anything reading the same nodes even before Save.
                    value.SetBinding(TextBox.TextProperty, new Binding("InnerText") { Source = leaf, Mode = BindingMode.TwoWay });
                    Grid.SetRow(name, grid.RowDefinitions.Count - 1);
                    Grid.SetRow(value, grid.RowDefinitions.Count - 1);
                    Grid.SetColumn(value, 1);
                    grid.Children.Add(name);
                    grid.Children.Add(value);
                }
            }

            Button save = new Button { Content = "Save", Margin = new Thickness(8), Padding = new Thickness(12, 2, 12, 2), HorizontalAlignment = HorizontalAlignment.Right };
            save.Click += (sender, e) =>
            {
                flow_setting_file.SaveSettingToFile();
                Hide();
            };
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(save, Dock.Bottom);
            dock.Children.Add(save);
            dock.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = dock;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the window object usable for the next Show.
            e.Cancel = true;
            Hide();
        }
    }
}
