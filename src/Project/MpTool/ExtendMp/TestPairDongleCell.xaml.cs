/*
 * A WPF user control that shows one test slot: a barcode entry box, address and result strings in
 * L, M and R columns, two port numbers, a state value and an elapsed-time counter in seconds. It
 * makes itself its own DataContext, so its XAML binds straight to the properties declared here.
 * Each setter returns early on an equal value and otherwise raises PropertyChanged under the name
 * the property was registered with. A caller drives the timer with TimerStart, SyncTimer,
 * TimerPause, TimerStop and TimerReset, calling SyncTimer repeatedly to refresh the shown value.
 * Barcode typing is limited to hexadecimal characters with no spaces, and a 12-character barcode
 * raises BarCodeKeyinFinished.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Gardavex.Project.MpTool.UiSource;

namespace Gardavex.Project.MpTool.ExtendMp
{
    /// <summary>
    /// Interaction logic for TestPairDongleCell.xaml
    /// </summary>
    public partial class TestPairDongleCell : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when there is a subscriber. Callers pass the registered
        /// dependency property name, which for some properties differs from the C# property name,
        /// such as "BdAddr_L" for BdAddrL or "BarCode" for BarCodeObject.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }

        /// <summary>
        /// Loads the XAML, then binds the control to itself. A bool dependency property registered
        /// without a default value starts as false, so EnviEnable is switched on explicitly
        /// afterwards.
        /// </summary>
        public TestPairDongleCell()
        {
            this.InitializeComponent();
            this.DataContext = this;
            //initiall
            EnviEnable = true;
        }

        #region timer
        /// <summary>
        /// Wall-clock milliseconds at the start of the current run. Zero means the timer is not
        /// running.
        /// </summary>
        long timer_base = 0;
        /// <summary>
        /// Seconds collected by earlier runs, up to the last pause, that are added to the current
        /// run.
        /// </summary>
        decimal timer_offset = 0.0M;
        public void TimerStart()
        {
            // If the timer is already running, a second TimerStart keeps the original base, so the
            // count continues instead of restarting.
            if (timer_base == 0)
            {
                // A TimeSpan built from DateTime.Now.Ticks counts milliseconds from year 1. It is
                // far from zero, so it never collides with the zero "stopped" marker.
                timer_base = Convert.ToInt64((new TimeSpan(DateTime.Now.Ticks)).TotalMilliseconds);
            }
            SyncTimer();
        }
        public void SyncTimer()
        {
            if (timer_base == 0)
            {
                // While stopped, Timer keeps the last value it was given.
                return;
            }
            // Example: base B, read 2500 ms later, gives 2500. Dividing by 1000 gives 2.5 s, and
            // with an offset of 4 from an earlier run, Timer becomes 6.5. Decimal keeps the
            // division exact.
            decimal timer = Convert.ToInt64((new TimeSpan(DateTime.Now.Ticks)).TotalMilliseconds) - timer_base;
            Timer = (timer / 1000) + timer_offset;
        }
        public void TimerPause()
        {
            // The sync must come before clearing timer_base. Otherwise SyncTimer would return
            // early and the time since the last sync would be lost. A second pause changes
            // nothing, because SyncTimer returns at once and the offset is set to the same Timer
            // value.
            SyncTimer();
            timer_offset = Timer;
            timer_base = 0;//stop
        }
        public void TimerStop()
        {
            // The pause sends one last Timer update, then the reset brings the counter to zero and
            // leaves it stopped.
            TimerPause();//stop
            TimerReset();//reset
        }
        public void TimerReset()
        {
            // Clears both the stored offset and any run in progress, so calling this while running
            // also stops the timer.
            timer_offset = 0.0M;
            timer_base = 0;
            Timer = 0.0M;
        }
        #endregion
        #region operate
        /// <summary>
        /// Moves keyboard focus to the barcode text box in the XAML.
        /// </summary>
        public void FocusBarCode()
        {
            tbBarCode.Focus();
        }
        #endregion
        #region UiControl
        public static readonly DependencyProperty EnviEnableProperty = DependencyProperty.Register("EnviEnable", typeof(bool), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public bool EnviEnable
        {
            get { return (bool)GetValue(EnviEnableProperty); }
            set
            {
                // The equality check means an unchanged value sends no PropertyChanged. The same
                // pattern is used in every setter below.
                if (value == (bool)GetValue(EnviEnableProperty)) return;
                SetValue(EnviEnableProperty, value);
                NotifyPropertyChanged("EnviEnable");
            }
        }

        /// <summary>
        /// Raised with this control as the argument once a barcode of exactly 12 characters is set.
        /// </summary>
        public event Action<object> BarCodeKeyinFinished;
        public static readonly DependencyProperty BarCodeProperty = DependencyProperty.Register("BarCode", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        /// <summary>
        /// The C# name is BarCodeObject, but the registered and notified name is "BarCode". A value
        /// written with SetValue on BarCodeProperty, rather than through this setter, skips the
        /// length check below.
        /// </summary>
        public string BarCodeObject
        {
            get { return (string)GetValue(BarCodeProperty); }
            set
            {
                if (value == (string)GetValue(BarCodeProperty)) return;
                SetValue(BarCodeProperty, value);
                NotifyPropertyChanged("BarCode");
                // Example: setting "A1B2C3D4E5F6" (12 characters) fires the event, while 11 or 13
                // characters do not. Setting the same 12-character value twice fires only once,
                // because the equality check returns first.
                if (value != null && value.Length == 12 && BarCodeKeyinFinished != null)
                {
                    BarCodeKeyinFinished(this);
                }
            }
        }
        public static readonly DependencyProperty IsBarCodeEnableProperty = DependencyProperty.Register("IsBarCodeEnable", typeof(bool), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public bool IsBarCodeEnable
        {
            get { return (bool)GetValue(IsBarCodeEnableProperty); }
            set
            {
                if (value == (bool)GetValue(IsBarCodeEnableProperty)) return;
                SetValue(IsBarCodeEnableProperty, value);
                NotifyPropertyChanged("IsBarCodeEnable");
            }
        }
        public static readonly DependencyProperty IsBarCodeVisibleProperty = DependencyProperty.Register("IsBarCodeVisible", typeof(bool), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public bool IsBarCodeVisible
        {
            get { return (bool)GetValue(IsBarCodeVisibleProperty); }
            set
            {
                if (value == (bool)GetValue(IsBarCodeVisibleProperty)) return;
                SetValue(IsBarCodeVisibleProperty, value);
                NotifyPropertyChanged("IsBarCodeVisible");
            }
        }
        /// <summary>
        /// Starts as true. UiLock is a plain property rather than a dependency property, so
        /// bindings learn of changes only through PropertyChanged.
        /// </summary>
        bool _UiLock = true;
        public bool UiLock
        {
            get { return _UiLock; }
            set
            {
                if (value == _UiLock) return;
                _UiLock = value;
                NotifyPropertyChanged("UiLock");
            }
        }
        #endregion
        #region UiParameter
        /// <summary>
        /// Starts at the default value of MpState and is compared with == before being stored.
        /// </summary>
        public static readonly DependencyProperty MpStateProperty = DependencyProperty.Register("MpState", typeof(MpState), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public MpState MpState
        {
            get { return (MpState)GetValue(MpStateProperty); }
            set
            {
                if (value == (MpState)GetValue(MpStateProperty)) return;
                SetValue(MpStateProperty, value);
                NotifyPropertyChanged("MpState");
            }
        }
        public static readonly DependencyProperty TestItemProperty = DependencyProperty.Register("TestItem", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string TestItem
        {
            get { return (string)GetValue(TestItemProperty); }
            set
            {
                if (value == (string)GetValue(TestItemProperty)) return;
                SetValue(TestItemProperty, value);
                NotifyPropertyChanged("TestItem");
            }
        }
        /// <summary>
        /// The three address properties are registered as "BdAddr_L", "BdAddr_M" and "BdAddr_R",
        /// and those underscore names are what XAML bindings and PropertyChanged use.
        /// </summary>
        public static readonly DependencyProperty BdAddrLProperty = DependencyProperty.Register("BdAddr_L", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string BdAddrL
        {
            get { return (string)GetValue(BdAddrLProperty); }
            set
            {
                if (value == (string)GetValue(BdAddrLProperty)) return;
                SetValue(BdAddrLProperty, value);
                NotifyPropertyChanged("BdAddr_L");
            }
        }
        public static readonly DependencyProperty BdAddrMProperty = DependencyProperty.Register("BdAddr_M", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string BdAddrM
        {
            get { return (string)GetValue(BdAddrMProperty); }
            set
            {
                if (value == (string)GetValue(BdAddrMProperty)) return;
                SetValue(BdAddrMProperty, value);
                NotifyPropertyChanged("BdAddr_M");
            }
        }
        public static readonly DependencyProperty BdAddrRProperty = DependencyProperty.Register("BdAddr_R", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string BdAddrR
        {
            get { return (string)GetValue(BdAddrRProperty); }
            set
            {
                if (value == (string)GetValue(BdAddrRProperty)) return;
                SetValue(BdAddrRProperty, value);
                NotifyPropertyChanged("BdAddr_R");
            }
        }
        /// <summary>
        /// Nine result strings follow, numbered 1 to 3 and split by L, M and R, each registered and
        /// notified as "Result_n_X". All start as null.
        /// </summary>
        public static readonly DependencyProperty Result1LProperty = DependencyProperty.Register("Result_1_L", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result1L
        {
            get { return (string)GetValue(Result1LProperty); }
            set
            {
                if (value == (string)GetValue(Result1LProperty)) return;
                SetValue(Result1LProperty, value);
                NotifyPropertyChanged("Result_1_L");
            }
        }
        public static readonly DependencyProperty Result1MProperty = DependencyProperty.Register("Result_1_M", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result1M
        {
            get { return (string)GetValue(Result1MProperty); }
            set
            {
                if (value == (string)GetValue(Result1MProperty)) return;
                SetValue(Result1MProperty, value);
                NotifyPropertyChanged("Result_1_M");
            }
        }
        public static readonly DependencyProperty Result1RProperty = DependencyProperty.Register("Result_1_R", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result1R
        {
            get { return (string)GetValue(Result1RProperty); }
            set
            {
                if (value == (string)GetValue(Result1RProperty)) return;
                SetValue(Result1RProperty, value);
                NotifyPropertyChanged("Result_1_R");
            }
        }
        public static readonly DependencyProperty Result2LProperty = DependencyProperty.Register("Result_2_L", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result2L
        {
            get { return (string)GetValue(Result2LProperty); }
            set
            {
                if (value == (string)GetValue(Result2LProperty)) return;
                SetValue(Result2LProperty, value);
                NotifyPropertyChanged("Result_2_L");
            }
        }
        public static readonly DependencyProperty Result2MProperty = DependencyProperty.Register("Result_2_M", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result2M
        {
            get { return (string)GetValue(Result2MProperty); }
            set
            {
                if (value == (string)GetValue(Result2MProperty)) return;
                SetValue(Result2MProperty, value);
                NotifyPropertyChanged("Result_2_M");
            }
        }
        public static readonly DependencyProperty Result2RProperty = DependencyProperty.Register("Result_2_R", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result2R
        {
            get { return (string)GetValue(Result2RProperty); }
            set
            {
                if (value == (string)GetValue(Result2RProperty)) return;
                SetValue(Result2RProperty, value);
                NotifyPropertyChanged("Result_2_R");
            }
        }
        public static readonly DependencyProperty Result3LProperty = DependencyProperty.Register("Result_3_L", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result3L
        {
            get { return (string)GetValue(Result3LProperty); }
            set
            {
                if (value == (string)GetValue(Result3LProperty)) return;
                SetValue(Result3LProperty, value);
                NotifyPropertyChanged("Result_3_L");
            }
        }
        public static readonly DependencyProperty Result3MProperty = DependencyProperty.Register("Result_3_M", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result3M
        {
            get { return (string)GetValue(Result3MProperty); }
            set
            {
                if (value == (string)GetValue(Result3MProperty)) return;
                SetValue(Result3MProperty, value);
                NotifyPropertyChanged("Result_3_M");
            }
        }
        public static readonly DependencyProperty Result3RProperty = DependencyProperty.Register("Result_3_R", typeof(string), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public string Result3R
        {
            get { return (string)GetValue(Result3RProperty); }
            set
            {
                if (value == (string)GetValue(Result3RProperty)) return;
                SetValue(Result3RProperty, value);
                NotifyPropertyChanged("Result_3_R");
            }
        }
        /// <summary>
        /// DutCom and TcbCom are int dependency properties that start at 0.
        /// </summary>
        public static readonly DependencyProperty DutComProperty = DependencyProperty.Register("DutCom", typeof(int), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public int DutCom
        {
            get { return (int)GetValue(DutComProperty); }
            set
            {
                if (value == (int)GetValue(DutComProperty)) return;
                SetValue(DutComProperty, value);
                NotifyPropertyChanged("DutCom");
            }
        }
        public static readonly DependencyProperty TcbComProperty = DependencyProperty.Register("TcbCom", typeof(int), typeof(TestPairDongleCell), new UIPropertyMetadata());
        public int TcbCom
        {
            get { return (int)GetValue(TcbComProperty); }
            set
            {
                if (value == (int)GetValue(TcbComProperty)) return;
                SetValue(TcbComProperty, value);
                NotifyPropertyChanged("TcbCom");
            }
        }

        /// <summary>
        /// Elapsed seconds. Only SyncTimer, directly or through TimerPause, and TimerReset write
        /// it.
        /// </summary>
        decimal _Timer = 0.0M;
        public decimal Timer
        {
            get { return _Timer; }
            set
            {
                if (value == _Timer) return;
                _Timer = value;
                NotifyPropertyChanged("Timer");
            }
        }
        #endregion
        #region event
        /// <summary>
        /// Empties the box whenever it gains focus, so any partly typed barcode is discarded when
        /// focus returns.
        /// </summary>
        private void tbBarCode_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Text = "";
        }
        private void OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            int Code16;
            // Each typed text piece is parsed as hexadecimal, and pieces that fail are marked
            // handled so they never reach the box. Example: "7" and "c" pass, while "g" and "-"
            // are blocked. Pasted text does not go through this handler.
            e.Handled = (!int.TryParse(e.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out Code16));// HEXADECIMAL number
        }
        private void tbBarCode_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // In WPF a space typed into a TextBox may not raise PreviewTextInput, so space is also
            // blocked here. This covers both the plain key and a space handled by an input method
            // editor, reported through ImeProcessedKey.
            if(e.Key == System.Windows.Input.Key.Space || e.ImeProcessedKey == System.Windows.Input.Key.Space)
            {
                e.Handled = true;
            }
        }

        #endregion
    }
}
