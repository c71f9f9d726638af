/*
 * Splash window that centers itself on the primary screen.
 */
using Gardavex.Utility;
using System.Windows;

namespace Gardavex.UI.View
{
    public partial class StartUpPage : Window
    {
        public StartUpPage()
        {
            InitializeComponent();
            this.Top = System.Windows.SystemParameters.PrimaryScreenHeight / 2;
            this.Left = System.Windows.SystemParameters.PrimaryScreenWidth / 2;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Once the real size is known, this centers the window; for example, height 300 on
            // 1080 gives Top 390. The constructor's values only put its corner at the screen
            // center.
            this.Top = (SystemParameters.FullPrimaryScreenHeight - this.ActualHeight) / 2;
            this.Left = (SystemParameters.FullPrimaryScreenWidth - this.ActualWidth) / 2;
        }
    }
}
