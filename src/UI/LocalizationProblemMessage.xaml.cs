/*
 * Shows a dialog warning that localization files are missing and could not be downloaded, and
 * offers a link to a download page. The constructor and the click handler each pick the language
 * separately. Each checks whether the installed operating-system UI culture name is in the Russian
 * web-language list and falls back to English for every other culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace rensaRen.UI
{
    /// <summary>
    /// Interaction logic for LocalizationProblemMessage.xaml
    /// </summary>
    public partial class LocalizationProblemMessage
    {
        public LocalizationProblemMessage()
        {
            InitializeComponent();

            // The installed UI culture comes from the operating system, not the current thread
            // culture, so the dialog language ignores any culture set inside the app.
            if (rensaRen.Language.RusWebLanguages.Contains(CultureInfo.InstalledUICulture.Name))
            {
                Title = "Модуль автообновлений";
                TbMainMessage.Text = "Внимание! " +
                                     "Не найдены файлы локализации и " +
                                     "не удалось скачать актуальные файлы локализации. " +
                                     "Возможно отсутствует доступ к сети internet или доступ осуществляется через прокси." +
                                     Environment.NewLine +
                                     "Загрузка приложения LanleTro будет прекращена!" + Environment.NewLine +
                                     "Вы можете скачать актуальные файлы локализации по ссылке";
                TbHyperlinkMessage.Text = "https://product.example/ru/localization";
            }
            else
            {
                Title = "Autoupdate module";
                TbMainMessage.Text = "Attention! " +
                                     "Localization files were not found and " +
                                     "actual localization files could not be downloaded. " +
                                     "You may not be able to access the internet, or you may be using a proxy." +
                                     Environment.NewLine +
                                     "Loading LanleTro app will be terminated!" + Environment.NewLine +
                                     "You can download the most recent localization files on the link";
                TbHyperlinkMessage.Text = "https://product.example/en/localization";
            }
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // This repeats the constructor's culture test rather than reading the displayed link
            // text, so the opened page matches the shown language only while both branches keep
            // the same addresses.
            Process.Start(rensaRen.Language.RusWebLanguages.Contains(CultureInfo.InstalledUICulture.Name)
                ? "https://product.example/ru/localization"
                : "https://product.example/en/localization");
        }
    }
}
