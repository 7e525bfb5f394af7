/*
 * Defines two attached properties for a watermark on any element: its text, which defaults to an
 * empty string, and its brush, which defaults to the system gray-text brush. Neither property has
 * a change callback, so nothing here draws a watermark; styles or templates that read these values
 * do the display.
 */
using System.Windows;
using System.Windows.Media;

namespace rensaRen.UI
{
    internal class Watermark
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty
            .RegisterAttached("Text", typeof(string), typeof(Watermark),
                new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// The default is the shared system brush, so every element without its own value uses that
        /// same brush instance.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty
            .RegisterAttached("Foreground", typeof(Brush), typeof(Watermark),
                new FrameworkPropertyMetadata(SystemColors.GrayTextBrush));

        // Метод установки значения для присоединённого свойства
        public static void SetText(DependencyObject element, string value)
        {
            element.SetValue(TextProperty, value);
        }

        // Метод получения значения присоединённого свойства
        public static string GetText(DependencyObject element)
        {
            return (string)element.GetValue(TextProperty);
        }

        // Метод установки значения для присоединённого свойства
        public static void SetForeground(DependencyObject element, Brush value)
        {
            element.SetValue(ForegroundProperty, value);
        }

        // Метод получения значения присоединённого свойства
        public static Brush GetForeground(DependencyObject element)
        {
            return (Brush)element.GetValue(ForegroundProperty);
        }
    }
}
