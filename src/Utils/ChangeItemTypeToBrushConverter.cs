/*
 * Maps a change type string to a brush for display, in one direction only.
 */
namespace rensaRen.Utils
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Converter a type info to brush for story items
    /// </summary>
    public class ChangeItemTypeToBrushConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is exact and case-sensitive. A non-string value, or unrecognized text such
            // as "fix", is returned unchanged instead of a brush.
            if (value is string tVal)
            {
                switch (tVal)
                {
                    case "New":
                        {
                            // A new brush is created on every call. The null-forgiving operator
                            // only silences nullable analysis; ConvertFromString is given fixed
                            // color strings.
                            return new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#4FAF4F")!);
                        }

                    case "Fix":
                        {
                            return new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#EE6C5A")!);
                        }

                    case "Improved":
                        {
                            return new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#2295F2")!);
                        }

                    case "Release":
                        {
                            return new SolidColorBrush(Colors.BlueViolet);
                        }
                }
            }

            return value;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws, because the converter supports binding only from source to target.
            throw new NotImplementedException();
        }
    }
}
