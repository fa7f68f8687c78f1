/*
 * Keeps key-value pairs in an ObservableCollection so bound lists see every add and remove. Key
 * lookups are linear scans in insertion order, and uniqueness of keys is not enforced: Add accepts
 * a duplicate key, and the indexer, Contains and Remove act on the first match.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ElriZa.Libs
{
    /// <summary>
    /// Упорядоченный набор пар ключ-значение, сообщающий об изменениях привязанным спискам
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : ObservableCollection<KeyValuePair<TKey, TValue>>
    {
        public ObservableDictionary()
        {
        }

        /// <summary>
        /// Copies the pairs in the dictionary's enumeration order.
        /// </summary>
        public ObservableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public IEnumerable<TKey> Keys => this.Select(pair => pair.Key);

        /// <summary>
        /// For a missing key IndexOfKey returns -1, so the base indexer throws
        /// ArgumentOutOfRangeException instead of KeyNotFoundException.
        /// </summary>
        public TValue this[TKey key] => this[IndexOfKey(key)].Value;

        public void Add(TKey key, TValue value)
        {
            Add(new KeyValuePair<TKey, TValue>(key, value));
        }

        public bool Contains(TKey key)
        {
            return IndexOfKey(key) >= 0;
        }

        public bool Remove(TKey key)
        {
            var index = IndexOfKey(key);
            if (index < 0)
            {
                return false;
            }

            RemoveAt(index);
            return true;
        }

        private int IndexOfKey(TKey key)
        {
            // The default comparer matches Equals and also handles null keys.
            var comparer = EqualityComparer<TKey>.Default;
            for (var i = 0; i < Count; i++)
            {
                if (comparer.Equals(this[i].Key, key))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
