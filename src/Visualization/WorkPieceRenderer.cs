/*
 * Renders a workpiece from two sources fed by one background queue. InstancedRenderer draws one
 * shared mesh per id from a dense native matrix map, in batches. CppRenderer owns one mesh per id,
 * built from C++ update batches, and draws each mesh separately. WorkPieceRenderer.Update drains
 * the queue, routes each update to the right renderer, then renders both while timing each phase.
 * SetTransform and Clear are forwarded to both renderers.
 */
using Cpp;
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utils;

namespace Visualization
{
    // Job for parallel matrix multiplication
    [BurstCompile]
    public struct MultiplyMatrixJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<Matrix4x4> LocalMatrices;
        public Matrix4x4 ParentMatrix;
        [WriteOnly] public NativeArray<Matrix4x4> WorldMatrices;

        /// <summary>
        /// Each index is independent, so the job can split the array across worker threads.
        /// </summary>
        public void Execute(int index)
        {
            WorldMatrices[index] = ParentMatrix * LocalMatrices[index];
        }
    }

    internal class InstancedRenderer
    {
        /// <summary>
        /// This is the largest instance count passed to a single RenderMeshInstanced call.
        /// </summary>
        private const int MaxBatchSize = 1024 * 1024 - 1;
        private const int InitialCapacity = 32 * 1024;
        
        private readonly Mesh _mesh;
        private readonly RenderParams _renderParams;

        private Matrix4x4 _objectToWorld;
        /// <summary>
        /// It is a field and not readonly, so Resize inside the struct can replace its arrays.
        /// </summary>
        private NativeFlatMap<Matrix4x4> _matrices = new(InitialCapacity);
        
        public InstancedRenderer(in Mesh mesh, in RenderParams renderParams, Matrix4x4 objectToWorld = default)
        {
            _mesh = mesh;
            _renderParams = renderParams;
            // A default Matrix4x4 is all zeros, which would collapse every instance, so it is
            // replaced by identity.
            _objectToWorld = objectToWorld == default ? Matrix4x4.identity : objectToWorld;
        }

        public void SetTransform(in Matrix4x4 objectToWorld)
        {
            _objectToWorld = objectToWorld;
        }

        public void Render()
        {
            if (_matrices.Empty)
                return;
            NativeArray<Matrix4x4> worldMatrices;
            // With an identity parent, the stored local matrices are already world matrices and
            // are drawn directly with no copy.
            if (_objectToWorld == Matrix4x4.identity)
            {
                worldMatrices = _matrices.Elements;
            }
            else
            {
                worldMatrices = new NativeArray<Matrix4x4>(
                    _matrices.Size, 
                    Allocator.TempJob, 
                    NativeArrayOptions.ClearMemory
                );
                var job = new MultiplyMatrixJob
                {
                    LocalMatrices = _matrices.Elements, 
                    ParentMatrix = _objectToWorld, 
                    WorldMatrices = worldMatrices
                };
                const int batchCount = 64;
                // The job is completed immediately, because its output is drawn and then disposed
                // in this same call.
                job.Schedule(_matrices.Size, batchCount).Complete();
            }

            var i = 0;
            // Example: 2,500,000 instances give two full calls at offsets 0 and 1,048,575, then
            // 402,850 at 2,097,150.
            while (_matrices.Size - i > MaxBatchSize)
            {
                Graphics.RenderMeshInstanced(_renderParams, _mesh, 0, worldMatrices, MaxBatchSize, i);
                i += MaxBatchSize;
            }
            var n = _matrices.Size - i;
            if (n > 0)
            {
                Graphics.RenderMeshInstanced(_renderParams, _mesh, 0, worldMatrices, n, i);
            }
            
            // This matches the allocation branch above; the stored array in the identity case
            // belongs to the map and must not be disposed here.
            if (_objectToWorld != Matrix4x4.identity)
                worldMatrices.Dispose();
        }

        public void Clear()
        {
            _matrices.Clear();
        }

        public void UpdateNew(in int id, in Matrix4x4 matrix)
        {
            _matrices.AddNew(id, matrix);
        }

        public void UpdateDel(in int id)
        {
            _matrices.Delete(id);
        }
    }

    internal class CppRenderer
    {
        private const int InitialCapacity = 1024;
        
        private readonly RenderParams _renderParams;
        private Matrix4x4 _objectToWorld = Matrix4x4.identity;
        /// <summary>
        /// The map owns the meshes: every path that drops an id also destroys its mesh.
        /// </summary>
        private readonly FlatMap<Mesh> _meshes = new (InitialCapacity);
        /// <summary>
        /// Meshes written by CopyMeshData wait here until FinalizePendingMeshes runs; a mesh
        /// updated twice in one batch is queued twice.
        /// </summary>
        private readonly List<UnityEngine.Mesh> _pendingFinalize = new ();
        
        public CppRenderer(RenderParams renderParams, Matrix4x4 objectToWorld = default)
        {
            _renderParams = renderParams;
            if (objectToWorld == default)
                objectToWorld = Matrix4x4.identity;
            _objectToWorld = objectToWorld;
        }
        
        public void SetTransform(in Matrix4x4 objectToWorld)
        {
            _objectToWorld = objectToWorld;
        }

        public void CopyMeshData(in ICppUpdates updates)
        {
            foreach (var update in updates)
            {
                switch (update.Type)
                {
                    case UpdateType.New:
                    case UpdateType.Update:
                    {
                        // mesh is null for a new id, so CopyToMesh receives either the existing
                        // mesh or null.
                        var exists = _meshes.TryGetValue(update.ID, out var mesh);
                        var newMesh = update.CopyToMesh(mesh);
                        // This uses Unity's object truthiness, so a null or destroyed result
                        // counts as no mesh, and that id is then removed and its old mesh
                        // destroyed.
                        if (newMesh)
                        {
                            if (!exists)
                                _meshes.AddNew(update.ID, newMesh);
                            _pendingFinalize.Add(newMesh);
                        }
                        else if (exists)
                        {
                            _meshes.Delete(update.ID);
                            UnityEngine.Object.Destroy(mesh);
                        }

                        break;
                    }
                    case UpdateType.Del:
                    {
                        if (_meshes.TryGetValue(update.ID, out var mesh))
                        {
                            _meshes.Delete(update.ID);
                            UnityEngine.Object.Destroy(mesh);
                        }

                        break;
                    }
                    // DelSolid updates are accepted but change nothing here.
                    case UpdateType.DelSolid:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public void FinalizePendingMeshes()
        {
            foreach (var mesh in _pendingFinalize)
            {
                // This must run after CopyMeshData for the same batch; WorkPieceRenderer calls it
                // right after copying.
                CppUpdate.FinalizeMesh(mesh);
            }
            _pendingFinalize.Clear();
        }
        
        public void Render()
        {
            for (var i = 0; i < _meshes.Size; i++)
            {
                var mesh = _meshes.Elements[i];
                // Unity's == null also catches destroyed meshes, so those are skipped instead of
                // drawn.
                if (mesh == null)
                    continue;
                // Every mesh is drawn with the same shared object-to-world matrix.
                Graphics.RenderMesh(_renderParams, mesh, 0, _objectToWorld);
            }
        }
        
        public void Clear()
        {
            for (var i = 0; i < _meshes.Size; i++)
            {
                var mesh = _meshes.Elements[i];
                if (mesh != null)
                    UnityEngine.Object.Destroy(mesh);
            }
            _meshes.Clear();
            _pendingFinalize.Clear();
        }
    }

    public class WorkPieceRenderer
    {
        private readonly InstancedRenderer _instancedRenderer;
        private readonly CppRenderer _cppRenderer;

        /// <summary>
        /// This is public so callers can draw the timing table through Info.OnGUI.
        /// </summary>
        public WorkPeaceRenderStats Info = new();

        public WorkPieceRenderer(in Mesh mesh, in RenderParams renderParams, Matrix4x4 objectToWorld = default)
        {
            if (objectToWorld == default)
                objectToWorld = Matrix4x4.identity;
            _instancedRenderer = new InstancedRenderer(in mesh, renderParams, objectToWorld);
            _cppRenderer = new CppRenderer(renderParams, objectToWorld);
        }

        public void SetTransform(in Matrix4x4 objectToWorld)
        {
            _instancedRenderer.SetTransform(in objectToWorld);
            _cppRenderer.SetTransform(in objectToWorld);
        }

        public void Clear()
        {
            _instancedRenderer.Clear();
            _cppRenderer.Clear();
        }

        /// <summary>
        /// Every queued update is applied before drawing, so this frame shows all changes popped so
        /// far.
        /// </summary>
        public void Update(IBackground background)
        {
            Info.StartUpdates();

            while (background.TryPopUpdate(out var renderUpdate))
            {
                switch (renderUpdate.Type())
                {
                    case IRenderUpdate.EType.Cpp:
                    {
                        var updates = renderUpdate.AsCppUpdates();
                        _cppRenderer.CopyMeshData(in updates);
                        (updates as IDisposable)?.Dispose();
                        // The C++ update batch is disposed only after its data has been copied
                        // into meshes; finalizing then works on the meshes alone.
                        _cppRenderer.FinalizePendingMeshes();
                        break;
                    }
                    case IRenderUpdate.EType.CsNew:
                        _instancedRenderer.UpdateNew(renderUpdate.Id(), renderUpdate.Matrix());
                        break;
                    case IRenderUpdate.EType.CsDel:
                        _instancedRenderer.UpdateDel(renderUpdate.Id());
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Timer calls are placed between phases in the order WorkPeaceRenderStats requires, so
            // each phase is measured by its own timer.
            Info.StartRenderCPP();
            _cppRenderer.Render();
            Info.StartRenderCS();
            _instancedRenderer.Render();
            Info.Stop();
        }
    }
}
