namespace rensaRen.Models.MenuManager
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Группа (панель) меню
    /// </summary>
    internal class MenuGroup : IMenuItem
    {
        /// <summary>
        /// Имя группы
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Переключаемое меню Revit, в котором находится группа
        /// </summary>
        public SwitchableMenuItem SwitchableMenuItem { get; set; }

        /// <summary>
        /// Показывать выбор переключаемого меню (только для Revit)
        /// </summary>
        public bool IsVisibleSwitchableMenuSelection { get; set; }

        /// <inheritdoc />
        public ObservableCollection<IMenuItem> Items { get; } = new ObservableCollection<IMenuItem>();

        /// <inheritdoc />
        public IMenuItem ParentMenuItem { get; set; }
    }
}
