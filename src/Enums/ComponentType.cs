namespace rensaRen.Enums
{
    /// <summary>
    /// Тип компонента, который сервер отдает в списке компонентов
    /// </summary>
    public enum ComponentType
    {
        /// <summary>
        /// Неизвестный тип: значение, которого нет в этом перечислении. Такие компоненты отбрасываются
        /// </summary>
        Unknown,

        /// <summary>
        /// Конфигуратор
        /// </summary>
        Configurator,

        /// <summary>
        /// Модуль автообновления
        /// </summary>
        AutoUpdater,

        /// <summary>
        /// Библиотеки расширения для AutoCAD
        /// </summary>
        ExtAutocadDlls,

        /// <summary>
        /// Библиотеки расширения для Revit
        /// </summary>
        ExtRevitDlls,

        /// <summary>
        /// Библиотеки расширения для Renga
        /// </summary>
        ExtRengaDlls,

        /// <summary>
        /// Библиотеки расширения для nanoCAD
        /// </summary>
        ExtNanocadDlls,

        /// <summary>
        /// Общие файлы расширений
        /// </summary>
        ExtGeneralFiles,

        /// <summary>
        /// Данные
        /// </summary>
        Data,

        /// <summary>
        /// База dwg
        /// </summary>
        DwgBase
    }
}
