/*
 * Render update carrying an instance ID and a transform matrix; it always reports CsNew and cannot
 * be viewed as native updates, because AsCppUpdates throws.
 */
namespace Algo {
    public readonly struct CsRenderUpdate : Visualization.IRenderUpdate {
        private readonly int _id;
        private readonly UnityEngine.Matrix4x4 _matrix;
        int Visualization.IRenderUpdate.Id() => _id;

        public Visualization.IRenderUpdate.EType Type() => Visualization.IRenderUpdate.EType.CsNew;

        private CsRenderUpdate(in int id, in UnityEngine.Matrix4x4 matrix) {
            _id = id;
            _matrix = matrix;
        }

        public static CsRenderUpdate  Update(in int index, in UnityEngine.Matrix4x4 matrix) => new 
            CsRenderUpdate(in index, in matrix);

        /// <summary>
        /// Consumers must branch on Type() before calling AsCppUpdates.
        /// </summary>
        public Cpp.ICppUpdates AsCppUpdates() => throw new System.NotSupportedException();
        public UnityEngine.Matrix4x4   Matrix() => _matrix;
    }
}
