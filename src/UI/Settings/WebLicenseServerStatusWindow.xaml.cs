using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace rensaRen.UI.Settings
{
    /// <summary>
    /// Состояние веб-сервера лицензий
    /// </summary>
    public partial class WebLicenseServerStatusWindow
    {
        private readonly ObservableCollection<Tuple<string, string, Brush>> _statuses =
            new ObservableCollection<Tuple<string, string, Brush>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="WebLicenseServerStatusWindow"/> class.
        /// </summary>
        public WebLicenseServerStatusWindow()
        {
            InitializeComponent();
            Title = rensaRen.Language.GetItem("s4");
            LbTitle.Content = Title;
            IcStatuses.ItemsSource = _statuses;
        }

        /// <summary>
        /// Добавить строку состояния
        /// </summary>
        /// <param name="header">Что проверено</param>
        /// <param name="status">Результат проверки</param>
        /// <param name="isOk">Результат положительный</param>
        public void AddStatus(string header, string status, bool isOk)
        {
            _statuses.Add(new Tuple<string, string, Brush>(header, status, isOk ? Brushes.Green : Brushes.Red));
        }

        /// <summary>
        /// Сервер лицензий не найден
        /// </summary>
        /// <param name="message">Сообщение</param>
        public void SetNoServer(string message)
        {
            TbNoServer.Text = message;
            TbNoServer.Visibility = Visibility.Visible;
        }

        private void Border_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void BtClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
