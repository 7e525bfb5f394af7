namespace rensaRen.Updaters.UpdateItems
{
    using Enums;

    /// <summary>
    /// Данные плагина в элементе обновления, по которым находятся его пакет и файл
    /// </summary>
    public interface IPluginData
    {
        /// <summary>
        /// Имя плагина
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Версия плагина
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Продукт
        /// </summary>
        ProductFor ProductFor { get; }

        /// <summary>
        /// Версия продукта, для которой предназначен плагин
        /// </summary>
        string AvailProductExternalVersion { get; }
    }
}
