namespace rensaRen.Utils
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Threading.Tasks;

    /// <summary>
    /// Распаковка mpif-файла (zip-архива) из потока
    /// </summary>
    internal class ZipReader
    {
        private readonly Stream _stream;

        /// <summary>
        /// Создает распаковщик. Поток не закрывается: им владеет вызывающий код
        /// </summary>
        /// <param name="stream">Поток zip-архива</param>
        public ZipReader(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Распаковывает архив в каталог с сохранением структуры папок, файлы перезаписываются
        /// </summary>
        /// <param name="directory">Каталог, в который производится распаковка</param>
        /// <param name="skipExceptions">Пропускать файлы, которые не удалось записать (кроме отказа в доступе)</param>
        public async Task ExtractToDirectory(string directory, bool skipExceptions)
        {
            using (var archive = new ZipArchive(_stream, ZipArchiveMode.Read, true))
            {
                foreach (var entry in archive.Entries)
                {
                    var path = Path.Combine(directory, entry.FullName);
                    try
                    {
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(path);
                            continue;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var source = entry.Open())
                        using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await source.CopyToAsync(target);
                        }
                    }
                    catch (Exception exception) when (skipExceptions && exception is not UnauthorizedAccessException)
                    {
                        LocalLogger.Add($"Unpack: file skipped {entry.FullName}: {exception.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Проверяет, что процедура сжатия Deflate работает в системе
        /// </summary>
        public static bool IsDeflateAvailable()
        {
            try
            {
                using (var memory = new MemoryStream())
                {
                    using (var deflate = new DeflateStream(memory, CompressionMode.Compress, true))
                        deflate.WriteByte(1);

                    memory.Position = 0;
                    using (var inflate = new DeflateStream(memory, CompressionMode.Decompress))
                        return inflate.ReadByte() == 1;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
