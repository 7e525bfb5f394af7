namespace rensaRen.Models.MenuManager
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Обертка в группе меню: до трех плагинов с маленькими кнопками друг под другом
    /// </summary>
    internal class StackedPanel : IMenuItem
    {
        /// <inheritdoc />
        public ObservableCollection<IMenuItem> Items { get; } = new ObservableCollection<IMenuItem>();

        /// <inheritdoc />
        public IMenuItem ParentMenuItem { get; set; }
    }
}
