namespace rensaRen.Updaters
{
    using System.Collections.Generic;
    using UpdateItems;

    /// <summary>
    /// Поиск обновлений одного вида
    /// </summary>
    public interface IUpdateChecker
    {
        /// <summary>
        /// Возвращает найденные элементы обновления
        /// </summary>
        List<BaseUpdateItem> CheckForUpdates();
    }
}
