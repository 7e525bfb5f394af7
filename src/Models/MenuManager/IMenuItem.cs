namespace rensaRen.Models.MenuManager
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Элемент дерева меню: группа, обертка (StackedPanel) или плагин
    /// </summary>
    internal interface IMenuItem
    {
        /// <summary>
        /// Дочерние элементы
        /// </summary>
        ObservableCollection<IMenuItem> Items { get; }

        /// <summary>
        /// Родительский элемент; null у группы и у плагина, который не находится в меню
        /// </summary>
        IMenuItem ParentMenuItem { get; set; }
    }
}
