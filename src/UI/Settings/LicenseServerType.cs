namespace rensaRen.UI.Settings
{
    /// <summary>
    /// Используемый сервер лицензий
    /// </summary>
    internal enum LicenseServerType
    {
        /// <summary>
        /// Сервер лицензий не используется
        /// </summary>
        None,

        /// <summary>
        /// Локальный сервер лицензий
        /// </summary>
        LAN,

        /// <summary>
        /// Веб-сервер лицензий
        /// </summary>
        Web
    }
}
