namespace rensaRen.UI.Settings
{
    using System.Windows.Media;

    /// <summary>
    /// Цветовая тема окон плагинов
    /// </summary>
    internal class Theme
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Theme"/>
        /// </summary>
        /// <param name="name">Имя темы; сохраняется в настройках</param>
        /// <param name="displayName">Отображаемое имя</param>
        /// <param name="accentColor">Основной цвет</param>
        /// <param name="backgroundColor">Цвет фона окна; по его яркости тема относится к темным или светлым</param>
        /// <param name="borderColor">Цвет рамок</param>
        /// <param name="panelColor">Цвет панелей</param>
        /// <param name="disabledColor">Цвет недоступных элементов</param>
        /// <param name="controlColor">Цвет фона элементов управления</param>
        /// <param name="textColor">Цвет текста</param>
        public Theme(
            string name,
            string displayName,
            string accentColor,
            string backgroundColor,
            string borderColor,
            string panelColor,
            string disabledColor,
            string controlColor,
            string textColor)
        {
            Name = name;
            DisplayName = displayName;
            var background = (Color)ColorConverter.ConvertFromString(backgroundColor);
            IsDark = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B < 128;
        }

        /// <summary>
        /// Имя темы
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Темная тема
        /// </summary>
        public bool IsDark { get; }
    }
}
