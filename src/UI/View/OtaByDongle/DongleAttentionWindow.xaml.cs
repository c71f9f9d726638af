/*
 * Window that only loads its XAML layout and has no logic of its own.
 */
using System.Windows;

namespace Gardavex.UI.View.OtaByDongle
{
    public partial class DongleAttentionWindow : Window
    {
        public DongleAttentionWindow()
        {
            InitializeComponent();
        }
    }
}
