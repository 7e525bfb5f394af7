namespace rensaRen.Enums
{
    /// <summary>
    /// Категория новости. Числовые значения 1..10 - идентификаторы категорий, которые пользователь
    /// выбирает в настройках оповещений (названия берутся из локализации по ключам nn{id} и nnd{id})
    /// </summary>
    public enum NewsItemScope
    {
        /// <summary>
        /// Локальная новость: показывается всегда, независимо от выбранных категорий
        /// </summary>
        Local = 0,

        /// <summary>
        /// Выпуски новых версий
        /// </summary>
        Release = 1,

        /// <summary>
        /// Категория 2
        /// </summary>
        Scope2 = 2,

        /// <summary>
        /// Категория 3
        /// </summary>
        Scope3 = 3,

        /// <summary>
        /// Категория 4
        /// </summary>
        Scope4 = 4,

        /// <summary>
        /// Категория 5
        /// </summary>
        Scope5 = 5,

        /// <summary>
        /// Категория 6
        /// </summary>
        Scope6 = 6,

        /// <summary>
        /// Категория 7
        /// </summary>
        Scope7 = 7,

        /// <summary>
        /// Категория 8
        /// </summary>
        Scope8 = 8,

        /// <summary>
        /// Категория 9
        /// </summary>
        Scope9 = 9,

        /// <summary>
        /// Категория 10
        /// </summary>
        Scope10 = 10
    }
}
