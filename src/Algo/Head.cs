/*
 * Models a milling head as a stack of coaxial cylinders built from per-layer radius bins of a
 * revolved mesh, plus an outer CylinderBounds that encloses the whole head. Update moves the outer
 * bounds to a world position and then re-places every inner cylinder relative to its bottom
 * center, so the geometry tests in CylinderBounds use current positions. BottomCtr converts a
 * world position into the voxel index of the head's bottom center, the kind of position that
 * TryDispatch forwards.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Utils;

namespace Algo {
    public class Head : IHead {
        /// <summary>
        /// Bottom, Height and Radius are in voxels; Bottom counts layers up from the head's lowest
        /// layer.
        /// </summary>
        public class Cylinder {
            public readonly int Bottom;
            public readonly int Height;
            public readonly int Radius;

            public Cylinder(in int bottom, in int height, in int radius) {
                Bottom = bottom;
                Height = height;
                Radius = radius;
            }
        }
        
        /// <summary>
        /// A cylinder whose axis lies along HatPara, with ExtentPara as half its length and
        /// ExtentPerp as its radius.
        /// </summary>
        public class CylinderBounds {
            public readonly float   ExtentPara;
            public readonly float   ExtentPerp; 

            /// <summary>
            /// Offset from the outer cylinder's bottom center; it is zero for bounds built from
            /// extents.
            /// </summary>
            private readonly Vector3 _internalCenter;
            public           Vector3 Center;
            
            public float   ParaMin       => Center.ParaS()      - ExtentPara;
            public float   ParaMax       => Center.ParaS()      + ExtentPara;
            public float   Perp2         => ExtentPerp          * ExtentPerp;
            
            public Vector3 BottomCenter  => Center              - ExtentPara       * RevolveVectorExtensions.HatPara;
            public Vector3 Size          => RevolveVectorExtensions.HatPara * (ParaMax - ParaMin) + RevolveVectorExtensions.HatPerp * (ExtentPerp * 2);

            public CylinderBounds(in float extentPara, in float extentPerp, in Vector3 position = default) {
                ExtentPara = extentPara;
                ExtentPerp = extentPerp;
                
                Debug.LogWarning($"CylinderBounds() ExtentPerp:{extentPerp}");
                Debug.LogWarning($"CylinderBounds() Perp2:{extentPerp * extentPerp}");
                
                Center         = position;
                _internalCenter       = Vector3.zero;
            }

            /// <summary>
            /// Converts voxel sizes to metres and stores the center as an offset above the head
            /// bottom: bottom 2 and height 3 at 0.001 m per voxel give ExtentPara 0.0015 and an
            /// offset of 0.0035 along HatPara.
            /// </summary>
            public CylinderBounds(in Cylinder cylinder, in float MPerVoxel) {
                ExtentPara     = cylinder.Height * MPerVoxel / 2f;
                ExtentPerp     = cylinder.Radius * MPerVoxel;
                _internalCenter      = (cylinder.Bottom * MPerVoxel + ExtentPara) * RevolveVectorExtensions.HatPara;
                Center        = _internalCenter;
            }
            
            public void Move(in Vector3 position) => Center = position;

            /// <summary>
            /// Places this inner cylinder relative to the outer cylinder's current bottom center,
            /// so the outer bounds must be moved first.
            /// </summary>
            public void Shift(in CylinderBounds outerCylinder) => Center = _internalCenter + outerCylinder.BottomCenter;

            /// <summary>
            /// First rejects boxes wholly outside the axial range, then compares the squared
            /// perpendicular distance from Center to the box point closest to it with the squared
            /// radius.
            /// </summary>
            public bool Intersects(in Bounds box) {
                if (box.max.ParaS() < ParaMin) return false;
                if (box.min.ParaS() > ParaMax) return false;

                return (box.ClosestPoint(Center) - Center).Perp2() < Perp2;
            }
            
            /// <summary>
            /// Requires the box to lie inside the axial range, and requires all four perpendicular
            /// corner offsets, built from the box extents and their mirror in component 0, to lie
            /// strictly inside the radius.
            /// </summary>
            public bool Encapsulates(in Bounds box) {
                static Vector3 MirrorAlongPerp0(Vector3 v) {
                    v[0] *= -1;
                    return v;
                }
                
                if (box.max.ParaS() > ParaMax) return false;
                if (box.min.ParaS() < ParaMin) return false;
                
                var extent2Perp = box.extents.PerpV();
                var extent3Perp = MirrorAlongPerp0(extent2Perp);
                var diff        = box.center - Center;
                return (diff + extent2Perp).Perp2() < Perp2 &&
                       (diff - extent2Perp).Perp2() < Perp2 &&
                       (diff + extent3Perp).Perp2() < Perp2 &&
                       (diff - extent3Perp).Perp2() < Perp2;
            }

            /// <summary>
            /// Builds a temporary cylinder at the place Shift would put it, so a box can be tested
            /// against one head section without keeping its bounds.
            /// </summary>
            public bool Intersection(in Cylinder cylinder, in float MPerVoxel, in Bounds box) {
                var paraHeight = cylinder.Height * MPerVoxel;
                var cCylinderExtentPara = paraHeight / 2f;
                var cCylinderExtentPerp = cylinder.Radius * MPerVoxel;
                // The nested cylinder is placed upward along HatPara from the outer cylinder's
                // bottom.
                var cCylinderCenter = BottomCenter + (cylinder.Bottom * MPerVoxel + cCylinderExtentPara) * RevolveVectorExtensions.HatPara;
                var cCylinder = new CylinderBounds(in cCylinderExtentPara, in cCylinderExtentPerp, in cCylinderCenter);
                return cCylinder.Intersects(in box);
            }

            public float DPerpMin2(in Bounds box) => 
                (box.ClosestPoint(Center) - Center).Perp2();
            

            /// <summary>
            /// Largest squared perpendicular distance from Center over the four corner offsets that
            /// Encapsulates checks; together with DPerpMin2 it gives the box's range of squared
            /// distances.
            /// </summary>
            public float DPerpMax2(in Bounds box) {
                static Vector3 MirrorAlongPerp0(Vector3 v) {
                    v[0] *= -1;
                    return v;
                }
                var extent2Perp = box.extents.PerpV();
                var extent3Perp = MirrorAlongPerp0(extent2Perp);
                var diff        = box.center - Center;
                return Mathf.Max(Mathf.Max(Mathf.Max(
                    (diff + extent2Perp).Perp2(),
                    (diff - extent2Perp).Perp2()),
                    (diff + extent3Perp).Perp2()),
                    (diff - extent3Perp).Perp2());
            }
        }
        
        private static readonly Vector3 HatPara       = RevolveVectorExtensions.HatPara;
        private readonly int[]          _radii;
        public readonly Cylinder[]      Cylinders;
        private readonly float          _mPerVoxel;

        public                CylinderBounds  CBounds;
        private readonly     CylinderBounds[]    _innerBounds;
        
        /// <summary>
        /// Order matters: the inner bounds are built from Cylinders before Update, which moves
        /// CBounds and then shifts each inner cylinder.
        /// </summary>
        private Head(in RevolvedMesh rMesh, in Vector3 position) {
            _radii   = rMesh.Bins;
            Cylinders = CombineBins(rMesh.Bins);
            _mPerVoxel     = rMesh.MPerVoxel;
            CBounds        = new CylinderBounds((rMesh.ParaMax - rMesh.ParaMin) / 2, rMesh.PerpMax, in position);
            _innerBounds   = Cylinders.Select(c => new CylinderBounds(in c, in _mPerVoxel)).ToArray();
            
            // DEBUG
            Debug.LogWarning($"ParaMin:{rMesh.ParaMin}");
            Debug.LogWarning(string.Join(", ", Cylinders.Select(c=>$"{c.Height}x{c.Radius}")));
            
            Update(in position);
        }

        public static Head Create(in Transform inputTransform, in Mesh inputMesh, in float resolutionMMPerVoxel, in Vector3 position) {
            var rMesh      = new RevolvedMesh(in inputTransform, in inputMesh, in resolutionMMPerVoxel);
            return new Head(in rMesh, in position);
        }

        public void Update(in Vector3 position) {
            CBounds.Move(in position);
            foreach (var cbounds in _innerBounds)
                cbounds.Shift(in CBounds);
        }

        /// <summary>
        /// Merges consecutive bins of equal radius into one cylinder: bins [3,3,5,5,5,2] give
        /// (bottom 0, height 2, radius 3), (2, 3, 5) and (5, 1, 2). The height &gt; 0 check keeps
        /// the first bin from emitting an empty cylinder, and empty input yields an empty array.
        /// </summary>
        private static Cylinder[] CombineBins(int[] bins) {
            var result    = new System.Collections.Generic.List<Cylinder>();
            var bottom     = 0;
            var lastRadius = 0;
            var height     = 0;
            foreach (var radius in bins) {
                if (height > 0 && lastRadius != radius) {
                    result.Add(new Cylinder(bottom, height, lastRadius));
                    bottom += height;
                    height = 0;
                }
                lastRadius = radius;
                height++;
            }

            if (height > 0) 
                result.Add(new Cylinder(bottom, height, lastRadius));

            return result.ToArray();
        }

        public void DrawGizmo() {
            Gizmos.DrawWireCube(CBounds.Center, CBounds.Size);
            Gizmos.DrawLine(CBounds.Center, CBounds.Center + CBounds.ExtentPerp * RevolveVectorExtensions.HatPerp);
            Gizmos.DrawLine(CBounds.Center, CBounds.Center + CBounds.ExtentPara * RevolveVectorExtensions.HatPara);
        }

        public int[]            Radii()                  => _radii;
        /// <summary>
        /// Height in voxel layers is the number of radius bins.
        /// </summary>
        public int              Height()                 => _radii.Length;

        /// <summary>
        /// Treats position as the head center, moves down half the head height along world up, and
        /// rounds each axis to a voxel index by adding 0.5 and truncating; with 0.001 m per voxel
        /// and 10 bins, (0.05, 0.02, 0.03) gives (50, 15, 30).
        /// </summary>
        public Vector3Int BottomCtr(in Vector3 position) {
            var height = _radii.Length;
            var bottomV = position - Vector3.up * (_mPerVoxel / 2 * height);
            var bottomIdx = default(Vector3Int);
            for (var i = 0; i < 3; i++)
                bottomIdx[i] = (int)(bottomV[i] / _mPerVoxel + .5f);
            return bottomIdx;
        }

        void IHead.Update(in Vector3 position) => Update(in position);
        Vector3Int IHead.BottomCtr(in Vector3 position) => BottomCtr(in position);
    }
}
