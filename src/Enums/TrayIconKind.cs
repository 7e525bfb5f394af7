namespace rensaRen.Enums
{
    /// <summary>
    /// Вид иконки программы в области уведомлений
    /// </summary>
    public enum TrayIconKind
    {
        /// <summary>
        /// Нет доступа к папке программы
        /// </summary>
        NoAccess,

        /// <summary>
        /// Идет обновление
        /// </summary>
        Busy,

        /// <summary>
        /// Идет обновление, запущены зависимые приложения
        /// </summary>
        BusyOnWork,

        /// <summary>
        /// Ожидание
        /// </summary>
        Allow,

        /// <summary>
        /// Ожидание, запущены зависимые приложения
        /// </summary>
        AllowOnWork,

        /// <summary>
        /// Доступно 1 обновление
        /// </summary>
        Updates1,

        /// <summary>
        /// Доступно 2 обновления
        /// </summary>
        Updates2,

        /// <summary>
        /// Доступно 3 обновления
        /// </summary>
        Updates3,

        /// <summary>
        /// Доступно 4 обновления
        /// </summary>
        Updates4,

        /// <summary>
        /// Доступно 5 обновлений
        /// </summary>
        Updates5,

        /// <summary>
        /// Доступно 6 обновлений
        /// </summary>
        Updates6,

        /// <summary>
        /// Доступно 7 обновлений
        /// </summary>
        Updates7,

        /// <summary>
        /// Доступно 8 обновлений
        /// </summary>
        Updates8,

        /// <summary>
        /// Доступно 9 обновлений
        /// </summary>
        Updates9,

        /// <summary>
        /// Доступно больше 9 обновлений
        /// </summary>
        UpdatesMany
    }
}
