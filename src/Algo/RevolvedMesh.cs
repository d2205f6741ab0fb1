using System;
using UnityEngine;
using Utils;

namespace Algo {
    /// <summary>
    /// A tool mesh revolved about the world up axis: the largest radius in whole voxels of each
    /// voxel layer, bottom first, with its extents in metres relative to the tool's pivot.
    /// </summary>
    public class RevolvedMesh {
        /// <summary>
        /// Fraction of a voxel ignored when rounding up, so exact multiples stay exact.
        /// </summary>
        private const double Epsilon = 1e-3;

        public readonly int[] Bins;
        public readonly float MPerVoxel;
        public readonly float ParaMin;
        public readonly float ParaMax;
        public readonly float PerpMax;

        public RevolvedMesh(in Transform transform, in Mesh mesh, in float resolutionMMPerVoxel) {
            MPerVoxel = resolutionMMPerVoxel / 1000f;

            var vertices  = mesh.vertices;
            var triangles = mesh.triangles;
            var pivot     = transform.position;
            var points    = new Vector3[vertices.Length];
            var paraMin   = float.MaxValue;
            var paraMax   = float.MinValue;
            var perp2Max  = 0f;
            for (var i = 0; i < vertices.Length; i++) {
                points[i] = transform.TransformPoint(vertices[i]) - pivot;
                paraMin   = Math.Min(paraMin, points[i].ParaS());
                paraMax   = Math.Max(paraMax, points[i].ParaS());
                perp2Max  = Math.Max(perp2Max, points[i].Perp2());
            }
            ParaMin = paraMin;
            ParaMax = paraMax;
            PerpMax = Mathf.Sqrt(perp2Max);

            // One layer a voxel, e.g. 20 mm at 1 mm per voxel gives 20 layers.
            var nBins      = Math.Max(1, (int)Math.Ceiling((paraMax - paraMin) / (double)MPerVoxel - Epsilon));
            var layerPerp2 = new float[nBins];
            for (var i = 0; i < vertices.Length; i++) {
                var k = Layer(points[i].ParaS(), nBins);
                layerPerp2[k] = Math.Max(layerPerp2[k], points[i].Perp2());
            }
            for (var t = 0; t + 2 < triangles.Length; t += 3) {
                AddEdge(points[triangles[t]],     points[triangles[t + 1]], layerPerp2);
                AddEdge(points[triangles[t + 1]], points[triangles[t + 2]], layerPerp2);
                AddEdge(points[triangles[t + 2]], points[triangles[t]],     layerPerp2);
            }

            Bins = new int[nBins];
            for (var k = 0; k < nBins; k++)
                Bins[k] = Math.Max(0, (int)Math.Ceiling(Math.Sqrt(layerPerp2[k]) / MPerVoxel - Epsilon));
        }

        /// <summary>
        /// Layer k covers para from ParaMin + k voxels up to the next layer; a point on a layer
        /// plane belongs to the layer above, the top plane to the last layer.
        /// </summary>
        private int Layer(in float para, in int nBins) {
            var k = (int)Math.Floor((para - ParaMin) / (double)MPerVoxel + Epsilon);
            return Math.Clamp(k, 0, nBins - 1);
        }

        /// <summary>
        /// The distance from the axis is largest at an end of the edge's part inside a layer,
        /// so each layer the edge crosses takes the edge's points at its bottom and top planes.
        /// </summary>
        private void AddEdge(Vector3 a, Vector3 b, float[] layerPerp2) {
            if (a.ParaS() > b.ParaS())
                (a, b) = (b, a);
            var pa    = a.ParaS();
            var pb    = b.ParaS();
            var first = Layer(in pa, layerPerp2.Length);
            var last  = Math.Clamp((int)Math.Ceiling((pb - ParaMin) / (double)MPerVoxel - Epsilon) - 1, first, layerPerp2.Length - 1);
            for (var k = first; k <= last; k++) {
                var bottom = ParaMin + k * MPerVoxel;
                var top    = bottom + MPerVoxel;
                var lo     = pa >= bottom ? a : At(bottom);
                var hi     = pb <= top    ? b : At(top);
                layerPerp2[k] = Math.Max(layerPerp2[k], Math.Max(lo.Perp2(), hi.Perp2()));
            }

            Vector3 At(float para) => pb > pa ? Vector3.Lerp(a, b, (para - pa) / (pb - pa)) : a;
        }
    }
}
