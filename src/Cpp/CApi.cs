// P/Invoke binding of the project's native library GBM (native/, built to libGBM.so); the layouts
// below are shared with native/gbm.h.
using System;
using System.Runtime.InteropServices;

namespace Cpp {
    /// <summary>
    /// What a record tells of its chunk: first mesh, later mesh, a meshed chunk emptied, or a chunk
    /// still whole (drawn as a solid box) emptied at once.
    /// </summary>
    public enum UpdateType {
        New      = 0,
        Update   = 1,
        Del      = 2,
        DelSolid = 3,
    }

    /// <summary>
    /// Size in voxels, voxel edge in metres, and whether a chunk's quads share equal vertices (1)
    /// or each quad has its own four (0).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WorkpieceProperties {
        public UnityEngine.Vector3Int nVoxel;
        public float                  mPerVoxel;
        public int                    combineVertices;
    }

    /// <summary>
    /// One chunk of a batch: _nVertices xyz floats in metres and _nTriangles index triples, both in
    /// native memory until GBM_DisposeRenderResults; zero and null for Del and DelSolid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly struct ApiUpdate {
        public readonly int  id;
        private readonly int _type;
        public readonly int  _nVertices;
        public readonly int  _nTriangles;
        public readonly nint _vertices;
        public readonly nint _triangles;

        public UpdateType Type => (UpdateType)_type;
    }

    /// <summary>
    /// The library's C functions; every handle is one workpiece from GBM_NewWorkpiece.
    /// </summary>
    public static class CApi {
        private const string Lib = "GBM";

        /// <summary>
        /// A static ANSI string such as "GBM 1.0.0"; not to be freed.
        /// </summary>
        [DllImport(Lib)]
        public static extern IntPtr GBM_GetVersionInfo();

        /// <summary>
        /// A new workpiece with every voxel solid.
        /// </summary>
        [DllImport(Lib)]
        public static extern nint GBM_NewWorkpiece(in WorkpieceProperties properties);

        /// <summary>
        /// Radius in voxels of each voxel layer of the head, bottom first.
        /// </summary>
        [DllImport(Lib)]
        public static extern void GBM_InitMillingHead(nint handle, int n, int[] radii);

        /// <summary>
        /// Carves the head at bottomCtr and returns the number of ApiUpdate records at updates, one a
        /// chunk whose surface changed; 0 when nothing was removed.
        /// </summary>
        [DllImport(Lib)]
        public static extern int GBM_UpdateMillingHeadPosition(nint handle, UnityEngine.Vector3Int bottomCtr, out nint updates, out double removedVolumeM3);

        /// <summary>
        /// Frees the last batch of records and their meshes.
        /// </summary>
        [DllImport(Lib)]
        public static extern void GBM_DisposeRenderResults(nint handle);

        [DllImport(Lib)]
        public static extern void GBM_GetStats(nint handle, out WorkpieceStats stats);

        [DllImport(Lib)]
        public static extern void GBM_DisposeWorkpiece(nint handle);
    }
}
