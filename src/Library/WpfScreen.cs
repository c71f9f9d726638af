using System.Windows;

namespace Gardavex.Library
{
    /// <summary>
    /// The primary screen, in device-independent units.
    /// </summary>
    public class WpfScreen
    {
        public static WpfScreen Primary { get { return new WpfScreen(); } }

        public Rect WorkingArea { get { return SystemParameters.WorkArea; } }
    }
}
