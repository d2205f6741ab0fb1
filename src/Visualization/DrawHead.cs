/*
 * Draws a tool head as stacked cylinders using GPU instancing. ReInit must run before the first
 * Update: it reads the mesh, material and local transform of a template cylinder object, then
 * builds one fixed matrix per head cylinder. Each frame, Update moves those matrices to the head's
 * bottom center voxel, recomputing only when that voxel changes, and renders every cylinder in a
 * single instanced call.
 */
using Algo;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utils;
using static Utils.RevolveVectorExtensions;
using Quaternion = UnityEngine.Quaternion;

namespace Visualization
{
    public abstract class ADrawHead : MonoBehaviour, IDrawHead
    {
        public abstract void ReInit(in Head head, in float resolutionMM);

        public abstract void Clear();
    }

    public class DrawHeadCylinders : ADrawHead
    {
        private static readonly Vector3 HatPara = RevolveVectorExtensions.HatPara;
        public GameObject cylinder;

        private IHead _head;
        private float _mPerVoxel;

        private Mesh _cylinderMesh;
        private RenderParams _cylinderRenderParams;
        private Matrix4x4[] _constMatrices;
        private Matrix4x4[] _drawMatrices;
        private Vector3Int _lastPosition;

        private void OnEnable()
        {
        }

        public override void ReInit(in Head head, in float mmPerVoxel)
        {
            _head = head;
            // The incoming size is in millimetres per voxel; dividing by 1000 gives metres per
            // voxel, the unit all matrices use.
            _mPerVoxel = mmPerVoxel / 1000f;

            _cylinderMesh = cylinder.GetComponent<MeshFilter>().mesh;
            _cylinderRenderParams =
                new RenderParams(cylinder.GetComponent<MeshRenderer>().material);

            var localTransform = cylinder.transform;
            var localTrsMat = Matrix4x4.TRS(localTransform.localPosition, localTransform.localRotation,
                localTransform.localScale);
            _constMatrices = TransformToMatrices(localTrsMat, head.Cylinders, _mPerVoxel);
            _drawMatrices = new Matrix4x4[_constMatrices.Length];

            UpdateMatrices(_head.BottomCtr(transform.position));
        }

        public override void Clear()
        {
        }

        private void Update()
        {
            // Matrices are rebuilt only when the transform is flagged as changed and the voxel
            // under the head differs from the last one used.
            if (transform.hasChanged)
            {
                var bottomCtr = _head.BottomCtr(transform.position);
                if (bottomCtr != _lastPosition)
                    UpdateMatrices(bottomCtr);
            }

            Graphics.RenderMeshInstanced(_cylinderRenderParams, _cylinderMesh, 0, _drawMatrices);
        }

        private void UpdateMatrices(in Vector3Int bottomCtr)
        {
            // The +0.5 on x and z centers the head on the voxel column, while y stays at the
            // voxel's bottom; for example, voxel (2,5,3) at 1 mm becomes (0.0025,0.005,0.0035) m.
            var baseT = Matrix4x4.Translate(new Vector3(bottomCtr.x + 0.5f, bottomCtr.y, bottomCtr.z + 0.5f) * _mPerVoxel);
            for (var j = 0; j < _constMatrices.Length; j++)
            {
                _drawMatrices[j] = baseT * _constMatrices[j];
            }

            _lastPosition = bottomCtr;
        }

        private static Matrix4x4[] TransformToMatrices(Matrix4x4 localT, in Head.Cylinder[] cylinders, float mPerVoxel)
        {
            // radDir is (1,0,1)·m, so the scale becomes (r·m, h·m, r·m), which stretches a
            // template cylinder to the given radius and height in voxels.
            Vector3 radDir = Vector3.one.PerpV() * mPerVoxel;
            Vector3 heiDir = HatPara * mPerVoxel;
            return cylinders.Select(c =>
            {
                var scale = radDir * c.Radius + heiDir * c.Height;
                // localT sits on the right, so the template's own offset, rotation and scale apply
                // first, followed by the size and the lift to Bottom voxels.
                return Matrix4x4.TRS(heiDir * c.Bottom, Quaternion.identity, scale) * localT;
            }).ToArray();
        }
    }
}
