using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A milling head as the carving sees it: its radius per voxel layer and its bottom centre in voxels.
/// </summary>
public interface IHead {
    int[] Radii();
    int Height();
    void Update(in Vector3 position);
    Vector3Int BottomCtr(in Vector3 position);
    void DrawGizmo();
}

/// <summary>
/// The background carving as the workpiece drives it: rebuilt on Reinit, fed head positions, and
/// handing back render updates.
/// </summary>
public interface IBackground : IDisposable {
    bool Reinit(in Vector3Int dimensionsMm, in float mmPerVoxel, in bool combineVertices, in IHead head);
    bool TryDispatch(in Vector3Int newMillingHeadBottomCenter);
    bool TryPopUpdate(out Visualization.IRenderUpdate update);
    void DrawGizmoSelected();
    Cpp.WorkpieceStats GetCppInfo();
    (double lastRemovedM3, double totalRemovedM3) GetRemovedVolume();
}

namespace Visualization {
    /// <summary>
    /// Draws the milling head; rebuilt whenever the head is.
    /// </summary>
    public interface IDrawHead {
        void ReInit(in Algo.Head head, in float resolutionMM);
        void Clear();
    }

    /// <summary>
    /// One item of the render queue: a native mesh batch, or a C# box made or deleted.
    /// </summary>
    public interface IRenderUpdate {
        enum EType { Cpp, CsNew, CsDel }

        int Id();
        EType Type();
        Cpp.ICppUpdates AsCppUpdates();
        Matrix4x4 Matrix();
    }
}

namespace Cpp {
    /// <summary>
    /// One batch of chunk meshes from the native library.
    /// </summary>
    public interface ICppUpdates : IEnumerable<CppUpdate> { }
}
