namespace rensaRen.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Сведения о запущенных приложениях, которые блокируют установку обновлений
    /// </summary>
    internal class OpenedBlockAppsInfo
    {
        /// <summary>
        /// Запущен AutoCAD
        /// </summary>
        public bool IsAutocadOpen { get; set; }

        /// <summary>
        /// Запущен Revit
        /// </summary>
        public bool IsRevitOpen { get; set; }

        /// <summary>
        /// Запущена Renga
        /// </summary>
        public bool IsRengaOpen { get; set; }

        /// <summary>
        /// Запущен nanoCAD
        /// </summary>
        public bool IsNanocadOpen { get; set; }

        /// <summary>
        /// Запущено хотя бы одно из приложений
        /// </summary>
        public bool IsAnyOpen => IsAutocadOpen || IsRevitOpen || IsRengaOpen || IsNanocadOpen;

        /// <summary>
        /// Возвращает имена запущенных приложений через запятую для сообщений пользователю
        /// </summary>
        public string GetNames()
        {
            var names = new List<string>();
            if (IsAutocadOpen)
                names.Add("AutoCAD");
            if (IsRevitOpen)
                names.Add("Revit");
            if (IsRengaOpen)
                names.Add("Renga");
            if (IsNanocadOpen)
                names.Add("nanoCAD");

            return string.Join(", ", names);
        }
    }
}
