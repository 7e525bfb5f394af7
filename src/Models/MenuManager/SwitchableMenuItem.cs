namespace rensaRen.Models.MenuManager
{
    /// <summary>
    /// Переключаемое меню Revit, в которое можно поместить группу
    /// </summary>
    internal class SwitchableMenuItem
    {
        /// <summary>
        /// Имя меню; сохраняется в атрибут SwitchableMenu группы
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Заполняет <see cref="DisplayName"/> из локализации по ключу switchableMenu{Name}
        /// </summary>
        public void SetDisplayName()
        {
            DisplayName = Language.GetItem("switchableMenu" + Name);
        }
    }
}
