namespace rensaRen.Models
{
    using Infrastructure;

    /// <summary>
    /// Состояние оповещения о новостях одной категории в настройках
    /// </summary>
    internal class NewsItemNotificationState : ObservableObject
    {
        private bool _isChecked;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="NewsItemNotificationState"/>
        /// </summary>
        /// <param name="scopeId">Идентификатор категории новостей; -1 - все новости</param>
        /// <param name="name">Название категории</param>
        /// <param name="description">Описание категории</param>
        /// <param name="isChecked">Оповещать о новостях категории</param>
        public NewsItemNotificationState(int scopeId, string name, string description, bool isChecked)
        {
            ScopeId = scopeId;
            Name = name;
            Description = description;
            _isChecked = isChecked;
        }

        /// <summary>
        /// Идентификатор категории новостей; -1 - все новости
        /// </summary>
        public int ScopeId { get; }

        /// <summary>
        /// Название категории
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Описание категории
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Оповещать о новостях категории
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                OnPropertyChanged();
            }
        }
    }
}
