/*
 * Inserts an item into an ObservableCollection at the position that keeps the collection ordered
 * by a selected key. Null inputs raise ArgumentNullException, while selector and comparison
 * failures are wrapped in InvalidOperationException.
 */
namespace rensaRen.Utils
{
    using System;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Extensions for <see cref="ObservableCollection{T}"/>
    /// </summary>
    internal static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Sorted <see cref="ObservableCollection{T}.Insert"/>
        /// </summary>
        /// <param name="collection">Current collection</param>
        /// <param name="item">Inserting item. Must be non-null</param>
        /// <param name="keySelector">Selector for key</param>
        /// <typeparam name="T">Type of item</typeparam>
        /// <typeparam name="TKey">Type of key item</typeparam>
        /// <exception cref="ArgumentNullException">Вставляемый элемент равен null либо <paramref name="collection"/> или <paramref name="keySelector"/> равны null</exception>
        /// <exception cref="InvalidOperationException">Селектор ключа вернул null, выбросил исключение, либо в коллекции обнаружен null-элемент</exception>
        public static void InsertSorted<T, TKey>(this ObservableCollection<T> collection, T item, Func<T, TKey> keySelector)
            where TKey : IComparable<TKey>
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            if (keySelector == null)
                throw new ArgumentNullException(nameof(keySelector));
            // ObservableCollection<T> допускает null-элементы для ссылочных типов, но keySelector бросил бы
            // исключение только при обращении к нему. Вставляемый элемент обязан быть не null явно.
            if (item == null)
                throw new ArgumentNullException(nameof(item),
                    $"Невозможно вставить null-элемент в коллекцию {typeof(ObservableCollection<T>).Name} элементов типа '{typeof(T).FullName}'.");

            // The new item's key is computed once. Each existing item's key is recomputed on every
            // call, so one insert can cost up to Count selector calls.
            TKey key;
            try
            {
                key = keySelector(item);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Селектор ключа выбросил исключение при вычислении ключа для вставляемого элемента типа '{typeof(T).FullName}'. См. InnerException.", ex);
            }

            // For value-type keys this check never fires. It applies to reference keys such as
            // strings.
            if (key == null)
                throw new InvalidOperationException(
                    $"Селектор ключа вернул null для вставляемого элемента типа '{typeof(T).FullName}'. Сортировка по null-ключу невозможна. Убедитесь, что свойство, используемое в качестве ключа сортировки, инициализировано до вставки элемента в коллекцию.");

            // The linear scan assumes the collection is already sorted in ascending order. It
            // inserts before the first element whose key is greater, so items with equal keys keep
            // their insertion order. For example, keys 1, 3, 3, 5 with a new key of 3 give index
            // 3, after both threes.
            for (var i = 0; i < collection.Count; i++)
            {
                var existing = collection[i];
                // Null elements are rejected only when the scan reaches them. Elements after the
                // insertion point are not checked.
                if (existing == null)
                    throw new InvalidOperationException(
                        $"В коллекции {typeof(ObservableCollection<T>).Name} обнаружен null-элемент по индексу {i}. " +
                        "Сортированная вставка требует, чтобы все элементы коллекции были не null.");

                TKey existingKey;
                try
                {
                    existingKey = keySelector(existing);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Селектор ключа выбросил исключение при вычислении ключа для элемента коллекции " +
                        $"по индексу {i} (тип '{typeof(T).FullName}'). См. InnerException.", ex);
                }

                if (existingKey == null)
                    throw new InvalidOperationException(
                        $"Селектор ключа вернул null для элемента коллекции по индексу {i} " +
                        $"(тип '{typeof(T).FullName}'). Сортировка по null-ключу невозможна. Убедитесь, что свойство, используемое в качестве ключа сортировки, инициализировано для всех элементов коллекции.");

                int compareResult;
                try
                {
                    // The existing key is compared to the new one, so only a strictly greater
                    // existing key stops the scan.
                    compareResult = existingKey.CompareTo(key);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Сравнение ключей выбросило исключение при сравнении элемента по индексу {i} " +
                        $"с вставляемым элементом (тип ключа '{typeof(TKey).FullName}'). См. InnerException.", ex);
                }

                if (compareResult > 0)
                {
                    collection.Insert(i, item);
                    return;
                }
            }

            // Reached for an empty collection, or when no key is greater, which places the item
            // last.
            collection.Add(item);
        }
    }
}
