using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace rensaRen.Utils;

/// <summary>Методы расширения для работы с файлами</summary>
public static class FileUtil
{
    /// <summary>Конвертация массива байт в иконку приложения</summary>
    /// <param name="bytes">Массив байт</param>
    /// <returns>Объект иконки</returns>
    public static Icon BytesToIcon(this byte[] bytes)
    {
        using (var ms = new MemoryStream(bytes))
        {
            return new Icon(ms);
        }
    }

    /// <summary>Удаление файла с возможностью повторных попыток</summary>
    /// <param name="filePath">Путь к файлу</param>
    /// <param name="maxAttempts">Максимальное количество попыток (по умолчанию 5)</param>
    /// <param name="delayMs">Задержка между попытками в миллисекундах (по умолчанию 100)</param>
    /// <param name="throwOnFailure">Генерировать исключение при неудачной попытке</param>
    public static void DeleteFileWithRetry(
        string filePath,
        int maxAttempts = 5,
        int delayMs = 100,
        bool throwOnFailure = false)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException(@"Путь к файлу не может быть null или пустым", nameof(filePath));

        if (!File.Exists(filePath))
            return;

        Exception lastException = null;

        // Обработка повторных попыток
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                File.Delete(filePath);

                // Если успешно удалён, проверяем, он ли действительно удалён
                if (!File.Exists(filePath)) return;

                // Файл ещё ожидает удаления - ждём перед следующей попыткой
                if (attempt < maxAttempts) Thread.Sleep(delayMs);
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                // Сохраняем исключение и ждём перед следующей попыткой
                lastException = ex;
                Thread.Sleep(delayMs);
            }
            catch (Exception ex)
            {
                // На последней попытке
                lastException = ex;
            }
        }

        if (throwOnFailure)
        {
            throw new IOException(
                $"Не удалось удалить файл '{filePath}' после {maxAttempts} попыток", lastException);
        }
    }
}
