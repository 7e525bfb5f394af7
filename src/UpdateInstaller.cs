namespace rensaRen;

using System;
using System.IO;
using System.Threading.Tasks;
using Utils;
using Updaters.UpdateItems;

/// <summary>
/// Помощник установки обновлений (распаковка)
/// </summary>
internal class UpdateInstaller
{
    /// <summary>
    /// Устанавливает обновление из файла
    /// </summary>
    /// <param name="updateItem">Элемент обновления</param>
    /// <param name="skipExceptionsWhenUnpack">Признак того, что следует пропускать исключения при распаковке</param>
    /// <param name="directory">Каталог, в который производится распаковка</param>
    /// <param name="exceptionAdditionalInfo">Доп. информация для отправки в случае ошибки</param>
    /// <returns>Значение Истина, если обновление успешно установлено</returns>
    public static async Task<bool> InstallMpif(BaseUpdateItem updateItem, bool skipExceptionsWhenUnpack, string directory, string exceptionAdditionalInfo)
    {
        // Проверяем, что Stream установлен
        if (updateItem.HasStream())
            return await InstallMpif(updateItem.Stream, skipExceptionsWhenUnpack, directory, exceptionAdditionalInfo);
        
        ErrorsLogger.AddException(
            new Exception($"Invalid Stream of UpdateItem {updateItem.Name} {updateItem.Version}"),
            null);
        LocalLogger.Add($"ERROR: invalid stream for update item {updateItem.Name} {updateItem.Version}");
        return false;
    }

    /// <summary>
    /// Производит распаковку (установку) mpif-файла обновления.
    /// <para>Делается до трех попыток с паузой между ними</para></summary>
    /// <param name="stream">Поток, представляющий собой файл обновления</param>
    /// <param name="skipExceptionsWhenUnpack">Признак того, что следует пропускать исключения при распаковке</param>
    /// <param name="directory">Каталог, в который производится распаковка</param>
    /// <param name="exceptionAdditionalInfo">Доп. информация для отправки в случае ошибки</param>
    /// <returns>Значение Истина, если установка завершена успешно, в противном случае, Ложь</returns>
    public static async Task<bool> InstallMpif(Stream stream, bool skipExceptionsWhenUnpack, string directory, string exceptionAdditionalInfo)
    {
        var tryCount = 0;
        Exception lastException = null;
        Exception firstException = null;
        var streamLength = stream.Length;

        LocalLogger.Add($"Unpacking started ({exceptionAdditionalInfo}; stream length: {streamLength})");

        while (tryCount < 3)
        {
            tryCount++;
            try
            {
                stream.Position = 0;
                await new ZipReader(stream).ExtractToDirectory(
                    string.IsNullOrEmpty(directory) ? UpdaterSettings.CurDir : directory,
                    skipExceptionsWhenUnpack);
                LocalLogger.Add($"Unpacked successfully ({exceptionAdditionalInfo})");
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // При отказе в доступе повторные попытки не делаются, доступ к каталогу считается закрытым
                LocalLogger.Add($"Unpack failed: access denied to a file (ACL stricter than folder). ModPlus folder access disabled. ({exceptionAdditionalInfo})");
                UpdaterHelpers.HasAccessToModPlusFolder = false;
                return false;
            }
            catch (IOException ioEx)
            {
                // Если процедура сжатия недоступна в системе, повторные попытки бессмысленны
                if (!ZipReader.IsDeflateAvailable())
                {
                    LocalLogger.Add($"ERROR: compression routine is not available in the system, unpacking is impossible ({exceptionAdditionalInfo}): {ioEx.Message}");
                    ErrorsLogger.AddUserError(Language.GetItem("err13"));
                    return false;
                }

                LocalLogger.Add($"IO error during unpack (attempt {tryCount}/3), will retry: {ioEx.Message}");
                lastException = null;
                await Task.Delay(2000);
            }
            catch (InvalidDataException dataEx)
            {
                LocalLogger.Add($"Corrupted archive during unpack (attempt {tryCount}/3), will retry: {dataEx.Message}");
                lastException = null;
                await Task.Delay(2000);
            }
            catch (Exception ex)
            {
                LocalLogger.Add($"Unexpected error during unpack (attempt {tryCount}/3), will retry: {ex}");
                lastException = ex;
                firstException ??= ex;
                await Task.Delay(2000);
            }
        }

        lastException ??= firstException;
        if (lastException is not null)
        {
            LocalLogger.Add(
                $"ERROR: unpack failed after {tryCount} attempts ({exceptionAdditionalInfo}): {lastException.Message}");
            var firstAttemptInfo = ReferenceEquals(firstException, lastException)
                ? string.Empty
                : $"{Environment.NewLine}{Environment.NewLine}Первая из {tryCount} попыток упала иначе: {firstException?.Message}";
            ErrorsLogger.AddException(
                new Exception($"Ошибка при распаковке: {lastException.Message}{firstAttemptInfo}{Environment.NewLine}" +
                              $"{Environment.NewLine}Stream length: {streamLength}{Environment.NewLine}" +
                              $"{Environment.NewLine}{exceptionAdditionalInfo}{Environment.NewLine}" +
                              $"{Environment.NewLine}{lastException.StackTrace}"),
                null);
        }
        else
        {
            LocalLogger.Add(
                $"ERROR: unpack failed after {tryCount} attempts, no exception captured (likely IO error or corrupted archive) ({exceptionAdditionalInfo})");
        }

        return false;
    }
}
