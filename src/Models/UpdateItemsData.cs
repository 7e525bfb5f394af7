namespace rensaRen.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using Updaters.UpdateItems;

    /// <summary>
    /// Ожидающие установки элементы обновления. Сохраняются между проходами обновления, поэтому
    /// отложенные (пока запущены зависимые приложения) элементы подхватывает следующий проход
    /// </summary>
    public class UpdateItemsData
    {
        /// <summary>
        /// Элементы обновления
        /// </summary>
        public List<BaseUpdateItem> UpdateItems { get; } = new List<BaseUpdateItem>();

        /// <summary>
        /// Среди ожидающих элементов есть важные обновления
        /// </summary>
        public bool HasImportantUpdates { get; set; }

        /// <summary>
        /// Добавляет элемент обновления
        /// </summary>
        /// <param name="item">Элемент обновления</param>
        public void Add(BaseUpdateItem item)
        {
            UpdateItems.Add(item);
        }

        /// <summary>
        /// Удаляет элемент обновления
        /// </summary>
        /// <param name="item">Элемент обновления</param>
        public void Remove(BaseUpdateItem item)
        {
            UpdateItems.Remove(item);
        }

        /// <summary>
        /// Есть ли загруженные и еще не установленные элементы
        /// </summary>
        public bool HasUpdatesToInstall()
        {
            return UpdateItems.Any(i => i.HasStream() && !i.IsInstalled);
        }

        /// <summary>
        /// Освобождает загруженные данные всех элементов. Освобожденный поток считается
        /// отсутствующим (<see cref="BaseUpdateItem.HasStream"/>), и следующий проход загрузит его заново
        /// </summary>
        public void ReleaseStreams()
        {
            foreach (var item in UpdateItems)
                item.Stream?.Dispose();
        }
    }
}
