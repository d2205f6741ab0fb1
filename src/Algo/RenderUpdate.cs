/*
 * Describes a chunk box to draw or remove as a transform matrix, with removal encoded in the sign
 * of the stored ID.
 */
using System;
using UnityEngine;
using Visualization;

namespace Algo {
    public readonly struct RenderUpdate : IRenderUpdate {
        private const int NVoxelPerChunk                    = 62;

        private readonly int _id;
        private readonly Vector3 _ctr;
        private readonly Vector3 _size;

        private RenderUpdate(in int id, in Vector3 ctr, in Vector3 size) {
            _id   = id;
            _ctr  = ctr;
            _size = size;
        }

        /// <summary>
        /// Converts chunk coordinates to a centre and size in metres, and cuts a chunk range that
        /// reaches the tree's far edge on an axis with a partial chunk down to the leftover voxels.
        /// For example, chunkPos 2, chunkSize 1, treeSize 3 and overlap 6 give 6 voxels, a centre
        /// of (248 + 6)·m/2 = 127 voxels·m and a size of 6·m.
        /// </summary>
        public static RenderUpdate New(
            in int id,
            in Vector3Int chunkPos,
            in Vector3Int chunkSize,
            in Vector3Int treeSize,
            in Vector3Int voxelOverlap,
            in float mPerVoxel
        ) {
            var center = default(Vector3);
            var size   = default(Vector3);

            for (var i = 0; i < 3; i++) {
                int sizeVoxel;
                if (chunkPos[i] + chunkSize[i] >= treeSize[i] && voxelOverlap[i] != 0) {
                    // boundary-chunk fix
                    sizeVoxel = (chunkSize[i] - 1) * NVoxelPerChunk + voxelOverlap[i];
                } else {
                    sizeVoxel = chunkSize[i] * NVoxelPerChunk;
                }

                center[i] = ((2 * chunkPos[i] * NVoxelPerChunk + sizeVoxel) * (mPerVoxel / 2));
                size[i]   = sizeVoxel * mPerVoxel;
            }

            return new RenderUpdate(in id, in center, in size);
        }

        /// <summary>
        /// Stores -id - 1 so that ID 0 becomes -1 and still reads as a deletion; Id() undoes the
        /// mapping.
        /// </summary>
        public static RenderUpdate Del(int id) {
            var internalId = -id - 1;
            var zero       = default(Vector3);
            return new RenderUpdate(in internalId, in zero, in zero);
        }
        
        public int                         Id()    => _id < 0 ? -_id - 1 : _id;

        public IRenderUpdate.EType         Type()  => _id < 0 ? IRenderUpdate.EType.CsDel : IRenderUpdate.EType.CsNew;
        
        public Cpp.ICppUpdates             AsCppUpdates() => throw new NotSupportedException();
        public Matrix4x4                   Matrix()       => Matrix4x4.TRS(_ctr, Quaternion.identity, _size);
    }
}
