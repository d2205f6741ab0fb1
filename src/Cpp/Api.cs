/*
 * Wraps one native workpiece handle. The constructor creates it and hands over the head's radius
 * bins, Update moves the head and returns that step's changes, and Dispose releases the handle
 * once.
 */
using System;
using System.Threading;

namespace Cpp {
    public sealed class Api : IDisposable {
        private nint _handle;
        private ManualResetEventSlim _disposedSignal;
        public Api(in UnityEngine.Vector3Int dim, in float mPerVoxel, in bool combineVertices, in IHead head, ManualResetEventSlim disposedSignal = null) {
            _disposedSignal = disposedSignal; 

            WorkpieceProperties properties = new WorkpieceProperties {
                nVoxel         = dim,
                mPerVoxel      = mPerVoxel,
                combineVertices = combineVertices ? 1 : 0
            };

            _handle  = CApi.GBM_NewWorkpiece(in properties);
            int[] bins = head.Radii();
            CApi.GBM_InitMillingHead(_handle, bins.Length, bins);
        }

        public CppUpdates Update(in UnityEngine.Vector3Int bottomCtr, out double removedVolumeM3) {
            
            // A count of zero or less makes Create return null; each batch gets the shared signal,
            // so disposing it releases the next update.
            int n = CApi.GBM_UpdateMillingHeadPosition(_handle, bottomCtr, out nint ptr, out removedVolumeM3);
            
            return CppUpdates.Create(n, ptr, _handle, _disposedSignal);
        }
        
        public void Dispose() {
            // Zeroing the handle makes repeated Dispose calls do nothing.
            if (_handle == IntPtr.Zero) return;
            CApi.GBM_DisposeWorkpiece(_handle);
            _handle = IntPtr.Zero;
        }
        
        public WorkpieceStats Stats() {
            CApi.GBM_GetStats(_handle, out WorkpieceStats stats);
            return stats;
        }
    }
}
