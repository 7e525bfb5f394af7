namespace rensaRen.Models
{
    using System;
    using System.Collections.Generic;
    using Enums;
    using Infrastructure;

    /// <summary>
    /// Строка окна информации о компонентах: компонент или плагин с установленной и доступной версиями
    /// </summary>
    public class ComponentInfoItem : ObservableObject
    {
        private Version _remoteVersion;
        private bool _isVisible = true;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ComponentInfoItem"/>
        /// </summary>
        /// <param name="name">Имя компонента</param>
        /// <param name="localName">Отображаемое имя</param>
        /// <param name="version">Установленная версия или null, если компонент не установлен</param>
        public ComponentInfoItem(string name, string localName, Version version)
        {
            Name = name;
            LocalName = localName;
            Version = version;
            ProductVersions = new List<string>();
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ComponentInfoItem"/> для плагина
        /// </summary>
        /// <param name="name">Имя плагина</param>
        /// <param name="localName">Отображаемое имя</param>
        /// <param name="version">Установленная версия или null, если плагин не установлен</param>
        /// <param name="productFor">Продукт плагина</param>
        public ComponentInfoItem(string name, string localName, Version version, ProductFor productFor)
            : this(name, localName, version)
        {
            ProductFor = productFor;
        }

        /// <summary>
        /// Имя компонента
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Отображаемое имя, заданное при создании
        /// </summary>
        public string LocalName { get; }

        /// <summary>
        /// Заголовок строки: отображаемое имя и, для плагина, версии продукта через запятую
        /// </summary>
        public string Title => ProductVersions.Count == 0
            ? LocalName
            : $"{LocalName} ({string.Join(", ", ProductVersions)})";

        /// <summary>
        /// Установленная версия
        /// </summary>
        public Version Version { get; }

        /// <summary>
        /// Версия на сервере
        /// </summary>
        public Version RemoteVersion
        {
            get => _remoteVersion;
            set
            {
                if (Equals(_remoteVersion, value))
                    return;
                _remoteVersion = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsVisibleVersionAlert));
            }
        }

        /// <summary>
        /// Продукт плагина
        /// </summary>
        public ProductFor ProductFor { get; }

        /// <summary>
        /// Версии продукта, для которых есть плагин
        /// </summary>
        public List<string> ProductVersions { get; }

        /// <summary>
        /// Плагин не опубликован на сервере (найден только локальный файл)
        /// </summary>
        public bool NotPublished { get; set; }

        /// <summary>
        /// Установленная версия старше версии на сервере
        /// </summary>
        public bool IsVisibleVersionAlert => Version != null && RemoteVersion != null && Version < RemoteVersion;

        /// <summary>
        /// Строка видна (проходит фильтр поиска)
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                OnPropertyChanged();
            }
        }
    }
}
