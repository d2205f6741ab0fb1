/*
 * Owns the current BackgroundBack and rebuilds it on each Reinit from millimetre dimensions and
 * voxel size. It then forwards head positions, render updates and statistics to it. TryDispatch
 * drops positions equal to the last one sent, so the worker only receives actual moves.
 */
using System;
using UnityEngine;
using Utils;

namespace Algo {
    public class BackgroundFront : IBackground, IDisposable {
        private BackgroundBack _back;
        private bool           _ready;
        private float          _mPerVoxel2;
        
        private Vector3Int     _lastMhBottomCtr;

        
        /// <summary>
        /// maxTreeLvl sums ceil(log2) of each axis, so 200x200x200 voxels give 8 + 8 + 8 = 24; the
        /// voxel count is computed in ulong so it can exceed int.MaxValue and be compared with it.
        /// </summary>
        private string DebugInfo(in Vector3Int dimMM, in Vector3Int dim, in float mmPerVoxel) {      
            var cntMaxVoxel = (ulong)dim.x * (ulong)dim.y * (ulong)dim.z;
            var maxTreeLvl =  Mathf.CeilToInt(Mathf.Log(dim.x, 2f)) + Mathf.CeilToInt(Mathf.Log(dim.y, 2f)) + Mathf.CeilToInt(Mathf.Log(dim.z, 2f));
            return 
                $"{dimMM.x}x{dimMM.y}x{dimMM.z}(mm)³\t({mmPerVoxel}mm)³/voxel" +
                $"\n\tcntMaxVoxel:{cntMaxVoxel.MemoryNotation()}" +
                $"\tintMax:{((ulong)int.MaxValue).MemoryNotation()}" +
                $"\n\tmaxTreeLvl:{maxTreeLvl}";
        }

        public bool Reinit(
            in Vector3Int dimMM, 
            in float mmPerVoxel, 
            in bool combineVertices, 
            in IHead head
            ) {
            // INIT background calculation
            _ready = false;
            // The old worker is always torn down first, so a failed validation below leaves no
            // backend and _ready false.
            _back?.Dispose();
            _back = null;
            
            if (dimMM.x <= 0 || dimMM.y <= 0 || dimMM.z <= 0)
                return false;
            if (mmPerVoxel <= 0)
                return false;
            if (head == null)
                return false;
            
            var dim = default(Vector3Int);
            // Voxels per axis, rounded to nearest: 100 mm at 0.5 mm per voxel gives 200.
            for (var i = 0; i < 3; i++)
                dim[i] = Mathf.RoundToInt(dimMM[i] / mmPerVoxel);
            Debug.Log(DebugInfo(in dimMM, in dim, in mmPerVoxel));
            
            var mPerVoxel = mmPerVoxel / 1000f;
            _mPerVoxel2 = Mathf.Pow(mmPerVoxel / 1000, 2);
            
            // Half size in metres; centring the bounds on the extent makes them span from the
            // origin to the full size, so 100 mm gives 0 to 0.1 m.
            var extent = new Vector3(dimMM.x, dimMM.y, dimMM.z) / 2000f;
            var bounds = new Bounds(extent, 2 * extent);

            _back  = new BackgroundBack(
                in dim,
                in mPerVoxel,
                in combineVertices,
                bounds,
                head
            );
            _back?.Dispatch(BackgroundJob.Start);

            // A sentinel that only matches a position of all int.MaxValue, so the first
            // TryDispatch after Reinit is sent.
            _lastMhBottomCtr = Vector3Int.one * int.MaxValue;
            _ready = true;
            return true;
        }
        
        public bool TryDispatch(in Vector3Int newMillingHeadBottomCenter) {
            // idle
            if (newMillingHeadBottomCenter - _lastMhBottomCtr == Vector3Int.zero)
                return false;
            
            _back.Dispatch(BackgroundJob.Update(in newMillingHeadBottomCenter));
            _lastMhBottomCtr = newMillingHeadBottomCenter;
            return true;
        }
        
        public bool TryPopUpdate(out Visualization.IRenderUpdate update) => _back.TryPopUpdate(out update);
        
        public void DrawGizmoSelected() => _back.DrawGizmoSelected();
        public void Dispose() => _back?.Dispose();
        
        /// <summary>
        /// Defaults are returned when no backend exists, such as before Reinit or after failed
        /// validation.
        /// </summary>
        public Cpp.WorkpieceStats GetCppInfo() => _back?.GetCppInfo() ?? default;
        public (double lastRemovedM3, double totalRemovedM3) GetRemovedVolume() => _back?.GetRemovedVolume() ?? (0d, 0d);

        bool IBackground.Reinit(in Vector3Int dimensionsMm, in float mmPerVoxel, in bool combineVertices, in IHead head) =>
            Reinit(in dimensionsMm, in mmPerVoxel, in combineVertices, in head);

        bool IBackground.TryDispatch(in Vector3Int newMillingHeadBottomCenter) => TryDispatch(in newMillingHeadBottomCenter);
    }
}
