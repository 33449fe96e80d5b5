using System;
using System.Globalization;
using System.Windows.Data;

namespace Welnodex.V16.Windows.TimerListUI.Helper
{
    public class MultiValueConverter : IMultiValueConverter
    {
            /// <summary>
            /// Hands the bound values on as one object array, e.g. the chosen item and the hosting
            /// ChildWindow for the commands that take both.
            /// </summary>
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                return values.Clone();
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
    }
}
