namespace rensaRen.Models.PluginManager
{
    using System.Collections.ObjectModel;
    using Enums;
    using Infrastructure;
    using MenuManager;

    /// <summary>
    /// Продукт в менеджере плагинов и в менеджере меню
    /// </summary>
    internal class Product : ObservableObject
    {
        private bool _isMenuSetByOrganizationSettings;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Product"/>
        /// </summary>
        /// <param name="productFor">Продукт</param>
        public Product(ProductFor productFor)
        {
            ProductFor = productFor;
            Versions = new ObservableCollection<ProductVersion>();
            Menu = new ObservableCollection<MenuGroup>();
            Menu.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmptyMenu));
            NotInMenuPlugins = new ObservableCollection<Plugin>();
        }

        /// <summary>
        /// Продукт
        /// </summary>
        public ProductFor ProductFor { get; }

        /// <summary>
        /// Имя продукта
        /// </summary>
        public string Name => ProductFor.ToString();

        /// <summary>
        /// Установленные версии продукта
        /// </summary>
        public ObservableCollection<ProductVersion> Versions { get; }

        /// <summary>
        /// Группы меню
        /// </summary>
        public ObservableCollection<MenuGroup> Menu { get; }

        /// <summary>
        /// Меню пустое
        /// </summary>
        public bool IsEmptyMenu => Menu.Count == 0;

        /// <summary>
        /// Плагины, которых нет в меню
        /// </summary>
        public ObservableCollection<Plugin> NotInMenuPlugins { get; }

        /// <summary>
        /// Меню задано настройками организации и не редактируется
        /// </summary>
        public bool IsMenuSetByOrganizationSettings
        {
            get => _isMenuSetByOrganizationSettings;
            set
            {
                if (_isMenuSetByOrganizationSettings == value)
                    return;
                _isMenuSetByOrganizationSettings = value;
                OnPropertyChanged();
            }
        }
    }
}
