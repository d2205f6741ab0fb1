/*
 * Runs voxel milling on a dedicated worker thread that pulls BackgroundJob values from a
 * concurrent queue and passes each head position to the native Api. Each non-null batch of native
 * updates goes onto an update queue, which the rendering side drains through TryPopUpdate; the
 * removed-volume totals and workpiece stats are refreshed at the same time. A ManualResetEventSlim
 * couples the two sides. The worker waits on it before each native update and resets it after
 * producing a batch, and disposing that batch sets it again. Dispose stops the thread before it
 * frees the queued batches and the native workpiece.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Algo {
    /// <summary>
    /// Immutable message for the worker thread; Position only means something for PositionUpdate
    /// jobs and is default for Start and Stop.
    /// </summary>
    public readonly struct BackgroundJob {
        public enum Task : byte {
            Start          = 0,
            PositionUpdate = 1,
            Stop           = 2,
        }

        public readonly Task            Type;
        public readonly Vector3Int      Position;

        private BackgroundJob(in Task type, in Vector3Int position = default) {
            Type          = type;
            Position      = position;
        }
        public static readonly BackgroundJob Start  = new(Task.Start);
        public static readonly BackgroundJob Stop   = new(Task.Stop);
        public static BackgroundJob Update(in Vector3Int position) => new(Task.PositionUpdate, in position);
    }
    
    
    public class BackgroundBack : IDisposable {
        /// <summary>
        /// Edge length of one chunk in voxels; grid sizes are split into whole chunks plus a
        /// remainder.
        /// </summary>
        private const int NVoxelPerChunk               = 62;
        private readonly Vector3Int                    _nVoxel;
        private readonly Vector3Int                    _nVOverlap;
        private readonly Vector3Int                    _nChunks;
        private readonly float                         _mPerVoxel;
        private readonly int                           _headHeight;
        private readonly ConcurrentQueue<BackgroundJob>       _jobQueue                = new();
        private readonly ConcurrentQueue<Visualization.IRenderUpdate> _updateQueue    = new();
        /// <summary>
        /// Starts signalled so the first PositionUpdate does not block; it is reset while a native
        /// batch is outstanding and set again when that batch is disposed.
        /// </summary>
        private readonly ManualResetEventSlim          _renderResultsDisposed   = new(true);

        private readonly Cpp.Api                       _api;
        private readonly KdTree                        _kdTree;
        private readonly List<int>                     _kdTreetoRemove          = new();
        private readonly Thread                        _thread;

        private readonly Bounds                        _bounds;
        private Cpp.WorkpieceStats                     _stats;
        private double                                 _lastRemovedVolumeM3     = 0;
        private double                                 _totalRemovedVolumeM3    = 0;

        public bool TryPopUpdate(out Visualization.IRenderUpdate update) => _updateQueue.TryDequeue(out update);

        public BackgroundBack(in Vector3Int nVoxel, in float mPerVoxel, in bool combineVertices, Bounds bounds, IHead head) {
            
            _nVoxel = nVoxel;
            
            // Remainder voxels of a partial last chunk per axis, then chunk counts rounded up: 130
            // voxels give overlap 6 and 2 + 1 = 3 chunks, while 124 give overlap 0 and 2 chunks.
            for (var i= 0; i < 3; i++)
                _nVOverlap[i] = nVoxel[i] % NVoxelPerChunk;
            for (var i = 0; i < 3; i++)
                _nChunks[i] = nVoxel[i] / NVoxelPerChunk + (_nVOverlap[i] == 0 ? 0 : 1);
                
            
            _mPerVoxel   = mPerVoxel;
            _headHeight  = head.Height();
                
            _api    = new Cpp.Api(in nVoxel, in mPerVoxel, in combineVertices, in head, _renderResultsDisposed);
            _thread = new Thread(LoopedExecution);

            _bounds = bounds;

            _kdTree = new KdTree(in nVoxel, _updateQueue, mPerVoxel);
            
            _thread.Start();
        }

        /// <summary>
        /// Worker body: polls the queue every 2 ms when it is empty and exits as soon as a handler
        /// returns false, which Stop and unknown job types do.
        /// </summary>
        private void LoopedExecution() {
            while (true) {
                if (!_jobQueue.TryDequeue(out var job)) {
                    Thread.Sleep(2);
                    continue;
                }
                
                if (!Execute(in job)) {
                    return;
                }
            }
        }
        
        private bool Execute(in BackgroundJob job) {
            return job.Type switch {
                BackgroundJob.Task.Start          => Start(),
                BackgroundJob.Task.PositionUpdate => PositionUpdate(in job.Position),
                BackgroundJob.Task.Stop           => Stop(),
                _                                 => ReportError(job)
            };
        
            bool ReportError(in BackgroundJob j) {
                Debug.LogError($"BackgroundBack unsupported job type: {j.Type}");
                return false;
            }
        }

        private bool Start() {
            return true;
        }

        private bool PositionUpdate(in Vector3Int bottomCtr) {
            // Blocks until the consumer has disposed the previous batch, or until Dispose sets the
            // event so the thread can reach the Stop job.
            _renderResultsDisposed.Wait();
            var cppUpdates = _api.Update(in bottomCtr, out var removedVolumeM3);

            if(cppUpdates != null) {
                // Only done when a batch exists; a null result means zero updates, so the event
                // stays set and no totals change.
                _renderResultsDisposed.Reset();
                _lastRemovedVolumeM3     = removedVolumeM3;
                _totalRemovedVolumeM3   += removedVolumeM3;
                _kdTreetoRemove.Clear();
                // Collects the IDs of New and DelSolid updates for removal from the KD tree; Del
                // and Update pass through, and any other type throws on the worker thread.
                foreach (var update in cppUpdates) {
                    switch (update.Type) {
                        case Cpp.UpdateType.New:
                        case Cpp.UpdateType.DelSolid:
                            _kdTreetoRemove.Add(update.ID);
                            break;
                        case Cpp.UpdateType.Del:
                            break;
                        case Cpp.UpdateType.Update:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                // The whole batch goes to the render queue as one entry, and the consumer must
                // dispose it to release the next native update.
                _updateQueue.Enqueue(cppUpdates);
                foreach (var id in _kdTreetoRemove)
                    _kdTree.Remove(in id);
                
                // Refreshed only after a non-empty batch; GetCppInfo returns this last snapshot.
                _stats = _api.Stats();
            }
            return true;
        }
        
        private static bool Stop() {
            Debug.LogWarning("BackgroundBack.Stop()");
            return false;
        }

        public void DrawGizmoSelected() {
            Gizmos.color = Color.red;
            Gizmos.DrawWireCube(_bounds.center, _bounds.size);
        }
        
        public void Dispatch(in BackgroundJob job) => _jobQueue.Enqueue(job);
        
        public void Dispose() {
            // clear job queue and submit stop
            _jobQueue.Clear();
            Dispatch(BackgroundJob.Stop);
            // Unblocks a worker waiting in PositionUpdate so it can dequeue the Stop job.
            _renderResultsDisposed.Set();    
            // wait for join with 5 second timeout
            if (!_thread.Join(5000))
                Debug.LogError("BackgroundBack: Worker thread did not stop within 5s – aborting.");

            // free all pending updates
            while (_updateQueue.TryDequeue(out var update)) {
                // Batches that were never popped still hold native results and the event, so they
                // are disposed here.
                if (update is IDisposable disposable)
                    disposable.Dispose();
            }
            
            _renderResultsDisposed.Dispose();
            // Dispose native allocations after thread finished
            _api.Dispose();
        }
        
        public Cpp.WorkpieceStats GetCppInfo() => _stats;
        public (double lastRemovedM3, double totalRemovedM3) GetRemovedVolume() => (_lastRemovedVolumeM3, _totalRemovedVolumeM3);
    }
}
