// Stand-in for UniRx ReactiveDictionary<TKey,TValue> and its add/replace events (UniRx), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UniRx
{
    public struct DictionaryAddEvent<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue Value { get; }

        public DictionaryAddEvent(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// UniRx's replace event also carries an OldValue; this one has only the key and the new value.
    /// </summary>
    public struct DictionaryReplaceEvent<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue NewValue { get; }

        public DictionaryReplaceEvent(TKey key, TValue newValue)
        {
            Key = key;
            NewValue = newValue;
        }
    }

    /// <summary>A dictionary that tells its observers of each add and each replaced value.</summary>
    public class ReactiveDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> inner = new Dictionary<TKey, TValue>();
        readonly ObserverList<DictionaryAddEvent<TKey, TValue>> added = new ObserverList<DictionaryAddEvent<TKey, TValue>>();
        readonly ObserverList<DictionaryReplaceEvent<TKey, TValue>> replaced = new ObserverList<DictionaryReplaceEvent<TKey, TValue>>();

        public TValue this[TKey key]
        {
            get { return inner[key]; }
            set
            {
                if (inner.ContainsKey(key))
                {
                    inner[key] = value;
                    replaced.OnNext(new DictionaryReplaceEvent<TKey, TValue>(key, value));
                }
                else
                {
                    inner[key] = value;
                    added.OnNext(new DictionaryAddEvent<TKey, TValue>(key, value));
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            inner.Add(key, value);
            added.OnNext(new DictionaryAddEvent<TKey, TValue>(key, value));
        }

        public IObservable<DictionaryAddEvent<TKey, TValue>> ObserveAdd() =>
            Observable.Create<DictionaryAddEvent<TKey, TValue>>(observer => added.Add(observer));

        public IObservable<DictionaryReplaceEvent<TKey, TValue>> ObserveReplace() =>
            Observable.Create<DictionaryReplaceEvent<TKey, TValue>>(observer => replaced.Add(observer));

        public int Count => inner.Count;
        public ICollection<TKey> Keys => inner.Keys;
        public ICollection<TValue> Values => inner.Values;
        public bool ContainsKey(TKey key) => inner.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => inner.TryGetValue(key, out value);
        /// <summary>
        /// Remove and Clear change the contents without notifying anyone here; UniRx's
        /// ReactiveDictionary reports them through its remove, count-changed and reset streams.
        /// </summary>
        public bool Remove(TKey key) => inner.Remove(key);
        public void Clear() => inner.Clear();
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => inner.GetEnumerator();

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => false;
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)inner).Contains(item);
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => ((ICollection<KeyValuePair<TKey, TValue>>)inner).CopyTo(array, index);
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)inner).Remove(item);
    }
}
