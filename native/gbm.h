// GBM: the project's native voxel workpiece (carving by the milling head, greedy meshing).
// C ABI of libGBM.so; the layouts are shared with src/Cpp/CApi.cs.
#pragma once
#include <cstdint>

#define GBM_API extern "C" __attribute__((visibility("default")))

/// A voxel position or count: UnityEngine.Vector3Int.
struct GBM_Int3 {
    int x, y, z;
};

/// Size of the workpiece in voxels, voxel edge in metres, and whether a chunk's quads share
/// equal vertices (nonzero) or each quad has its own four.
struct GBM_WorkpieceProperties {
    GBM_Int3 nVoxel;
    float    mPerVoxel;
    int      combineVertices;
};

/// Cpp.UpdateType.
enum GBM_UpdateType {
    GBM_New      = 0,   // first mesh of a chunk (the C# side drops its solid box)
    GBM_Update   = 1,   // a later mesh of the chunk
    GBM_Del      = 2,   // a meshed chunk was emptied
    GBM_DelSolid = 3,   // a chunk still whole was emptied at once
};

/// One chunk whose surface changed. vertices: nVertices * xyz in metres, workpiece space;
/// triangles: nTriangles * 3 indices. Both null for Del and DelSolid.
struct GBM_ApiUpdate {
    int    id;
    int    type;
    int    nVertices;
    int    nTriangles;
    float* vertices;
    int*   triangles;
};

/// Cpp.WorkpieceStats: the chunks held and the meshes held now.
struct GBM_WorkpieceStats {
    uint64_t nBytes;
    uint64_t nChunks;
    uint64_t nQuads;
    uint64_t nVerts;
    uint64_t nTrias;
};

/// A static ANSI string such as "GBM 1.0.0".
GBM_API const char* GBM_GetVersionInfo();
/// A new workpiece, every voxel solid; the handle goes to every other call.
GBM_API void* GBM_NewWorkpiece(const GBM_WorkpieceProperties* properties);
/// Radius in voxels of each voxel layer of the head, bottom first; copied.
GBM_API void GBM_InitMillingHead(void* handle, int n, const int* radii);
/// Carves the head at bottomCtr; returns the number of records at *updates (0: nothing removed,
/// *updates null). They stay valid until GBM_DisposeRenderResults or the next update.
GBM_API int GBM_UpdateMillingHeadPosition(void* handle, GBM_Int3 bottomCtr, GBM_ApiUpdate** updates,
                                          double* removedVolumeM3);
/// Frees the last batch of records and their meshes.
GBM_API void GBM_DisposeRenderResults(void* handle);
GBM_API void GBM_GetStats(void* handle, GBM_WorkpieceStats* stats);
GBM_API void GBM_DisposeWorkpiece(void* handle);
