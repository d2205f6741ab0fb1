/*
 * Splits vectors into a part along the world up axis and a part in the horizontal plane. ParaS is
 * the y component, ParaV is (0,y,0), PerpV is (x,0,z), and Perp2 is x²+z².
 */
using UnityEngine;

namespace Utils
{
    public static class RevolveVectorExtensions
    {
        private static readonly Vector3 RotationAxis = Vector3.up;
        /// <summary>
        /// HatPerp works out to (1,0,1)/√2 and HatPara to (0,1,0).
        /// </summary>
        public static readonly Vector3 HatPerp = Vector3.one.PerpV().normalized;
        public static readonly Vector3 HatPara = Vector3.one.ParaV().normalized;

        public static float ParaS(this Vector3 v)
        {
            return Vector3.Dot(v, RotationAxis);
        }

        public static Vector3 ParaV(this Vector3 v)
        {
            return v.ParaS() * RotationAxis;
        }

        public static Vector3 PerpV(this Vector3 v)
        {
            return v - v.ParaV();
        }

        public static float Perp2(this Vector3 v)
        {
            return v.PerpV().sqrMagnitude;
        }
    }
}
