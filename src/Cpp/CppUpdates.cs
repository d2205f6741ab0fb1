/*
 * Copies an array of native update records into managed CppUpdate objects and exposes them as one
 * render-update batch. Each CppUpdate can fill a Unity Mesh from the vertex and triangle buffers
 * its record points to. Disposing the batch releases the workpiece's native render results and
 * sets the shared signal that the worker waits on before its next native update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;


namespace Cpp {
    public sealed class CppUpdate {
        public readonly int         ID;
        public readonly UpdateType  Type;
        private readonly ApiUpdate _rawUpdate;
        
        internal CppUpdate(in ApiUpdate update) {
            ID         = update.id;
            Type       = update.Type;
            _rawUpdate = update;
        }

        /// <summary>
        /// Returns the given mesh unchanged, possibly null, when the record has no vertices or
        /// triangles; otherwise it reuses a cleared mesh or creates a dynamic one.
        /// </summary>
        public unsafe UnityEngine.Mesh CopyToMesh(UnityEngine.Mesh mesh) {
            if (_rawUpdate._nVertices == 0 || _rawUpdate._nTriangles == 0)
                return mesh;
            if (mesh == null) {
                mesh = new UnityEngine.Mesh();
                mesh.MarkDynamic();
            } else {
                mesh.Clear();
            }

            // These arrays alias the native buffers without copying or owning them, so the
            // record's pointers must still be valid here; the index array holds three indices per
            // triangle.
            NativeArray<UnityEngine.Vector3> vertices = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<UnityEngine.Vector3>(
                _rawUpdate._vertices.ToPointer(), 
                _rawUpdate._nVertices, 
                Allocator.None
                );
            NativeArray<int> triangles = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<int>(
                _rawUpdate._triangles.ToPointer(), 
                _rawUpdate._nTriangles *3, 
                Allocator.None
            );
            
            // Meshes of more vertices than 16-bit indices reach take 32-bit indices.
            mesh.indexFormat = _rawUpdate._nVertices > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            // Submesh 0, with bounds recalculated and base vertex 0.
            mesh.SetIndices(triangles, UnityEngine.MeshTopology.Triangles, 0, true, 0);
            return mesh;
        }

        /// <summary>
        /// Normals are computed after the indices are set, and the upload keeps the CPU copy
        /// readable.
        /// </summary>
        public static void FinalizeMesh(UnityEngine.Mesh mesh) {
            if (mesh == null || 0 == mesh.vertexCount)
                return;
            mesh.RecalculateNormals();
            mesh.UploadMeshData(false);
        }
    }
    
    public sealed class CppUpdates : ICppUpdates, IEnumerable<CppUpdate>, System.Collections.IEnumerable, Visualization.IRenderUpdate, IDisposable {
        private readonly CppUpdate[]   _updates;
        private nint                   _workpieceHandle;
        private readonly ManualResetEventSlim _disposedSignal;
        /// <summary>
        /// Returns null rather than an empty batch, which callers treat as no change.
        /// </summary>
        internal static CppUpdates Create(int n, nint ptr, nint workpieceHandle, ManualResetEventSlim disposedSignal = null)  =>
            n <= 0 
                ? null 
                : new CppUpdates(n, ptr, workpieceHandle, disposedSignal);

        private unsafe CppUpdates(int n, IntPtr ptr, nint workpieceHandle, ManualResetEventSlim disposedSignal) {
            _workpieceHandle = workpieceHandle;
            _disposedSignal  = disposedSignal;

            _updates = new CppUpdate[n];

            // Reads n consecutive records starting at ptr.
            var updates = new Span<ApiUpdate>(ptr.ToPointer(), n);
            for (var i = 0; i < n; i++)
                _updates[i] = new CppUpdate(in updates[i]);
        }
        

        public System.Collections.Generic.IEnumerator<CppUpdate> GetEnumerator() => ((System.Collections.Generic.IEnumerable<CppUpdate>)_updates).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        
        /// <summary>
        /// Id and Matrix have no meaning for a batch; consumers branch on Type() and use
        /// AsCppUpdates.
        /// </summary>
        public int  Id()                            => throw new System.NotSupportedException();
        public Visualization.IRenderUpdate.EType Type() => Visualization.IRenderUpdate.EType.Cpp;
        public ICppUpdates AsCppUpdates()           => this;
        public UnityEngine.Matrix4x4 Matrix()    => throw new System.NotSupportedException();
        
        public void Dispose() {
            // Native results are released at most once, but the signal is set on every call.
            if (_workpieceHandle != IntPtr.Zero) {
                CApi.GBM_DisposeRenderResults(_workpieceHandle);
                _workpieceHandle = IntPtr.Zero;
            }
            _disposedSignal?.Set();
        }
    }
}
