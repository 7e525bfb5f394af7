namespace rensaRen.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using Web;

    /// <summary>
    /// MessageBox for a network problem with ModPlus
    /// </summary>
    internal partial class NetworkProblemWindow
    {
        private const string LocalizationError = "Localization error";
        private readonly Exception _exception;
        private readonly string _additionalDetails;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkProblemWindow" /> class.
        /// </summary>
        /// <param name="exception">The exception to show details for.</param>
        /// <param name="additionalDetails">Extra context text to show in Notepad on link click.</param>
        public NetworkProblemWindow(Exception exception, string additionalDetails)
        {
            InitializeComponent();
            rensaRen.Language.SetLanguageProvider(Resources);
            _exception = exception;
            _additionalDetails = additionalDetails;
            LbTitle.Content = rensaRen.Language.GetPluginLocalName("AutoUpdater").ToUpper();
            TbHeader.Text = rensaRen.Language.GetItem("err19");

            NetworkErrorUtils.TryFind(exception, out var kind, out var matchedException);
            FillExplanation(kind);
            FillMessage(kind, matchedException ?? exception);

            var detailsLabel = GetApiItem("h3");

            var hasDetails = exception != null
                          || !string.IsNullOrWhiteSpace(additionalDetails);
            TbDetailsLink.Visibility = hasDetails && detailsLabel != null
                ? Visibility.Visible
                : Visibility.Collapsed;
            RunDetailsLink.Text = detailsLabel;
        }

        /// <summary>
        /// Builds the "Possible reason" and "Solutions" blocks for the given problem kind: the
        /// cause <c>ke9</c> with solutions <c>ke11</c>, <c>ke12</c>, <c>ke7</c>, <c>ke8</c> for an
        /// HTML error page reply, or the cause <c>ke6</c> with solutions <c>ke7</c>, <c>ke12</c>,
        /// <c>ke8</c> for other network errors.
        /// </summary>
        /// <param name="kind">The kind of the problem.</param>
        private void FillExplanation(NetworkProblemKind kind)
        {
            string causeKey;
            string[] solutionKeys;
            if (kind == NetworkProblemKind.HtmlResponse)
            {
                causeKey = "ke9";
                solutionKeys =
                [
                    "ke11",
                    "ke12",
                    "ke7",
                    "ke8",
                ];
            }
            else
            {
                causeKey = "ke6";
                solutionKeys =
                [
                    "ke7",
                    "ke12",
                    "ke8",
                ];
            }

            var causeHeader = GetApiItem("ke1");
            var causeText = GetApiItem(causeKey);
            TbCauseHeader.Text = causeHeader;
            TbCause.Text = causeText;
            StkCause.Visibility = causeHeader != null && causeText != null
                ? Visibility.Visible
                : Visibility.Collapsed;

            var solutionsHeader = GetApiItem("ke2");
            var solutions = solutionKeys.Select(GetApiItem).Where(s => s != null).ToList();
            TbSolutionsHeader.Text = solutionsHeader;
            IcSolutions.ItemsSource = solutions
                .Select((s, i) => new Tuple<string, string>($"{i + 1}.", s))
                .ToList();
            StkSolutions.Visibility = solutionsHeader != null && solutions.Any()
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the technical message block. An HTML response problem uses the localized
        /// "HTML response" text (<c>ke10</c>), others the exception chain message; the block is
        /// hidden when there is nothing to show.
        /// </summary>
        /// <param name="kind">The kind of the problem.</param>
        /// <param name="exception">The exception whose message should be shown, if any.</param>
        private void FillMessage(NetworkProblemKind kind, Exception exception)
        {
            string technicalMessage = null;
            if (exception != null)
            {
                technicalMessage = kind == NetworkProblemKind.HtmlResponse
                    ? GetApiItem("ke10")
                    : NetworkErrorUtils.GetExceptionChainMessage(exception);
            }

            TbMessageHeader.Text = GetApiItem("h2") ?? string.Empty;
            TbMessage.Text = technicalMessage;
            BdMessage.Visibility = string.IsNullOrWhiteSpace(technicalMessage)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Gets the translation of the given API localization item, or <c>null</c> when it is
        /// missing (the API returns a localization-error message instead).
        /// </summary>
        /// <param name="key">The localization item key.</param>
        /// <returns>The translated text, or <c>null</c>.</returns>
        private static string GetApiItem(string key)
        {
            var value = rensaRen.Language.GetLanleTroApiItem(key);
            return string.IsNullOrWhiteSpace(value) || value == LocalizationError ? null : value;
        }

        private void NetworkProblemWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            LocalLogger.Add("[NETWORKPROBLEM] Window opened");
        }

        private void NetworkProblemWindow_OnClosed(object sender, System.EventArgs e)
        {
            LocalLogger.Add("[NETWORKPROBLEM] Window closed");
        }

        /// <summary>
        /// Opens the exception chain and any additional details in Notepad for diagnostics.
        /// </summary>
        /// <param name="sender"><see cref="object" />.</param>
        /// <param name="e"><see cref="RoutedEventArgs" />.</param>
        private void DetailsLink_OnClick(object sender, RoutedEventArgs e)
        {
            var details = new List<string>();
            if (_exception != null)
            {
                details.Add(_exception.ToString());
            }

            if (!string.IsNullOrWhiteSpace(_additionalDetails))
            {
                details.Add(_additionalDetails);
            }

            NotificationService.ShowTextWithNotepad(string.Join(System.Environment.NewLine + System.Environment.NewLine, details));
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
