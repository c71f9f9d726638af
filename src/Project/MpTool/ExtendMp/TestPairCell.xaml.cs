/*
 * Displays one test environment with left and right values: an enable flag, a barcode entry, run
 * state, test item, two addresses, three results per side, two COM port numbers and an
 * elapsed-time counter. Each value is a dependency property with a CLR wrapper that skips equal
 * values, writes the property and raises PropertyChanged. The barcode wrapper also raises
 * BarCodeKeyinFinished once a 12-character code is set. The elapsed time is kept by TimerStart,
 * TimerPause, TimerReset and SyncTimer, which share a wall-clock start point and an accumulated
 * offset. The barcode box accepts only hex digits, blocks the space key and clears itself whenever
 * it gains focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


using System.ComponentModel;
using Gardavex.Project.MpTool.UiSource;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// Interaction logic for TestPairCell.xaml
    /// </summary>
    public partial class TestPairCell : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Registered with no default, so the value is false until the constructor sets it. As with
        /// every property here, bindings and XAML write through SetValue directly and skip the
        /// wrapper's equality check and notification.
        /// </summary>
        public static readonly DependencyProperty EnviEnableProperty = DependencyProperty.Register(
            "EnviEnable", typeof(bool), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public Boolean EnviEnable
        {
            get { return (Boolean)GetValue(EnviEnableProperty); }
            set
            {
                if (value == (Boolean)GetValue(EnviEnableProperty))
                    return;

                SetValue(EnviEnableProperty, value);
                NotifyPropertyChanged("EnviEnable");
            }
        }

        /// <summary>
        /// Registered as "BarCode" while its wrapper is BarCodeObject; bindings use the registered
        /// name, and the wrapper notifies with it too.
        /// </summary>
        public static readonly DependencyProperty BarCodeProperty = DependencyProperty.Register(
            "BarCode", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );

        /// <summary>
        /// Raised with this cell as argument, and only from the BarCodeObject setter, so a value
        /// arriving through a binding on BarCodeProperty does not raise it.
        /// </summary>
        public event Action<Object> BarCodeKeyinFinished;
        public String BarCodeObject
        {
            get { return (String)GetValue(BarCodeProperty); }
            set
            {
                if (value == (String)GetValue(BarCodeProperty))
                    return;

                SetValue(BarCodeProperty, value);
                NotifyPropertyChanged("BarCode");

                // Reaching exactly 12 characters counts as a finished entry. Longer or shorter
                // values, and null, never raise the event.
                if (value != null && value.Length == 12 && BarCodeKeyinFinished != null)
                    BarCodeKeyinFinished(this);
            }
        }

        public static readonly DependencyProperty IsBarCodeEnableProperty = DependencyProperty.Register(
            "IsBarCodeEnable", typeof(bool), typeof(TestPairCell), new UIPropertyMetadata()
        );
        /// <summary>
        /// Like the other wrappers, a value equal to the current one returns early with no
        /// notification.
        /// </summary>
        public Boolean IsBarCodeEnable
        {
            get { return (Boolean)GetValue(IsBarCodeEnableProperty); }
            set
            {
                if (value == (Boolean)GetValue(IsBarCodeEnableProperty))
                    return;

                SetValue(IsBarCodeEnableProperty, value);
                NotifyPropertyChanged("IsBarCodeEnable");
            }
        }

        public static readonly DependencyProperty IsBarCodeVisibleProperty = DependencyProperty.Register(
            "IsBarCodeVisible", typeof(bool), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public Boolean IsBarCodeVisible
        {
            get { return (Boolean)GetValue(IsBarCodeVisibleProperty); }
            set
            {
                if (value == (Boolean)GetValue(IsBarCodeVisibleProperty))
                    return;
                SetValue(IsBarCodeVisibleProperty, value);
                NotifyPropertyChanged("IsBarCodeVisible");
            }
        }

        /// <summary>
        /// timer_base holds the start point in whole milliseconds of wall-clock time, with 0
        /// meaning not running; timer_offset holds the seconds accumulated by earlier pauses.
        /// </summary>
        private long timer_base;
        private decimal timer_offset = 0.0m;
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public TestPairCell()
        {
            InitializeComponent();
            // DataContext is this control, so bindings without their own source resolve against
            // its properties; EnviEnable starts true.
            this.DataContext = this;
            this.EnviEnable = true;
        }

        /// <summary>
        /// A plain field rather than a dependency property; it starts true and changes only through
        /// the wrapper, which notifies so bindings can follow.
        /// </summary>
        private bool _UiLock = true;
        public Boolean UiLock
        {
            get
            {
                return _UiLock;
            }
            set
            {
                if (_UiLock == value)
                    return;
                _UiLock = value;
                NotifyPropertyChanged("UiLock");
            }
        }

        public static readonly DependencyProperty MpStateProperty = DependencyProperty.Register(
            "MpState", typeof(MpState), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public MpState MpState
        {
            get { return (MpState)GetValue(MpStateProperty); }
            set
            {
                if (value == (MpState)GetValue(MpStateProperty))
                    return;
                SetValue(MpStateProperty, value);
                NotifyPropertyChanged("MpState");
            }
        }

        public static readonly DependencyProperty TestItemProperty = DependencyProperty.Register(
            "TestItem", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String TestItem
        {
            get { return (String)GetValue(TestItemProperty); }
            set
            {
                if (value == (String)GetValue(TestItemProperty))
                    return;
                SetValue(TestItemProperty, value);
                NotifyPropertyChanged("TestItem");
            }
        }

        /// <summary>
        /// Left and right addresses and results are registered with underscore names, such as
        /// BdAddr_L and Result_1_R, and notify with those names rather than the wrapper names.
        /// </summary>
        public static readonly DependencyProperty BdAddrLProperty = DependencyProperty.Register(
            "BdAddr_L", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String BdAddrL
        {
            get { return (String)GetValue(BdAddrLProperty); }
            set
            {
                if (value == (String)GetValue(BdAddrLProperty))
                    return;
                SetValue(BdAddrLProperty, value);
                NotifyPropertyChanged("BdAddr_L");
            }
        }

        public static readonly DependencyProperty BdAddrRProperty = DependencyProperty.Register(
            "BdAddr_R", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String BdAddrR
        {
            get { return (String)GetValue(BdAddrRProperty); }
            set
            {
                if (value == (String)GetValue(BdAddrRProperty))
                    return;
                SetValue(BdAddrRProperty, value);
                NotifyPropertyChanged("BdAddr_R");
            }
        }

        public static readonly DependencyProperty Result1LProperty = DependencyProperty.Register(
            "Result_1_L", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String Result1L
        {
            get { return (String)GetValue(Result1LProperty); }
            set
            {
                if (value == (String)GetValue(Result1LProperty))
                    return;
                SetValue(Result1LProperty, value);
                NotifyPropertyChanged("Result_1_L");
            }
        }

        public static readonly DependencyProperty Result1RProperty = DependencyProperty.Register(
            "Result_1_R", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String Result1R
        {
            get { return (String)GetValue(Result1RProperty); }
            set
            {
                if (value == (String)GetValue(Result1RProperty))
                    return;
                SetValue(Result1RProperty, value);
                NotifyPropertyChanged("Result_1_R");
            }
        }

        public static readonly DependencyProperty Result2LProperty = DependencyProperty.Register(
            "Result_2_L", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String Result2L
        {
            get { return (String)GetValue(Result2LProperty); }
            set
            {
                if (value == (String)GetValue(Result2LProperty))
                    return;
                SetValue(Result2LProperty, value);
                NotifyPropertyChanged("Result_2_L");
            }
        }

        public static readonly DependencyProperty Result2RProperty = DependencyProperty.Register(
            "Result_2_R", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String Result2R
        {
            get { return (String)GetValue(Result2RProperty); }
            set
            {
                if (value == (String)GetValue(Result2RProperty))
                    return;
                SetValue(Result2RProperty, value);
                NotifyPropertyChanged("Result_2_R");
            }
        }

        public static readonly DependencyProperty Result3LProperty = DependencyProperty.Register(
            "Result_3_L", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String Result3L
        {
            get { return (String)GetValue(Result3LProperty); }
            set
            {
                if (value == (String)GetValue(Result3LProperty))
                    return;
                SetValue(Result3LProperty, value);
                NotifyPropertyChanged("Result_3_L");
            }
        }

        public static readonly DependencyProperty Result3RProperty = DependencyProperty.Register(
            "Result_3_R", typeof(String), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public String Result3R
        {
            get { return (String)GetValue(Result3RProperty); }
            set
            {
                if (value == (String)GetValue(Result3RProperty))
                    return;
                SetValue(Result3RProperty, value);
                NotifyPropertyChanged("Result_3_R");
            }
        }
        /// <summary>
        /// DutCom and TcbCom hold int port numbers and read 0 until set.
        /// </summary>
        public static readonly DependencyProperty DutComProperty = DependencyProperty.Register(
            "DutCom", typeof(int), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public int DutCom
        {
            get { return (int)GetValue(DutComProperty); }
            set
            {
                if (value == (int)GetValue(DutComProperty))
                    return;
                SetValue(DutComProperty, value);
                NotifyPropertyChanged("DutCom");
            }
        }
        public static readonly DependencyProperty TcbComProperty = DependencyProperty.Register(
            "TcbCom", typeof(int), typeof(TestPairCell), new UIPropertyMetadata()
        );
        public int TcbCom
        {
            get { return (int)GetValue(TcbComProperty); }
            set
            {
                if (value == (int)GetValue(TcbComProperty))
                    return;
                SetValue(TcbComProperty, value);
                NotifyPropertyChanged("TcbCom");
            }
        }

        public void TimerStart()
        {
            // Starts counting only when not already running, so a second call keeps the original
            // start point and just refreshes Timer. Ticks are turned into whole milliseconds
            // through TimeSpan.
            if (timer_base == 0)
            {
                timer_base = Convert.ToInt64(new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds);
            }
            SyncTimer();
        }
        public void SyncTimer()
        {
            // Does nothing when stopped; otherwise Timer becomes the seconds since the start point
            // plus the time accumulated earlier.
            if (timer_base == 0)
                return;
            long ms = Convert.ToInt64(new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds) - timer_base;
            // Dividing by 1000m keeps the milliseconds as decimal fractions. Example: an offset of
            // 2.5 with a start 1500 ms ago gives 1.5 + 2.5 = 4.0.
            Timer = ms / 1000m + timer_offset;
        }
        public void TimerPause()
        {
            // Folds the running time into timer_offset and clears the start point, so the next
            // TimerStart continues from the paused value. Pausing while stopped leaves the value
            // unchanged.
            SyncTimer();
            timer_offset = Timer;
            timer_base = 0;
        }

        public void TimerStop()
        {
            // Pausing and then resetting leaves the counter at zero with nothing running.
            TimerPause();
            TimerReset();
        }

        public void TimerReset()
        {
            // Clears both parts of the timer state and shows 0.
            timer_offset = 0.0m;
            timer_base = 0;
            Timer = 0.0m;
        }

        private decimal _Timer = 0.0m;
        /// <summary>
        /// Elapsed seconds as a decimal; notifies only when the value changes.
        /// </summary>
        public Decimal Timer
        {
            get
            {
                return _Timer;
            }
            set
            {
                if (value == _Timer)
                    return;
                _Timer = value;
                NotifyPropertyChanged("Timer");
            }
        }

        public void FocusBarCode()
        {
            // Focusing clears the box through tbBarCode_GotFocus, so each focus starts a fresh
            // entry.
            tbBarCode.Focus();
        }
        private void tbBarCode_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Text = "";
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int parsed;
            // Blocks any text input that does not parse as a hexadecimal int, so 0-9, a-f and A-F
            // get through while "G" or "-" is rejected. A multi-character input passes only up to
            // eight hex digits, which still fit an int.
            e.Handled = !int.TryParse(e.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out parsed);
        }

        private void tbBarCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is swallowed at key level, including when an input method processed the key,
            // so it cannot enter the barcode.
            if (e.Key == Key.Space || e.ImeProcessedKey == Key.Space)
            {
                e.Handled = true;
            }
        }
    }
}
