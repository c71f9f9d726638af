/*
 * Window-wide flags that a tool window shares with its stations. Each setter stores the value and
 * raises PropertyChanged with the property's name, even when the value has not changed. Turning
 * off IsStressTestEnable also clears IsStressTest, which raises a second notification.
 */
using System.ComponentModel;

namespace Gardavex.Project.MpTool
{
    /// <summary>
    /// Window-wide state shared by a tool window and all its stations.
    /// </summary>
    public class UiBindingData : INotifyPropertyChanged
    {
        private bool _IsRunning;
        public bool IsRunning
        {
            get { return _IsRunning; }
            // Every set notifies, so bound controls refresh even when the same value is written
            // again.
            set { _IsRunning = value; NotifyPropertyChanged("IsRunning"); }
        }

        private bool _IsStressTestEnable;
        public bool IsStressTestEnable
        {
            get { return _IsStressTestEnable; }
            set
            {
                // The enable flag's notification fires before the cascade below, so listeners see
                // IsStressTestEnable false first and IsStressTest false after.
                _IsStressTestEnable = value;
                NotifyPropertyChanged("IsStressTestEnable");
                // Logging out turns a running stress test off.
                if (!value)
                {
                    IsStressTest = false;
                }
            }
        }

        private bool _IsStressTest;
        public bool IsStressTest
        {
            get { return _IsStressTest; }
            set { _IsStressTest = value; NotifyPropertyChanged("IsStressTest"); }
        }

        /// <summary>
        /// Pause between two stress-test runs, in milliseconds.
        /// </summary>
        private double _StressTestInterval = 1000;
        public double StressTestInterval
        {
            get { return _StressTestInterval; }
            set { _StressTestInterval = value; NotifyPropertyChanged("StressTestInterval"); }
        }

        private bool _IsSettingEnable;
        public bool IsSettingEnable
        {
            get { return _IsSettingEnable; }
            set { _IsSettingEnable = value; NotifyPropertyChanged("IsSettingEnable"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
