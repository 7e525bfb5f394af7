using System;
using System.Globalization;
using System.Windows.Data;

namespace rensaRen.UI
{
    /// <summary>
    /// Maps false to full opacity (1.0) and true, null or any non-bool value to 0.24. It is one-way
    /// only: ConvertBack throws NotSupportedException.
    /// </summary>
    internal class BooleanToOpacityConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b && !b)
                return 1d;
            return 0.24;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
