// Stand-in for the engine's rendering side: meshes that keep their own vertex and index data,
// mesh filters and renderers, materials, the placeholder primitives (cube, cylinder), cameras,
// particle systems, sprites and textures. Nothing is drawn: Graphics and Gizmos count what each
// frame asked to draw, for the host to read.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine {
    public enum MeshTopology {
        Triangles = 0,
    }

    /// <summary>
    /// Triangle mesh with one submesh; it keeps its own copy of the data it is given.
    /// </summary>
    public class Mesh : Object {
        [SerializeField] private Vector3[] m_Vertices = Array.Empty<Vector3>();
        [SerializeField] private Vector3[] m_Normals = Array.Empty<Vector3>();
        [SerializeField] private int[] m_Indices = Array.Empty<int>();
        [SerializeField] private Bounds m_Bounds;

        public int vertexCount => m_Vertices.Length;

        /// <summary>
        /// 16-bit until set; a 16-bit mesh refuses indices above 65535, which its index buffer
        /// cannot hold.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }

        /// <summary>
        /// Reads and writes copies; new vertices of another count drop the normals.
        /// </summary>
        public Vector3[] vertices {
            get => (Vector3[])m_Vertices.Clone();
            set {
                if (value.Length != m_Vertices.Length) m_Normals = Array.Empty<Vector3>();
                m_Vertices = (Vector3[])value.Clone();
            }
        }

        /// <summary>
        /// Empty until set or recalculated.
        /// </summary>
        public Vector3[] normals {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = (Vector3[])value.Clone();
        }

        /// <summary>
        /// Three indices a triangle; setting them recalculates the bounds.
        /// </summary>
        public int[] triangles {
            get => (int[])m_Indices.Clone();
            set {
                m_Indices = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public Bounds bounds {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public void SetVertices(NativeArray<Vector3> inVertices) => vertices = inVertices.ToArray();

        /// <summary>
        /// Copies the indices, baseVertex added; the stand-in keeps a single submesh of triangles.
        /// </summary>
        public void SetIndices(NativeArray<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) {
            var copy = indices.ToArray();
            for (var i = 0; i < copy.Length; i++)
                copy[i] += baseVertex;
            if (indexFormat == Rendering.IndexFormat.UInt16 && Array.Exists(copy, i => i > ushort.MaxValue)) {
                Debug.LogError("Mesh.SetIndices: indices above 65535 need IndexFormat.UInt32.");
                return;
            }
            m_Indices = copy;
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear(bool keepVertexLayout = true) {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Indices = Array.Empty<int>();
            m_Bounds = default;
        }

        public void RecalculateBounds() {
            if (m_Vertices.Length == 0) {
                m_Bounds = default;
                return;
            }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>
        /// Each vertex gets the normalized sum of its triangles' normals, weighted by their area;
        /// a triangle a, b, c faces along Cross(b - a, c - a), out of a solid wound clockwise.
        /// </summary>
        public void RecalculateNormals() {
            var n = new Vector3[m_Vertices.Length];
            for (var t = 0; t + 2 < m_Indices.Length; t += 3) {
                int a = m_Indices[t], b = m_Indices[t + 1], c = m_Indices[t + 2];
                var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            // Divided by the length, not .normalized: small meshes (millimetre faces) have sums below its 1e-5.
            for (var i = 0; i < n.Length; i++)
                n[i] = n[i].magnitude > 0f ? n[i] / n[i].magnitude : Vector3.zero;
            m_Normals = n;
        }

        /// <summary>
        /// Nothing to do: the stand-in has no GPU.
        /// </summary>
        public void MarkDynamic() { }

        /// <summary>
        /// Nothing to upload; the data stays readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal Mesh Copy() {
            var copy = new Mesh { name = name + " Instance" };
            copy.m_Vertices = m_Vertices;
            copy.m_Normals = m_Normals;
            copy.m_Indices = m_Indices;
            copy.m_Bounds = m_Bounds;
            copy.indexFormat = indexFormat;
            return copy;
        }
    }

    public class MeshFilter : Component {
        [SerializeField] private Mesh m_Mesh;
        private bool _ownsMesh;

        public Mesh sharedMesh {
            get => m_Mesh;
            set {
                m_Mesh = value;
                _ownsMesh = false;
            }
        }

        /// <summary>
        /// This filter's own mesh: the first read copies the shared mesh (or makes an empty one).
        /// </summary>
        public Mesh mesh {
            get {
                if (!_ownsMesh || m_Mesh == null) {
                    m_Mesh = m_Mesh == null ? new Mesh() : m_Mesh.Copy();
                    _ownsMesh = true;
                }
                return m_Mesh;
            }
            set {
                m_Mesh = value;
                _ownsMesh = true;
            }
        }
    }

    /// <summary>
    /// A Component, not a Behaviour, as in the engine: enabled only shows or hides it.
    /// </summary>
    public class Renderer : Component {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material m_Material;
        private bool _ownsMaterial;

        public bool enabled {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Material sharedMaterial {
            get => m_Material;
            set {
                m_Material = value;
                _ownsMaterial = false;
            }
        }

        /// <summary>
        /// This renderer's own material: the first read copies the shared material.
        /// </summary>
        public Material material {
            get {
                if (!_ownsMaterial || m_Material == null) {
                    m_Material = m_Material == null ? new Material() : new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    _ownsMaterial = true;
                }
                return m_Material;
            }
            set {
                m_Material = value;
                _ownsMaterial = true;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object {
        [SerializeField] private Color m_Color = Color.white;

        public Material() { }

        public Material(Material source) {
            name = source.name;
            m_Color = source.m_Color;
        }

        public Color color {
            get => m_Color;
            set => m_Color = value;
        }
    }

    public struct RenderParams {
        public Material material;

        public RenderParams(Material mat) => material = mat;
    }

    /// <summary>
    /// Draws nothing; counts the calls in EngineHost.
    /// </summary>
    public static class Graphics {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld) =>
            EngineHost.CountMesh(mesh);

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged =>
            EngineHost.CountInstances(rparams.material, mesh, instanceData, instanceCount, startInstance);

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, NativeArray<T> instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged =>
            EngineHost.CountInstances(rparams.material, mesh, instanceData.ToArray(), instanceCount, startInstance);
    }

    /// <summary>
    /// Draws nothing; counts the shapes in EngineHost.
    /// </summary>
    public static class Gizmos {
        public static Color color { get; set; } = Color.white;

        public static void DrawWireCube(Vector3 center, Vector3 size) => EngineHost.GizmoBoxesDrawn++;
        public static void DrawLine(Vector3 from, Vector3 to) => EngineHost.GizmoLinesDrawn++;
    }

    public static partial class EngineHost {
        private static readonly List<Mesh> s_drawnMeshes = new();
        private static readonly List<(Material, Mesh, Matrix4x4)> s_drawnInstances = new();

        /// <summary>
        /// Meshes drawn one by one (Graphics.RenderMesh) in the last frame.
        /// </summary>
        public static int MeshesDrawn => s_drawnMeshes.Count;

        /// <summary>
        /// The meshes of the last frame's Graphics.RenderMesh calls, in call order.
        /// </summary>
        public static IReadOnlyList<Mesh> DrawnMeshes => s_drawnMeshes;

        /// <summary>
        /// The material, mesh and matrix of each instance drawn by Graphics.RenderMeshInstanced in
        /// the last frame, in call order.
        /// </summary>
        public static IReadOnlyList<(Material material, Mesh mesh, Matrix4x4 matrix)> DrawnInstances => s_drawnInstances;

        public static int GizmoBoxesDrawn { get; internal set; }
        public static int GizmoLinesDrawn { get; internal set; }

        internal static void CountMesh(Mesh mesh) => s_drawnMeshes.Add(mesh);

        internal static void CountInstances<T>(Material material, Mesh mesh, T[] data, int instanceCount, int startInstance) {
            var n = instanceCount < 0 ? data.Length - startInstance : instanceCount;
            if (startInstance < 0 || startInstance + n > data.Length)
                throw new ArgumentOutOfRangeException(nameof(instanceCount), "startInstance + instanceCount exceeds the instance data.");
            if (data is Matrix4x4[] matrices)
                for (var i = startInstance; i < startInstance + n; i++)
                    s_drawnInstances.Add((material, mesh, matrices[i]));
        }

        static partial void GraphicsBeginFrame() {
            s_drawnMeshes.Clear();
            s_drawnInstances.Clear();
            GizmoBoxesDrawn = 0;
            GizmoLinesDrawn = 0;
        }

        static partial void ResetGraphics() {
            GraphicsBeginFrame();
            Gizmos.color = Color.white;
        }
    }

    public enum PrimitiveType {
        Cylinder = 2,
        Cube = 3,
    }

    public sealed partial class GameObject {
        /// <summary>
        /// A GameObject with a MeshFilter and MeshRenderer; the cube is 1 a side and the cylinder 2
        /// high along y with radius 0.5, both centred at the origin.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? CubeMesh() : CylinderMesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "Default-Material" };
            return go;
        }

        /// <summary>
        /// Four vertices a face so each face has its own normal.
        /// </summary>
        private static Mesh CubeMesh() {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            for (var axis = 0; axis < 3; axis++) {
                foreach (var sign in new[] { 1f, -1f }) {
                    Vector3 n = default, u = default, v = default;
                    n[axis] = sign * 0.5f;
                    // u x v points along n, so the corners run clockwise seen from outside.
                    u[(axis + (sign > 0 ? 1 : 2)) % 3] = 0.5f;
                    v[(axis + (sign > 0 ? 2 : 1)) % 3] = 0.5f;
                    var first = vertices.Count;
                    vertices.AddRange(new[] { n - u - v, n + u - v, n + u + v, n - u + v });
                    indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            }
            return PrimitiveMesh("Cube", vertices, indices);
        }

        /// <summary>
        /// 20 sides; side and caps have their own vertices, so the side is smooth and the caps flat.
        /// </summary>
        private static Mesh CylinderMesh() {
            const int sides = 20;
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            for (var i = 0; i <= sides; i++) {
                var a = 2f * Mathf.PI * i / sides;
                var rim = new Vector3(0.5f * MathF.Cos(a), 0f, 0.5f * MathF.Sin(a));
                vertices.Add(rim - Vector3.up);
                vertices.Add(rim + Vector3.up);
                if (i == sides) continue;
                var b = 2 * i;
                indices.AddRange(new[] { b, b + 1, b + 3, b, b + 3, b + 2 });
            }
            foreach (var y in new[] { -1f, 1f }) {
                var centre = vertices.Count;
                vertices.Add(new Vector3(0f, y, 0f));
                for (var i = 0; i < sides; i++) {
                    var a = 2f * Mathf.PI * i / sides;
                    vertices.Add(new Vector3(0.5f * MathF.Cos(a), y, 0.5f * MathF.Sin(a)));
                    int p = centre + 1 + i, q = centre + 1 + (i + 1) % sides;
                    indices.AddRange(y < 0 ? new[] { centre, p, q } : new[] { centre, q, p });
                }
            }
            return PrimitiveMesh("Cylinder", vertices, indices);
        }

        private static Mesh PrimitiveMesh(string name, List<Vector3> vertices, List<int> indices) {
            var mesh = new Mesh { name = name, vertices = vertices.ToArray(), triangles = indices.ToArray() };
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public class Camera : Behaviour { }

    /// <summary>
    /// Emits nothing; keeps whether it is playing.
    /// </summary>
    public class ParticleSystem : Component {
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Sprite : Object { }

    public class Texture2D : Object { }
}

namespace UnityEngine.Rendering {
    public enum IndexFormat {
        UInt16 = 0,
        UInt32 = 1,
    }
}

namespace UnityEngine.Pool {
    /// <summary>
    /// Placeholder: the scripts only name this namespace in a using line.
    /// </summary>
    public interface IObjectPool<T> where T : class { }
}
