/*
 * Two one-way WPF converters: one formats a port number as a COM label, and the other picks a test
 * cell's brush from its MpState and an enable flag, using brushes supplied as properties.
 */
using Gardavex.Project.MpTool.UiSource;
using System;
using System.IO.Ports;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace Gardavex.Project.MpTool.ExtendMp
{
    public class ComNumberToStringConverter : IValueConverter
    {        
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-int input, including null, gives an empty string, and so does 0, so an unset
            // port shows nothing; 3 becomes "COM3".
            if (!(value is int))
                return "";

            if((int)value == 0)
                return "";

            return "COM" + value.ToString();

        }

        /// <summary>
        /// Both converters throw from ConvertBack, so their bindings must stay one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {            
            throw new NotSupportedException();
        }
    }

    public class StateToTestCellColor : IMultiValueConverter
    {
        public StateToTestCellColor()
        {
           
        }

        /// <summary>
        /// The brushes are plain properties, normally set where the converter is declared; one left
        /// unset is null, so that state draws no brush.
        /// </summary>
        private Brush _Disable;
        public Brush Disable
        {
            get { return _Disable; }
            set { _Disable = value; }
        }
        private Brush _Opening;
        public Brush Opening
        {
            get { return _Opening; }
            set { _Opening = value; }
        }
        private Brush _Running;
        public Brush Running
        {
            get { return _Running; }
            set { _Running = value; }
        }
        private Brush _Pass;
        public Brush Pass
        {
            get { return _Pass; }
            set { _Pass = value; }
        }
        private Brush _Fail;
        public Brush Fail
        {
            get { return _Fail; }
            set { _Fail = value; }
        }

        /// <summary>
        /// values[0] must be the MpState and values[1] the enable flag as a bool. A disabled cell
        /// gets Disable whatever its state; an enabled Running cell gets Running; any state outside
        /// the four cases gives null.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(values[0] is MpState))
                return null;

            if ((bool)values[1] == false)
                return Disable;

            switch ((MpState)values[0])
            {
                case MpState.Opening:
                    return Opening;
                case MpState.Running:
                    return Running;
                case MpState.Pass:
                    return Pass;
                case MpState.Fail:
                    return Fail;
                default:
                    return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {            
            throw new NotSupportedException();
        }
    }



    

}
