/*
 * Turns a bound double into that value minus 50, for one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Welnodex.V16.Windows.TimerListUI.Helper
{
    public class SubstractConverter : IValueConverter
    {    
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The value must be a boxed double or the cast throws; for example 300.0 becomes
                // 250.0.
                return (double)value - 50.0;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
    }
}
