/*
 * Reports updater events to a web API as fire-and-forget calls. Each public method takes the file
 * version of the assembly that called it. It builds a record that adds the user name and the
 * license server settings kept in Variables, then hands it to an async sender. Failures at each
 * stage are caught, so a reporting error does not reach the caller.
 */
namespace rensaRen;

using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Enums;
using Utils;
using Web;
using Web.Dto;

/// <summary>
/// Статистика
/// </summary>
public static class Statistic
{
    /// <summary>
    /// Отправка статистики запуска Updater'а
    /// </summary>
    public static void SendUpdaterStarting()
    {
        try
        {
            // GetCallingAssembly is read here, inside the public method, so the version reported
            // is that of the code that called it, not this helper's.
            var version = GetVersion(Assembly.GetCallingAssembly());

            SendStatisticToDataBase(CreateStatisticDto(
                "Quavevex",
                version,
                string.Empty,
                string.Empty,
                Event.ComponentStart,
                string.Empty));
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Отправка статистики о том, что сборка не подписана
    /// </summary>
    public static void SendNotSignedStatistic()
    {
        try
        {
            var version = GetVersion(Assembly.GetCallingAssembly());

            SendStatisticToDataBase(CreateStatisticDto(
                "Cracked Version",
                version,
                string.Empty,
                string.Empty,
                Event.Other,
                string.Empty));
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Being async void, the caller resumes at the first incomplete await and never sees the
    /// result. That is why every exception from creating the client or sending is swallowed here.
    /// </summary>
    private static async void SendStatisticToDataBase(StatisticItemDto dto)
    {
        try
        {
            using var apiClient = await ApiClient.CreateClientAsync();
            await apiClient
                .AddStatistic(dto)
                .ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    private static StatisticItemDto CreateStatisticDto(
        string componentName,
        string componentVersion,
        string product,
        string productVersion,
        Event eventType,
        string subComponentName,
        string note = null)
    {
        // A null license server port is sent as 0 and a null note as an empty string. Other
        // Variables values pass through as they are.
        return new StatisticItemDto
        {
            ComponentName = componentName,
            ComponentVersion = componentVersion,
            Product = product,
            ProductVersion = productVersion,
            UserName = Environment.UserName,
            UserId = Variables.UserId,
            Event = eventType,
            SubComponentName = subComponentName,
            LocalLicenseServerPort = Variables.LocalLicenseServerPort ?? 0,
            LocalLicenseServerIpAddress = Variables.LocalLicenseServerIpAddress,
            WebLicenseServerGuid = Variables.WebLicenseServerGuid,
            WebLicenseServerUserEmail = Variables.WebLicenseServerUserEmail,
            IsServerLicenseIsLocal = Variables.IsLocalLicenseServerEnable,
            IsServerLicenseIsWeb = Variables.IsWebLicenseServerEnable,
            Note = note ?? string.Empty
        };
    }

    private static string GetVersion(this Assembly assembly)
    {
        try
        {
            // If the assembly has no usable file location, GetVersionInfo throws and the assembly
            // version from its name is used instead.
            return FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
        }
        catch
        {
            return assembly.GetName().Version.ToString();
        }
    }
}
