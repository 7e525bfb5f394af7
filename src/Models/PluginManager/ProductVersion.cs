namespace rensaRen.Models.PluginManager
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Версия продукта со списком ее плагинов, либо запись "Все версии", объединяющая несколько версий
    /// </summary>
    internal class ProductVersion
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ProductVersion"/>
        /// </summary>
        /// <param name="name">Версия продукта</param>
        public ProductVersion(string name)
        {
            Name = name;
            Plugins = new ObservableCollection<Plugin>();
            AggregatedVersions = new List<ProductVersion>();
        }

        /// <summary>
        /// Версия продукта
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Плагины версии
        /// </summary>
        public ObservableCollection<Plugin> Plugins { get; }

        /// <summary>
        /// Запись "Все версии"
        /// </summary>
        public bool IsAll { get; private set; }

        /// <summary>
        /// Версии, которые объединяет запись "Все версии"
        /// </summary>
        public IReadOnlyList<ProductVersion> AggregatedVersions { get; private set; }

        /// <summary>
        /// Список плагинов заполнен
        /// </summary>
        public bool IsFilled { get; set; }

        /// <summary>
        /// Создает запись "Все версии" для заданных версий продукта
        /// </summary>
        /// <param name="versions">Версии продукта</param>
        public static ProductVersion CreateAllVersions(List<ProductVersion> versions)
        {
            return new ProductVersion(Language.GetCommonItem("all"))
            {
                IsAll = true,
                AggregatedVersions = versions
            };
        }
    }
}
