/*
 * One-way binding converter that upper-cases a value: an XmlElement gives its InnerText, null
 * passes through as null, and anything else gives its ToString(). ConvertBack throws, so a two-way
 * binding cannot write back through it.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Xml;

namespace rensaRen.UI
{
    internal class ToUpperConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ToUpper() without arguments uses the current culture, not the culture parameter
            // passed by the binding.
            if (value is XmlElement element)
                return element.InnerText.ToUpper();

            if (value == null)
                return null;

            return value.ToString().ToUpper();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
