/*
 * Two id-keyed containers store values densely in an array, with a hash map from id to slot and a
 * parallel array from slot back to id. AddNew appends at slot Size. Delete moves the last live
 * element into the freed slot and repoints that element's id, so slots 0..Size-1 always stay
 * packed and can be walked or drawn in one range. FlatMap uses managed lists, while NativeFlatMap
 * uses unmanaged native containers that must be disposed and grows by doubling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Utils;

namespace Utils
{
    /// <summary>
    /// Elements can hold more entries than Size after deletes, because the tail slots are cleared
    /// rather than removed; only indices below Size are live.
    /// </summary>
    public class FlatMap<T>
    {
        private readonly List<T> _elements;
        private readonly Dictionary<int, int> _id2Index;
        private readonly List<int> _index2Id;
        private int _size;

        public FlatMap(int initialCapacity)
        {
            _elements = new List<T>(initialCapacity);
            _id2Index = new Dictionary<int, int>(initialCapacity);
            _index2Id = new List<int>(initialCapacity);
        }

        public bool Contains(in int id)
        {
            return _id2Index.ContainsKey(id);
        }

        public bool TryGetValue(in int id, out T element)
        {
            if (_id2Index.TryGetValue(id, out var i))
            {
                element = _elements[i];
                return true;
            }

            element = default;
            return false;
        }

        public bool Empty => _size == 0;
        public int Size => _size;
        public int Capacity => _elements.Capacity;
        public List<T> Elements => _elements;
        
        public void Clear()
        {
            _elements.Clear();
            _id2Index.Clear();
            _index2Id.Clear();
            _size = 0;
        }

        public void AddNew(in int id, in T element)
        {
            // Slots past Size left behind by Delete are reused by overwriting them instead of
            // growing the lists.
            var targetIndex = Size;
            if (targetIndex == _elements.Count)
            {
                _elements.Add(element);
                _index2Id.Add(id);
            }
            else
            {
                _elements[targetIndex] = element;
                _index2Id[targetIndex] = id;
            }

            // Dictionary.Add throws on a duplicate id; by then the slot has already been written,
            // but Size has not grown, so the next AddNew overwrites it.
            _id2Index.Add(id, targetIndex);
            _size++;
        }

        public void Update(in int id, in T element)
        {
            // The indexer throws KeyNotFoundException for an unknown id, so callers must add
            // before updating.
            var targetIndex = _id2Index[id];
            _elements[targetIndex] = element;
        }

        public void Delete(in int id)
        {
            // Removing the id first makes deleting an unknown id a no-op.
            if (!_id2Index.Remove(id, out var targetIndex))
                return;

            _size--;

            // When the removed element is already last, nothing moves; remapping here would put
            // the just-removed id back into the dictionary.
            if (targetIndex == _size)
            {
                _elements[_size] = default;
                return;
            }

            // Example: with ids A, B and C in slots 0 to 2, deleting A moves C into slot 0, maps C
            // to 0, and clears slot 2.
            var lastE = _elements[_size];
            var lastId = _index2Id[_size];

            _elements[targetIndex] = lastE;
            _index2Id[targetIndex] = lastId;
            _id2Index[lastId] = targetIndex;

            _elements[_size] = default;
        }
    }

    /// <summary>
    /// It is a struct holding native handles, so it must live in a mutable field; Resize reassigns
    /// the arrays, and a copy would keep the disposed ones.
    /// </summary>
    public struct NativeFlatMap<T>: IDisposable where T : unmanaged
    {
        private NativeArray<T> _elements;
        private NativeParallelHashMap<int, int> _id2Index;
        private NativeArray<int> _index2Id;
        private int _size;
        private Allocator _allocator;

        public NativeFlatMap(int initialCapacity, Allocator allocator = Allocator.Persistent)
        {
            _allocator = allocator;

            _elements = new NativeArray<T>(initialCapacity, allocator, NativeArrayOptions.ClearMemory);
            _id2Index = new NativeParallelHashMap<int, int>(initialCapacity, allocator);
            _index2Id = new NativeArray<int>(initialCapacity, allocator, NativeArrayOptions.ClearMemory);

            _size = 0;
        }

        public bool Empty => _size == 0;
        public int Size => _size;
        public int Capacity => _elements.Length;

        public bool Contains(int id)
        {
            return _id2Index.ContainsKey(id);
        }

        public bool TryGetValue(in int id, out T element)
        {
            if (_id2Index.TryGetValue(id, out var i))
            {
                element = _elements[i];
                return true;
            }

            element = default;
            return false;
        }

        public void Clear()
        {
            // Only the id map and Size are reset; the element arrays keep their contents and
            // capacity, and AddNew overwrites them from slot 0.
            _id2Index.Clear();
            _size = 0;
        }

        public void Update(int id, T element)
        {
            // Unlike FlatMap.Update, an unknown id is silently ignored.
            if (_id2Index.TryGetValue(id, out var index))
            {
                _elements[index] = element;
            }
        }

        public void AddNew(int id, T element)
        {
            // Growth happens before the write, so slot _size is always inside the arrays.
            if (_size >= _elements.Length)
                Resize();

            var newIndex = _size;
            _elements[newIndex] = element;
            _index2Id[newIndex] = id;
            _id2Index.Add(id, newIndex);
            _size++;
        }

        public void Delete(int id)
        {
            if (!_id2Index.TryGetValue(id, out var index))
                return;

            _size--;

            // Only a hole before the new end needs filling; the vacated tail slot keeps its old
            // value because it lies past Size.
            if (index < _size)
            {
                var lastElement = _elements[_size];
                var lastId = _index2Id[_size];

                _elements[index] = lastElement;
                _index2Id[index] = lastId;
                _id2Index[lastId] = index;
            }

            _id2Index.Remove(id);
        }


        private void Resize()
        {
            // Capacity doubles, for example 32768 to 65536, and the max with 1 lets a
            // zero-capacity map grow.
            var newCapacity = math.max(_elements.Length * 2, 1);
            var newElements = new NativeArray<T>(newCapacity, _allocator, NativeArrayOptions.ClearMemory);
            var newIndex2Id = new NativeArray<int>(newCapacity, _allocator, NativeArrayOptions.ClearMemory);

            // Only the live prefix is copied; the rest of the new arrays stays zeroed.
            if (_size > 0)
            {
                NativeArray<T>.Copy(_elements, newElements, _size);
                NativeArray<int>.Copy(_index2Id, newIndex2Id, _size);
            }

            _elements.Dispose();
            _index2Id.Dispose();

            _elements = newElements;
            _index2Id = newIndex2Id;
        }

        /// <summary>
        /// Returns the whole backing array of length Capacity, so readers must limit themselves to
        /// the first Size entries.
        /// </summary>
        public NativeArray<T> Elements => _elements;

        public void Dispose()
        {
            if (_elements.IsCreated) _elements.Dispose();
            if (_id2Index.IsCreated) _id2Index.Dispose();
            if (_index2Id.IsCreated) _index2Id.Dispose();
        }
    }
}
