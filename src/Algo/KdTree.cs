using System.Collections.Concurrent;
using UnityEngine;
using Utils;
using Visualization;

namespace Algo {
    /// <summary>
    /// Kd tree over the chunks still whole and unmeshed, shown as boxes through RenderUpdate;
    /// removing a chunk splits the box holding it until the chunk stands alone and drops it.
    /// </summary>
    public class KdTree {
        private const int NVoxelPerChunk = 62;

        /// <summary>
        /// A box in chunk units; a leaf is shown while Id >= 0, an inner node splits at Split
        /// along Axis into Low below and High from Split on.
        /// </summary>
        private class Node {
            public Vector3Int Pos;
            public Vector3Int Size;
            public int        Id    = -1;
            public int        Axis;
            public int        Split;
            public Node       Low;
            public Node       High;
        }

        private readonly ConcurrentQueue<IRenderUpdate> _queue;
        private readonly Vector3Int                     _nChunks;
        private readonly Vector3Int                     _nVOverlap;
        private readonly float                          _mPerVoxel;
        private readonly Node                           _root;
        private int                                     _nextId;

        public KdTree(in Vector3Int nVoxel, ConcurrentQueue<IRenderUpdate> queue, float mPerVoxel) {
            _queue     = queue;
            _mPerVoxel = mPerVoxel;
            for (var i = 0; i < 3; i++) {
                _nVOverlap[i] = nVoxel[i] % NVoxelPerChunk;
                _nChunks[i]   = nVoxel[i] / NVoxelPerChunk + (_nVOverlap[i] == 0 ? 0 : 1);
            }

            _root = new Node { Pos = default, Size = _nChunks };
            Show(_root);
        }

        /// <summary>
        /// Called from the worker thread only; a chunk removed before is ignored.
        /// </summary>
        public void Remove(in int chunkId) {
            var chunk = Helpers.IndexToVector(in chunkId, in _nChunks);
            var node  = _root;
            while (node.Low != null)
                node = chunk[node.Axis] < node.Split ? node.Low : node.High;
            if (node.Id < 0)
                return;

            _queue.Enqueue(RenderUpdate.Del(node.Id));
            node.Id = -1;
            // Halves the longest axis until the chunk's box is a single chunk; the half without
            // the chunk is shown as a new box.
            while (node.Size.x * node.Size.y * node.Size.z > 1) {
                var axis = node.Size.x >= node.Size.y
                    ? (node.Size.x >= node.Size.z ? 0 : 2)
                    : (node.Size.y >= node.Size.z ? 1 : 2);
                var half = node.Size[axis] / 2;

                var lowSize = node.Size;
                lowSize[axis] = half;
                var highPos = node.Pos;
                highPos[axis] += half;
                var highSize = node.Size;
                highSize[axis] -= half;

                node.Axis  = axis;
                node.Split = node.Pos[axis] + half;
                node.Low   = new Node { Pos = node.Pos, Size = lowSize };
                node.High  = new Node { Pos = highPos,  Size = highSize };

                var inLow = chunk[axis] < node.Split;
                Show(inLow ? node.High : node.Low);
                node = inLow ? node.Low : node.High;
            }
        }

        private void Show(Node node) {
            node.Id = _nextId++;
            _queue.Enqueue(RenderUpdate.New(node.Id, node.Pos, node.Size, _nChunks, _nVOverlap, _mPerVoxel));
        }
    }
}
