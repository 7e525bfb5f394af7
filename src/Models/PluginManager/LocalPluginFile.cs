namespace rensaRen.Models.PluginManager
{
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Информация о локальном файле с плагином
    /// </summary>
    public class LocalPluginFile
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="LocalPluginFile"/>
        /// </summary>
        /// <param name="file">Путь к файлу плагина</param>
        public LocalPluginFile(string file)
        {
            File = file;
            var fileName = Path.GetFileNameWithoutExtension(file);

            string[] fileParts = fileName.Split('_');

            if (fileParts.Length == 2)
            {
                Name = fileParts[0];
                ProductVersion = fileParts[1];
            }
            else
            {
                Name = fileName;
                ProductVersion = string.Empty;
            }

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(file);

            if (!System.Version.TryParse(fileVersionInfo.FileVersion, out System.Version version) &&
                !System.Version.TryParse(fileVersionInfo.ProductVersion, out version))
            {
                Version = new System.Version(0, 0, 0, 1);
            }
            else
            {
                Version = version;
            }

            ProductName = fileVersionInfo.ProductName;
        }

        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; }
        
        /// <summary>
        /// Версия продукта
        /// </summary>
        public string ProductVersion { get; }

        /// <summary>
        /// Путь к файлу
        /// </summary>
        public string File { get; }
        
        /// <summary>
        /// Название продукта
        /// </summary>
        public string ProductName { get; }
        
        /// <summary>
        /// Версия
        /// </summary>
        public System.Version Version { get; }
    }
}
