/*
 * Builds a modal window in code and returns the position of the option the user clicks. Options
 * are paired with their positions and grouped by Group, so groups appear in the order of their
 * first option. Each group gets a bold heading followed by its buttons. For groups A, B, A the box
 * shows heading A with options 0 and 2, then heading B with option 1. A button's handler stores
 * its position in chosen and closes the box. ShowDialog blocks until then.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Gardavex.Library
{
    /// <summary>
    /// A modal chooser: the message, then one button an option under its group heading.
    /// </summary>
    public class OptionalMessageBox : Window
    {
        public class OptionInfo
        {
            public int Index;
            public string Name;
            public string Group;
        }

        private int chosen = -1;

        /// <summary>
        /// The position in options of the chosen one; -1 when the box is closed without a choice.
        /// </summary>
        public static int Show(string message, string title, OptionInfo[] options)
        {
            OptionalMessageBox box = new OptionalMessageBox();
            box.Title = title;
            box.SizeToContent = SizeToContent.WidthAndHeight;
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 10) });
            foreach (var group in options.Select((option, position) => new { option, position }).GroupBy(o => o.option.Group))
            {
                panel.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 2) });
                foreach (var item in group)
                {
                    Button button = new Button { Content = item.option.Name, Margin = new Thickness(10, 2, 0, 2), Padding = new Thickness(6, 2, 6, 2) };
                    // Copied per button, so each click handler reports its own option's position.
                    int position = item.position;
                    button.Click += (sender, e) => { box.chosen = position; box.Close(); };
                    panel.Children.Add(button);
                }
            }
            box.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            box.ShowDialog();
            return box.chosen;
        }
    }
}
