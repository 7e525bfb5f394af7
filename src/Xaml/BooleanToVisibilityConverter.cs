/*
 * Maps a bool to one of two configurable Visibility values for WPF bindings, maps those values
 * back to bool, and passes any other value through unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace rensaRen.Xaml
{
    /// <summary>
    /// Конвертер для отображения окна в зависимости от переменной
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Left unset, this is Visibility.Visible, the enum's default value, so by default true
        /// shows the element and false collapses it.
        /// </summary>
        public Visibility TrueVisibility { get; set; }
        public Visibility FalseVisibility { get; set; } = Visibility.Collapsed;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                bool boolValue = (bool)value;
                return boolValue ? TrueVisibility : FalseVisibility;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility)
            {
                Visibility visibility = (Visibility)value;
                // Checked before FalseVisibility, so if both properties hold the same value the
                // result is true; a value matching neither, such as Hidden with the defaults, is
                // returned as is.
                if (visibility == TrueVisibility)
                    return true;

                if (visibility == FalseVisibility)
                    return false;
            }

            return value;
        }
    }
}
