/*
 * Tests the voxel cutting library through Api: a head of stacked disc layers is put down on a
 * block of voxels, and each cut returns the volume removed and a batch of per-chunk mesh updates.
 * Each test builds its own Api from a block size, a voxel edge, a vertex-combining flag and a
 * fixed Head, then cuts through Cut. Expected results follow a rule the tests rebuild by hand:
 * layer l sits at y + l and removes the voxels whose dx² + dz² is below its radius squared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Cpp;
using UnityEngine;
using Xunit;

public class GbmTests : SceneTest {
    /// <summary>
    /// Layer l, counted up from the cut position, has radius r[l]; the other members are empty or
    /// return defaults.
    /// </summary>
    private sealed class Head(params int[] r) : IHead {
        public int[] Radii() => r;
        public int Height() => r.Length;
        public void Update(in Vector3 position) { }
        public Vector3Int BottomCtr(in Vector3 position) => default;
        public void DrawGizmo() { }
    }

    /// <summary>Puts the head down; the batch copied into meshes and disposed; null when none.</summary>
    private static List<(int id, UpdateType type, Mesh mesh)> Cut(Api api, Vector3Int p, out double m3) {
        // ToList runs the lazy Select before the batch is disposed, so each mesh is copied while
        // the batch still lives.
        using var batch = api.Update(p, out m3);
        return batch?.Select(u => {
            var mesh = u.CopyToMesh(null);
            CppUpdate.FinalizeMesh(mesh);
            return (u.ID, u.Type, mesh);
        }).ToList();
    }

    private static double Vol(int n, float m = 0.001f) => n * (double)m * m * m;

    [Fact]
    public void CutReturnsVolumeMeshesAndStats() {
        using var api = new Api(new Vector3Int(40, 10, 40), 0.001f, false, new Head(2, 2, 2));
        var batch = Cut(api, new Vector3Int(20, 8, 20), out var m3);
        // Radius 2 keeps dx and dz in -1..1, which is 9 voxels a layer; at y 8, layers 8 and 9 are
        // inside and layer 10 is above the block, so 18.
        Assert.Equal(Vol(18), m3, 1e-15);
        var (id, type, mesh) = Assert.Single(batch);
        Assert.Equal((0, UpdateType.New), (id, type));
        Assert.Equal((1ul, (ulong)mesh.vertexCount), (api.Stats().nChunks, api.Stats().nVerts));
        // Holes a voxel apart, whose faces join into no larger quads: a chunk of more vertices than
        // 16-bit indices reach.
        using var holes = new Api(new Vector3Int(62, 62, 62), 0.001f, false, new Head(Enumerable.Range(0, 62).Select(k => 1 - k % 2).ToArray()));
        // x and z take the odd values 1..21, so 120 plunges leave (21, 21) for the cut below; each
        // plunge removes one voxel in every other layer.
        for (var i = 0; i < 120; i++)
            holes.Update(new Vector3Int(1 + i % 11 * 2, 0, 1 + i / 11 * 2), out _)?.Dispose();
        var big = Assert.Single(Cut(holes, new Vector3Int(21, 0, 21), out _)).mesh;
        Assert.InRange(big.vertexCount, 65536, int.MaxValue);
        Assert.Equal(holes.Stats().nTrias * 3, (ulong)big.triangles.Length);
    }

    /// <summary>Cuts on a 70x6x8 workpiece (two chunks) against a voxel grid carved by the rule.</summary>
    [Fact]
    public void MeshesEncloseTheSolidLeft() {
        var dim = new Vector3Int(70, 6, 8);
        const float m = 0.002f;
        int[] radii = { 3, 2, 1, 4 };
        var cut = new bool[70, 6, 8];
        bool Solid(Vector3Int q) => q.x >= 0 && q.y >= 0 && q.z >= 0 && q.x < 70 && q.y < 6 && q.z < 8 && !cut[q.x, q.y, q.z];
        var meshes = new Dictionary<int, Mesh>();
        using var api = new Api(dim, m, false, new Head(radii));
        // The repeat of (62, 3, 4) finds nothing, so n is 0 and the batch is null; (68, -2, 0)
        // starts below the block, and Solid drops its first two layers.
        foreach (var p in new[] { new Vector3Int(62, 3, 4), new(62, 3, 4), new(20, 0, 4), new(68, -2, 0), new(5, 1, 7), new(63, 2, 5), new(65, 0, 2) }) {
            var n = 0;
            for (var x = 0; x < 70; x++)
                for (var l = 0; l < radii.Length; l++)
                    for (var z = 0; z < 8; z++) {
                        int y = p.y + l, dx = x - p.x, dz = z - p.z;
                        if (!Solid(new(x, y, z)) || dx * dx + dz * dz >= radii[l] * radii[l]) continue;
                        cut[x, y, z] = true;
                        n++;
                    }
            var batch = Cut(api, p, out var m3);
            Assert.Equal(Vol(n, m), m3, 1e-15);
            Assert.Equal(n == 0, batch == null);
            foreach (var (id, type, mesh) in batch ?? new()) {
                // An id seen before must come back as Update; the face check reads the latest mesh
                // of each chunk.
                Assert.Equal(meshes.ContainsKey(id) ? UpdateType.Update : UpdateType.New, type);
                meshes[id] = mesh;
            }
            // every voxel face between solid and empty (or outside) is covered once, by a triangle facing out
            var faces = new List<(Vector3Int, int)>();
            foreach (var mesh in meshes.Values) {
                Vector3[] v = mesh.vertices, nv = mesh.normals;
                var t = mesh.triangles;
                foreach (var c in v)
                    for (var k = 0; k < 3; k++)
                        Assert.InRange(Math.Round(c[k] / m), Math.Max(0, c[k] / m - 1e-3), Math.Min(dim[k], c[k] / m + 1e-3));
                Assert.All(t, i => Assert.InRange(i, 0, v.Length - 1));
                for (var i = 0; i < t.Length; i += 3) {
                    Vector3 a = v[t[i]] / m, b = v[t[i + 1]] / m, c = v[t[i + 2]] / m, lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c));
                    var nt = Vector3.Cross(b - a, c - a);
                    // Vertices lie on whole voxel points, so the normal's parts are integers and
                    // the first nonzero one names the axis; the next line demands that the others
                    // be 0.
                    var axis = Enumerable.Range(0, 3).First(k => Math.Abs(nt[k]) > 0.5f);
                    Assert.Equal(Math.Abs(nt[axis]), nt.magnitude, 3);
                    foreach (var j in t.Skip(i).Take(3)) Assert.True(Vector3.Dot(nv[j], nt) > 0.99f * nt.magnitude);
                    // d is axis * 2, plus 1 when the face points to +, so a triangle facing +y
                    // gives d 3.
                    int u = axis == 0 ? 1 : 0, w = axis == 2 ? 1 : 2, d = axis * 2 + (nt[axis] > 0 ? 1 : 0);
                    double Side(Vector3 e, Vector3 f, double qu, double qw) => (f[u] - e[u]) * (qw - e[w]) - (f[w] - e[w]) * (qu - e[u]);
                    // sample points off every diagonal of an integer rectangle
                    for (var cu = (int)lo[u]; cu < hi[u]; cu++)
                        for (var cw = (int)lo[w]; cw < hi[w]; cw++) {
                            // Offsets just off 0.5 keep samples off a quad's diagonal, so each
                            // sample lands in exactly one of the quad's two triangles.
                            double qu = cu + 0.501, qw = cw + 0.500001, s1 = Side(a, b, qu, qw), s2 = Side(b, c, qu, qw), s3 = Side(c, a, qu, qw);
                            if (s1 * s2 < 0 || s2 * s3 < 0) continue;
                            var vox = Vector3Int.zero;
                            (vox[axis], vox[u], vox[w]) = ((int)Math.Round(a[axis]) - d % 2, cu, cw);
                            faces.Add((vox, d));
                        }
                }
            }
            // x varies slowest (48 = 6 * 8); the neighbour steps -1 on axis d / 2 for even d and
            // +1 for odd d, as d is coded above.
            var expected = from i in Enumerable.Range(0, 70 * 6 * 8)
                           let q = new Vector3Int(i / 48, i / 8 % 6, i % 8)
                           from d in Enumerable.Range(0, 6)
                           let o = q + new Vector3Int(d / 2 == 0 ? 1 : 0, d / 2 == 1 ? 1 : 0, d / 2 == 2 ? 1 : 0) * (d % 2 * 2 - 1)
                           where Solid(q) && !Solid(o)
                           select (q, d);
            // The lists are compared sorted, not as sets, so a face drawn twice fails as well as
            // one left uncovered.
            Assert.Equal(expected.OrderBy(f => f.ToString()), faces.OrderBy(f => f.ToString()));
        }
    }

    [Fact]
    public void CutAcrossChunkBordersUpdatesEachChunk() {
        var nChunks = new Vector3Int(3, 1, 3);
        using var api = new Api(new Vector3Int(130, 10, 130), 0.001f, false, new Head(3, 3, 3));
        var held = new Dictionary<int, Mesh>();
        // Radius 3 at (62, 62) spans x and z 60..64, so it reaches the chunks beside and diagonal
        // to chunk 0; the cut at (30, 30) stays in chunk 0.
        foreach (var (p, chunks) in new[] { (new Vector3Int(62, 5, 62), new[] { 0, 1, 3, 4 }), (new(30, 5, 30), new[] { 0 }) }) {
            var batch = Cut(api, p, out _);
            var ids = chunks.Select(k => Utils.Helpers.VectorToIndex(new Vector3Int(k % 3, 0, k / 3), nChunks));
            Assert.Equal(ids, batch.Select(r => r.id).OrderBy(i => i));
            foreach (var r in batch) held[r.id] = r.mesh;
            var (s, trias) = (api.Stats(), (ulong)held.Values.Sum(h => h.triangles.Length / 3));
            // Chunk 0 already exists at the second cut, so the count stays 4; each chunk counts 1
            // << 15 bytes, and each quad two triangles.
            Assert.Equal((4ul, 4ul << 15, trias, trias / 2, (ulong)held.Values.Sum(h => h.vertexCount)), (s.nChunks, s.nBytes, s.nTrias, s.nQuads, s.nVerts));
        }
    }

    /// <summary>Chunk 0 emptied whole, 1 carved; then 1 (meshed) and 2 (whole) emptied.</summary>
    [Fact]
    public void EmptiedChunksAreDeleted() {
        using var api = new Api(new Vector3Int(130, 10, 10), 0.001f, false, new Head(Enumerable.Repeat(70, 10).ToArray()));
        // Radius 70 at x 31 clears x 0..100 in every row (69² + 5² < 4900, 70² is not): chunk 0
        // goes whole before it ever had a mesh, and chunk 1 is carved.
        Assert.Equal(new[] { (0, UpdateType.DelSolid, true), (1, UpdateType.New, false) },
            Cut(api, new Vector3Int(31, 0, 5), out _).Select(r => (r.id, r.type, r.mesh == null)));
        Assert.Equal(new[] { (1, UpdateType.Del, true), (2, UpdateType.DelSolid, true) },
            Cut(api, new Vector3Int(100, 0, 5), out var m3).Select(r => (r.id, r.type, r.mesh == null)));
        // The second cut takes the columns left, x 101..129: 29 * 10 * 10 = 2900.
        Assert.Equal(Vol(2900), m3, 1e-15);
        var s = api.Stats();
        Assert.Equal((0ul, 0ul, 0ul, 0ul), (s.nChunks, s.nQuads, s.nVerts, s.nTrias));
    }

    [Fact]
    public void CombinedVerticesAreFewer() {
        int Verts(bool combine) {
            using var api = new Api(new Vector3Int(40, 10, 40), 0.001f, combine, new Head(4, 3, 2));
            return Assert.Single(Cut(api, new Vector3Int(20, 7, 20), out _)).mesh.vertexCount;
        }
        Assert.InRange(Verts(true), 1, Verts(false) - 1);
    }

    [Theory]
    [InlineData(-10, 0, 20)]
    [InlineData(20, 10, 20)]
    [InlineData(20, -3, 20)]
    [InlineData(20, 5, 43)]
    public void HeadOutsideRemovesNothing(int x, int y, int z) {
        using var api = new Api(new Vector3Int(40, 10, 40), 0.001f, false, new Head(2, 2, 2));
        Assert.Null(Cut(api, new Vector3Int(x, y, z), out var m3));
        Assert.Equal(0d, m3);
        Assert.Equal(0ul, api.Stats().nChunks);
    }

    [Fact]
    public void WorkpieceLogsTheLibraryVersionAtStart() {
        var cube = new GameObject("Cube");
        cube.AddComponent<MeshFilter>();
        cube.AddComponent<MeshRenderer>();
        new GameObject("Workpiece").AddComponent<Workpiece>().cube = cube;
        // One frame starts the Workpiece, and its log must then quote the exact string the library
        // returns.
        EngineHost.RunFrame();
        var version = Marshal.PtrToStringAnsi(CApi.GBM_GetVersionInfo());
        Assert.Matches(@"^GBM \d+\.\d+", version);
        lock (Log) Assert.Contains("GBM DLL Version: " + version, Log);
    }
}
