// Replaces the maker's utility library GGUtil (namespace GGUtil.Misc): ValueTypeList4, a list with inline room for
// exactly four items. Four fields and a count, no array, so it stays a blittable value (it sits in components,
// native items and is saved with WriteValue); copies are independent.
using System;
using System.Collections.Generic;

namespace GGUtil.Misc
{
    public struct ValueTypeList4<T> where T : struct
    {
        private T _item0;
        private T _item1;
        private T _item2;
        private T _item3;
        private int _count;

        public int Count => _count;

        /// <summary>Always 4 (an instance member, as the callers read it through an instance).</summary>
        public int MaxSize => 4;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return Get(index);
            }
            set
            {
                CheckIndex(index);
                Set(index, value);
            }
        }

        /// <summary>Appends; throws InvalidOperationException when the list already holds four items.</summary>
        public void Add(T item)
        {
            if (_count >= 4)
                throw new InvalidOperationException("ValueTypeList4 is full (4 items).");
            Set(_count, item);
            _count++;
        }

        /// <summary>Removes the item and shifts the later ones down (order kept).</summary>
        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < _count - 1; i++)
                Set(i, Get(i + 1));
            Set(_count - 1, default);
            _count--;
        }

        public void Clear()
        {
            this = default;
        }

        public bool Contains(T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < _count; i++)
            {
                if (comparer.Equals(Get(i), item))
                    return true;
            }
            return false;
        }

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)_count)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{_count}' Count.");
        }

        private T Get(int index)
        {
            switch (index)
            {
                case 0: return _item0;
                case 1: return _item1;
                case 2: return _item2;
                default: return _item3;
            }
        }

        private void Set(int index, T value)
        {
            switch (index)
            {
                case 0: _item0 = value; break;
                case 1: _item1 = value; break;
                case 2: _item2 = value; break;
                default: _item3 = value; break;
            }
        }
    }
}
