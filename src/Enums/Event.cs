namespace rensaRen.Enums
{
    /// <summary>
    /// Тип события статистики
    /// </summary>
    public enum Event
    {
        /// <summary>
        /// Запуск компонента
        /// </summary>
        ComponentStart,

        /// <summary>
        /// Прочее событие
        /// </summary>
        Other
    }
}
