// Stand-in for the engine's collections, jobs and Burst packages: NativeArray over unmanaged memory
// (owning, or a view of memory someone else owns), NativeParallelHashMap, IJobParallelFor run at
// once on the scheduling thread, and the attributes the scripts carry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections {
    public enum Allocator {
        Invalid = 0,
        /// <summary>
        /// The array views memory it does not own; Dispose leaves that memory alone.
        /// </summary>
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    /// <summary>
    /// A fixed-length array in unmanaged memory; copies of the struct share the memory.
    /// </summary>
    public unsafe struct NativeArray<T> : IDisposable where T : struct {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) {
            var bytes = (nuint)length * (nuint)Unsafe.SizeOf<T>();
            m_Buffer = options == NativeArrayOptions.ClearMemory ? NativeMemory.AllocZeroed(bytes) : NativeMemory.Alloc(bytes);
            m_Length = length;
            m_AllocatorLabel = allocator;
        }

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != null;

        public T this[int index] {
            get {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index);
            }
            set {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index) = value;
            }
        }

        /// <summary>
        /// Copies the first length elements of src to dst.
        /// </summary>
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) {
            if (length < 0 || length > src.m_Length || length > dst.m_Length) throw new ArgumentOutOfRangeException(nameof(length));
            var bytes = (long)length * Unsafe.SizeOf<T>();
            Buffer.MemoryCopy(src.m_Buffer, dst.m_Buffer, bytes, bytes);
        }

        public T[] ToArray() => new ReadOnlySpan<T>(m_Buffer, m_Length).ToArray();

        /// <summary>
        /// Frees owned memory; a view (Allocator.None) only forgets its pointer.
        /// </summary>
        public void Dispose() {
            if (m_Buffer != null && m_AllocatorLabel > Allocator.None)
                NativeMemory.Free(m_Buffer);
            m_Buffer = null;
            m_Length = 0;
        }
    }

    /// <summary>
    /// A hash map; copies of the struct share the map. Used from one thread at a time here.
    /// </summary>
    public struct NativeParallelHashMap<TKey, TValue> : IDisposable
        where TKey : unmanaged, IEquatable<TKey>
        where TValue : unmanaged {
        private Dictionary<TKey, TValue> _map;

        public NativeParallelHashMap(int capacity, Allocator allocator) => _map = new Dictionary<TKey, TValue>(capacity);

        public bool IsCreated => _map != null;

        public TValue this[TKey key] {
            get => _map[key];
            set => _map[key] = value;
        }

        public bool ContainsKey(TKey key) => _map.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue item) => _map.TryGetValue(key, out item);

        /// <summary>
        /// Throws ArgumentException when the key is already present.
        /// </summary>
        public void Add(TKey key, TValue item) {
            if (!_map.TryAdd(key, item))
                throw new ArgumentException($"An item with the same key has already been added: {key}");
        }

        public bool Remove(TKey key) => _map.Remove(key);
        public void Clear() => _map.Clear();
        public void Dispose() => _map = null;
    }

    /// <summary>
    /// Marks a job's container as only read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    /// <summary>
    /// Marks a job's container as only written.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute { }
}

namespace Unity.Collections.LowLevel.Unsafe {
    public static unsafe class NativeArrayUnsafeUtility {
        /// <summary>
        /// An array over existing memory; with Allocator.None it does not own it, so the memory must
        /// outlive every use of the array.
        /// </summary>
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct =>
            new() { m_Buffer = dataPointer, m_Length = length, m_AllocatorLabel = allocator };
    }
}

namespace Unity.Jobs {
    public interface IJobParallelFor {
        void Execute(int index);
    }

    /// <summary>
    /// Jobs run when scheduled, so a handle is always complete.
    /// </summary>
    public struct JobHandle {
        public void Complete() { }
    }

    public static class IJobParallelForExtensions {
        /// <summary>
        /// Runs Execute for every index 0..arrayLength-1 at once on the calling thread.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor {
            for (var i = 0; i < arrayLength; i++)
                jobData.Execute(i);
            return default;
        }
    }
}

namespace Unity.Burst {
    /// <summary>
    /// Carried only: the stand-in runs jobs as ordinary code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute { }
}

namespace Unity.IO.LowLevel.Unsafe {
    /// <summary>
    /// Placeholder: the scripts only name this namespace in a using line.
    /// </summary>
    public enum ReadStatus {
        Complete = 0,
        InProgress = 1,
        Failed = 2,
    }
}
