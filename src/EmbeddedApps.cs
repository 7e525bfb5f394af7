namespace rensaRen;

using System.Text;
using Properties;

/// <summary>
/// Вспомогательные программы, встроенные в ресурсы, для записи на диск
/// </summary>
internal static class EmbeddedApps
{
    /// <summary>
    /// Программа учетной записи пользователя
    /// </summary>
    public static byte[] UserAccountExe => Resources.LanleTro_User_Account;

    /// <summary>
    /// Файл конфигурации программы учетной записи пользователя
    /// </summary>
    public static byte[] UserAccountConfig => Resources.LanleTro_User_Account_exe_config;

    /// <summary>
    /// Программа связи с Renga
    /// </summary>
    public static byte[] RengaConnectorExe => Resources.LanleTro_Renga_Connector_exe;

    /// <summary>
    /// Файл конфигурации программы связи с Renga
    /// </summary>
    public static byte[] RengaConnectorConfig => Resources.LanleTro_Renga_Connector_exe_config;

    /// <summary>
    /// Помощник обновления
    /// </summary>
    public static byte[] UpdHelperExe => Resources.updHelper_exe;

    /// <summary>
    /// Файл конфигурации помощника обновления. В ресурсах он строкой, записан в UTF-8 (так объявлено в самом файле)
    /// </summary>
    public static byte[] UpdHelperConfig => Encoding.UTF8.GetBytes(Resources.updHelper_exe_config);
}
