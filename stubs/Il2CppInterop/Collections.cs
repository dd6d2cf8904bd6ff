// Stand-in for Il2CppSystem.Collections.Generic and Il2CppInterop's arrays: plain managed collections.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : IList<T>, IEnumerable<T>
    {
        /// <summary>The backing store and its length, as Il2Cpp lists expose them (_items, _size).</summary>
        public readonly System.Collections.Generic.List<T> _items = new();
        public int _size => _items.Count;

        public List() { }
        public List(IEnumerable<T> items) { _items.AddRange(items); }

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void AddRange(IEnumerable<T> items) => _items.AddRange(items);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public T[] ToArray() => _items.ToArray();
        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public class Enumerator : Object, IEnumerator<T>
        {
            private readonly List<T> _list;
            private int _index = -1;
            public Enumerator(List<T> list) { _list = list; }
            public T Current => _list[_index];
            object IEnumerator.Current => Current;
            /// <summary>
            /// There is no version check, so changing the list mid-loop throws nothing here; the
            /// Il2Cpp enumerator throws InvalidOperationException.
            /// </summary>
            public bool MoveNext() => ++_index < _list.Count;
            public void Reset() => _index = -1;
            public void Dispose() { }
        }
    }

    public struct KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool Remove(TKey key) => _items.Remove(key);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();
        public System.Collections.Generic.IEnumerable<TKey> Keys => _items.Keys;
        public System.Collections.Generic.IEnumerable<TValue> Values => _items.Values;

        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public class Enumerator : Object, IEnumerator<KeyValuePair<TKey, TValue>>
        {
            private readonly IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> _inner;
            /// <summary>
            /// This walks a copy of the entries, so changing the dictionary mid-loop throws nothing
            /// here; the Il2Cpp enumerator throws InvalidOperationException.
            /// </summary>
            public Enumerator(Dictionary<TKey, TValue> owner) { _inner = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, TValue>>(owner._items).GetEnumerator(); }
            public KeyValuePair<TKey, TValue> Current => new(_inner.Current.Key, _inner.Current.Value);
            object IEnumerator.Current => Current;
            public bool MoveNext() => _inner.MoveNext();
            public void Reset() => _inner.Reset();
            public void Dispose() { }
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items ?? System.Array.Empty<T>(); }
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        /// <summary>
        /// This hands back the backing array itself, so writes to it show up here; Il2CppInterop
        /// copies the elements into a new array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
        public Il2CppStringArray(string[] items) : base(items) { }
        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new Il2CppStringArray(items);
    }
}
