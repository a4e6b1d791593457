/*
 * Joins the first two bound values into one dotted string for display, so 2 and 5 give "2.5"; any
 * further values are ignored and converting back is unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace IxbeNia.MVVM
{
    public class VersionValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values[0].ToString() + "." + values[1].ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
