using System.Windows;

namespace rensaRen.UI
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        private void ProgressWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Размещаем окно в правом нижнем углу
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width - 5; // Отступ 5 пикселей от правого края
            Top = workArea.Bottom - Height - 5; // Отступ 5 пикселей от нижнего края
        }
    }
}
