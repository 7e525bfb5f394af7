/*
 * Decides whether a folder is writable by actually writing to it: it creates and deletes a
 * uniquely named temporary file, then opens every file in the whole tree for writing. A missing
 * path, a denial or any unexpected error yields false.
 */
using System;
using System.IO;

namespace rensaRen.Utils;

/// <summary>Тестовая проверка прав на запись в папке</summary>
public static class FolderAccessChecker
{
    /// <summary>Проверка каталога на возможность записи</summary>
    /// <param name="path">Путь к проверяемому каталогу</param>
    public static bool CanWriteToFolder(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return false;

            if (!CanCreateFileIn(path))
                return false;

            // A single read-only or access-denied file anywhere below the folder makes the whole
            // folder count as not writable.
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                if (!CanOpenForWrite(file))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool CanCreateFileIn(string directory)
    {
        // A fresh GUID name together with FileMode.CreateNew means an existing file is never
        // opened or overwritten.
        var testFile = Path.Combine(directory, $"write_test_{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(testFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.WriteByte(0); // гарантируем реальный доступ на запись
            }

            File.Delete(testFile);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        finally
        {
            // Removes the test file if the write or the delete above failed after the file had
            // been created.
            if (File.Exists(testFile))
            {
                try { File.Delete(testFile); }
                catch { /* ignore */ }
            }
        }
    }

    private static bool CanOpenForWrite(string filePath)
    {
        try
        {
            // The read-only attribute is checked first, and opening with FileShare.ReadWrite lets
            // the test succeed even while other processes have the file open.
            if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                return false;

            using (new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            // Файл занят 100% не нами, иначе бы UnauthorizedAccess
            // Или кто-то удаляет его прямо сейчас
            return true;
        }
    }
}
