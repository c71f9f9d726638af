/*
 * A user control for one test environment that exposes its state, addresses, COM ports and barcode
 * as dependency properties and raises PropertyChanged on each change. It also keeps an
 * elapsed-seconds stopwatch. The stopwatch works from timer_base, a millisecond wall-clock stamp
 * that is zero while stopped, plus timer_offset, the seconds gathered before the last pause.
 * SyncTimer must be called repeatedly to refresh Timer. The barcode box accepts only hex digits
 * and clears itself on focus, and assigning a new 12-character string through BarCodeObject raises
 * BarCodeKeyinFinished.
 */
using Gardavex.Project.MpTool.UiSource;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// TestCell.xaml 的互動邏輯
    /// </summary>
    public partial class TestCell : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Seconds gathered before the last pause; TimerStart resumes from here and TimerReset
        /// clears it.
        /// </summary>
        decimal timer_offset = 0.0m;
        /// <summary>
        /// Millisecond wall-clock stamp of the current run segment; 0 marks the stopwatch as
        /// stopped, and SyncTimer then does nothing.
        /// </summary>
        long timer_base = 0;

        public TestCell()
        {
            InitializeComponent();
            // The cell is its own DataContext, so its XAML binds to the properties below;
            // EnviEnable is set to true because its registered default is false.
            this.DataContext = this;
            EnviEnable = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void TimerStart()
        {
            // A call while the stopwatch is already running keeps the existing stamp, so no time
            // is lost.
            if (timer_base == 0)
                timer_base = Convert.ToInt64(new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds);

            SyncTimer();
        }


        public void SyncTimer()
        {
            if (timer_base == 0)
                return;

            decimal now = Convert.ToInt64(new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds);
            // Elapsed seconds of this segment plus earlier segments: base 10000, now 12500 and
            // offset 1.5 give 2.5 + 1.5 = 4.0.
            Timer = (now - timer_base) / 1000 + timer_offset;
        }

        public void TimerPause()
        {           
            SyncTimer();

            // Storing the synced value and zeroing the stamp freezes Timer; the next TimerStart
            // continues from it.
            timer_offset = Timer;
            timer_base = 0;
            
        }
        public void TimerStop()
        {
            // Ends at zero with the stopwatch stopped, the same state as a fresh cell.
            TimerPause();
            TimerReset();
        }
        public void TimerReset()
        {
            timer_offset = 0.0m;
            timer_base = 0;
            Timer = 0.0m;
        }
        

        
        /// <summary>
        /// Gives keyboard focus to the barcode box, whose GotFocus handler then clears its text.
        /// </summary>
        public void FocusBarCode()
        {
            tbBarCode.Focus();
        }

        /// <summary>
        /// UIPropertyMetadata with no arguments gives each of these properties its type's default:
        /// false, null, 0 or the default MpState.
        /// </summary>
        public static readonly DependencyProperty EnviEnableProperty =
            DependencyProperty.Register("EnviEnable",
                    typeof(bool),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public bool EnviEnable {
            get { return (bool)GetValue(EnviEnableProperty); }
            set {
                // Like every wrapper here, the setter writes and raises PropertyChanged only on a
                // real change, so setting the same value twice notifies once.
                if (value != (bool)GetValue(EnviEnableProperty))
                {
                    SetValue(EnviEnableProperty, value);
                    NotifyPropertyChanged("EnviEnable");
                }
            
            }
        }

        /// <summary>
        /// Registered under the name BarCode while its CLR wrapper is BarCodeObject; bindings and
        /// PropertyChanged use the name BarCode.
        /// </summary>
        public static readonly DependencyProperty BarCodeProperty =
            DependencyProperty.Register("BarCode",
                    typeof(string),
                    typeof(TestCell),
                    new UIPropertyMetadata());

        /// <summary>
        /// Raised with this cell as the argument when BarCodeObject is assigned a new 12-character
        /// string.
        /// </summary>
        public event Action<object> BarCodeKeyinFinished;

        /// <summary>
        /// The check below runs only when code assigns this wrapper; a binding or a direct SetValue
        /// on BarCodeProperty changes the value without raising BarCodeKeyinFinished.
        /// </summary>
        public string BarCodeObject
        {
            get { return (string)GetValue(BarCodeProperty); }
            set
            {
                if (value != (string)GetValue(BarCodeProperty))
                {
                    SetValue(BarCodeProperty, value);
                    NotifyPropertyChanged("BarCode");

                    // A null value clears the barcode without raising the event.
                    if (value != null && value.Length == 12 && BarCodeKeyinFinished != null)
                        BarCodeKeyinFinished(this);
                }

            }
        }

        public static readonly DependencyProperty IsBarCodeEnableProperty =
            DependencyProperty.Register("IsBarCodeEnable",
                    typeof(bool),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public bool IsBarCodeEnable
        {
            get { return (bool)GetValue(IsBarCodeEnableProperty); }
            set
            {
                if (value != (bool)GetValue(IsBarCodeEnableProperty))
                {
                    SetValue(IsBarCodeEnableProperty, value);
                    NotifyPropertyChanged("IsBarCodeEnable");
                }
            }
        }

        public static readonly DependencyProperty IsBarCodeVisibleProperty =
            DependencyProperty.Register("IsBarCodeVisible",
                    typeof(bool),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public bool IsBarCodeVisible
        {
            get { return (bool)GetValue(IsBarCodeVisibleProperty); }
            set
            {
                if (value != (bool)GetValue(IsBarCodeVisibleProperty))
                {
                    SetValue(IsBarCodeVisibleProperty, value);
                    NotifyPropertyChanged("IsBarCodeVisible");
                }
            }
        }



        /// <summary>
        /// A plain field-backed property, not a dependency property, so it cannot be the target of
        /// a binding; it starts true.
        /// </summary>
        private bool _UiLock = true;
        public bool UiLock
        {
            get { return _UiLock; }
            set
            {
                if (value != _UiLock)
                {
                    _UiLock = value;
                    NotifyPropertyChanged("UiLock");
                }
            }
        }

        public static readonly DependencyProperty MpStateProperty =
            DependencyProperty.Register("MpState",
                    typeof(MpState),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public MpState MpState
        {
            get { return (MpState)GetValue(MpStateProperty); }
            set
            {
                if (value != (MpState)GetValue(MpStateProperty))
                {
                    SetValue(MpStateProperty, value);
                    NotifyPropertyChanged("MpState");
                }
            }
        }

        public static readonly DependencyProperty TestItemProperty =
            DependencyProperty.Register("TestItem",
                    typeof(string),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public string TestItem
        {
            get { return (string)GetValue(TestItemProperty); }
            set
            {
                if (value != (string)GetValue(TestItemProperty))
                {
                    SetValue(TestItemProperty, value);
                    NotifyPropertyChanged("TestItem");
                }
            }
        }

        public static readonly DependencyProperty BdAddrProperty =
            DependencyProperty.Register("BdAddr",
                    typeof(string),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public string BdAddr
        {
            get { return (string)GetValue(BdAddrProperty); }
            set
            {
                if (value != (string)GetValue(BdAddrProperty))
                {
                    SetValue(BdAddrProperty, value);
                    NotifyPropertyChanged("BdAddr");
                }
            }
        }

        public static readonly DependencyProperty LeAddrProperty =
            DependencyProperty.Register("LeAddr",
                    typeof(string),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public string LeAddr
        {
            get { return (string)GetValue(LeAddrProperty); }
            set
            {
                if (value != (string)GetValue(LeAddrProperty))
                {
                    SetValue(LeAddrProperty, value);
                    NotifyPropertyChanged("LeAddr");
                }
            }
        }

        public static readonly DependencyProperty DutComProperty =
            DependencyProperty.Register("DutCom",
                    typeof(int),
                    typeof(TestCell),
                    new UIPropertyMetadata());
        public int DutCom
        {
            get { return (int)GetValue(DutComProperty); }
            set
            {
                if (value != (int)GetValue(DutComProperty))
                {
                    SetValue(DutComProperty, value);
                    NotifyPropertyChanged("DutCom");
                }
            }
        }

        public static readonly DependencyProperty TcbComProperty =
            DependencyProperty.Register("TcbCom",
                    typeof(int),
                    typeof(TestCell),
                    new UIPropertyMetadata());

        /// <summary>
        /// Elapsed seconds as a decimal; it is written only through Timer, so each change is
        /// announced.
        /// </summary>
        private decimal _Timer = 0.0m;

        public int TcbCom
        {
            get { return (int)GetValue(TcbComProperty); }
            set
            {
                if (value != (int)GetValue(TcbComProperty))
                {
                    SetValue(TcbComProperty, value);
                    NotifyPropertyChanged("TcbCom");
                }
            }
        }
        /// <summary>
        /// Field-backed like UiLock; the stopwatch methods write it, and even a one-millisecond
        /// change raises PropertyChanged.
        /// </summary>
        public decimal Timer
        {
            get { return _Timer; }
            set
            {
                if (value != _Timer)
                {
                    _Timer = value;
                    NotifyPropertyChanged("Timer");
                }
            }
        }

        /// <summary>
        /// Each focus empties the box, so a new scan replaces the previous text instead of being
        /// appended to it.
        /// </summary>
        private void tbBarCode_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Text = "";
        }

        private void OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            int number;
            
            // Typed text gets through only if it parses as hexadecimal, so 0-9, a-f and A-F pass
            // and any other character is swallowed.
            e.Handled = !int.TryParse(e.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out number);
        }

        private void tbBarCode_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Space is blocked at the key level, both as a plain key and as a key the IME has
            // processed.
            if (e.Key == System.Windows.Input.Key.Space)
            {
                e.Handled = true;
            }

            // Or
            if (e.ImeProcessedKey == System.Windows.Input.Key.Space)
                e.Handled = true;
        }
    }
}
