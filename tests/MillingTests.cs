/*
 * Runs the example scene with its milling head and voxel workpiece and checks what reaches the
 * renderer: instanced boxes for uncut chunks, meshes for cut ones, the volume text, the overlay
 * labels, bit switching and the workpiece dialog. The workpiece is split into cubic chunks of 62
 * voxels, at one millimetre per voxel. Boxes reads the drawn cube instances back as bounds, and
 * EachChunkOnce checks that they tile exactly the uncut chunks. Cut drives the machine and
 * predicts the removed voxels from the head's per-layer radii. The KdTree test feeds the tree
 * directly through its update queue, with no scene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Visualization;
using Xunit;

public class MillingTests : SceneTest {
    /// <summary>
    /// Chunk counts round up, so a side of 100 voxels gives two chunks, the second 38 voxels long.
    /// </summary>
    private const int VoxelsPerChunk = 62;

    /// <summary>
    /// The example's scene in play; Dispose quits it, so the worker thread stops.
    /// </summary>
    private static void Play(Action<Scene> body) {
        // The scene is built before play starts, so its components already exist on the first
        // frame.
        var s = Scene.Build();
        EngineHost.StartPlay();
        body(s);
    }

    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-6f, $"expected {expected}, got {actual}");

    /// <summary>
    /// ClosestPoint returns the point unchanged only when it lies inside the box or on its faces.
    /// </summary>
    private static bool Inside(Bounds box, Vector3 p) => box.ClosestPoint(p) == p;

    /// <summary>
    /// The workpiece's boxes drawn in the last frame, in workpiece space, with their material.
    /// </summary>
    private static List<(Bounds box, Material material)> Boxes(Scene s) {
        // Only instances of the workpiece cube mesh count. The matrix translation column gives the
        // centre, shifted into workpiece space, and the diagonal is read as the box size, which
        // holds while the instances carry no rotation.
        var cube = s.Workpiece.cube.GetComponent<MeshFilter>().mesh;
        var origin = s.Workpiece.transform.position;
        return EngineHost.DrawnInstances.Where(d => d.mesh == cube).Select(d => (new Bounds(
            new Vector3(d.matrix.m03, d.matrix.m13, d.matrix.m23) - origin,
            new Vector3(d.matrix.m00, d.matrix.m11, d.matrix.m22)), d.material)).ToList();
    }

    /// <summary>
    /// Asserts that every chunk of the workpiece lies in exactly one box unless taken, and in none
    /// if taken.
    /// </summary>
    private static void EachChunkOnce(IEnumerable<Bounds> boxes, ICollection<Vector3Int> taken, Vector3Int nVoxel, float mPerVoxel) {
        // Rounding up: (100 + 61) / 62 = 2 chunks.
        var n = new Vector3Int();
        for (var i = 0; i < 3; i++)
            n[i] = (nVoxel[i] + VoxelsPerChunk - 1) / VoxelsPerChunk;
        for (var x = 0; x < n.x; x++)
        for (var y = 0; y < n.y; y++)
        for (var z = 0; z < n.z; z++) {
            var chunk = new Vector3Int(x, y, z);
            var centre = new Vector3();
            // The centre is the chunk's start plus half its length, and the last chunk is clipped
            // to nVoxel. For chunk 1 of a 100-voxel side: (124 + 38) × 0.001 / 2 = 0.081 m, midway
            // between 0.062 and 0.1.
            for (var i = 0; i < 3; i++)
                centre[i] = (2 * chunk[i] * VoxelsPerChunk + Math.Min(VoxelsPerChunk, nVoxel[i] - chunk[i] * VoxelsPerChunk)) * mPerVoxel / 2;
            // Counting the boxes that hold each centre catches both gaps (zero) and overlaps (two
            // or more).
            Assert.True(boxes.Count(b => Inside(b, centre)) == (taken.Contains(chunk) ? 0 : 1), $"chunk {chunk}");
        }
    }

    /// <summary>
    /// Lowers the head 2 mm into the workpiece's top and moves it 10 mm along x; returns the voxels
    /// that the head's positions cover, once the text shows them removed.
    /// </summary>
    private static HashSet<Vector3Int> Cut(Scene s) {
        // Both legs use the same depth, so the second leg slides along x at the bottom of the
        // first.
        var removed = new HashSet<Vector3Int>();
        var radii = s.MillingHead.Head.Radii();
        var size = s.Workpiece.dimensionsMm;
        var home = s.MillingHead.BottomCtr();
        foreach (var x in new[] { 0, 10 }) {
            // The head height is truncated to whole millimetres, and 2 mm more puts the tip that
            // far below the top.
            var depth = (int)s.HeadAboveWorkpieceMm + 2;
            s.Machine.UpdateTargetAbsoluteMm(new Vector3(x, -depth, 0));
            // Runs every frame until the head arrives, so voxels swept in transit are counted too.
            // Layer k sits k voxels above the bottom centre and removes voxels strictly inside its
            // radius, clipped to the workpiece.
            Until(() => {
                var b = s.MillingHead.BottomCtr();
                for (var k = 0; k < radii.Length; k++)
                for (var dx = -radii[k]; dx <= radii[k]; dx++)
                for (var dz = -radii[k]; dz <= radii[k]; dz++) {
                    var v = b + new Vector3Int(dx, k, dz);
                    if (dx * dx + dz * dz < radii[k] * radii[k] && v.x >= 0 && v.y >= 0 && v.z >= 0 && v.x < size.x && v.y < size.y && v.z < size.z)
                        removed.Add(v);
                }
                // Arrival is checked in voxels: home plus the target offset, one voxel per
                // millimetre.
                return b == home + new Vector3Int(x, -depth, 0);
            }, "the head at x " + x);
        }
        // Each voxel is one cubic millimetre, so the removed total in the text equals the voxel
        // count, shown with one decimal.
        Until(() => s.VolumeText.text.Contains($"Σ {removed.Count:F1} mm³"), "the volume text");
        return removed;
    }

    [Fact]
    public void HeadCarvesTheWorkpieceItMovesThrough() => Play(s => {
        // Particles started by hand are stopped again while nothing is being cut, and play once
        // cutting has happened.
        s.Particles.Play();
        // The uncut 100 × 20 × 100 mm workpiece is drawn as one box of 0.1 × 0.02 × 0.1 m, with no
        // meshes.
        Until(() => Boxes(s).Count == 1, "one box");
        Near(new Vector3(0.1f, 0.02f, 0.1f), Boxes(s)[0].box.size);
        Assert.Equal(0, EngineHost.MeshesDrawn);
        Assert.False(s.Particles.isPlaying);

        var removed = Cut(s);
        Assert.NotEmpty(removed);
        // The third text line holds the remaining volume: 200000 minus the removed voxels.
        Assert.Equal($"übrig: {100 * 20 * 100 - removed.Count:F1} mm³", s.VolumeText.text.Split('\n')[2]);
        EngineHost.RunFrame();
        // Dividing each mesh's bounds centre by the chunk size in metres and truncating gives its
        // chunk index.
        var meshed = EngineHost.DrawnMeshes.Select(m => m.bounds.center / (VoxelsPerChunk * 0.001f))
            .Select(c => new Vector3Int((int)c.x, (int)c.y, (int)c.z)).ToHashSet();
        // Every meshed chunk holds at least one removed voxel.
        Assert.Subset(meshed, removed.Select(v => new Vector3Int(v.x / VoxelsPerChunk, v.y / VoxelsPerChunk, v.z / VoxelsPerChunk)).ToHashSet());
        // Meshed chunks carry no box, and every other chunk carries exactly one.
        EachChunkOnce(Boxes(s).Select(b => b.box), meshed, s.Workpiece.dimensionsMm, 0.001f);
        Assert.True(s.Particles.isPlaying);
    });

    [Fact]
    public void OverlayShowsCountsTimingsAndVerticesPerQuad() => Play(s => {
        // After a cut there are quads to count.
        Cut(s);
        EngineHost.RunFrame();
        var stats = s.Workpiece.GetCppInfo();
        var labels = EngineHost.GUILabels;
        Assert.True(stats.nQuads > 0);
        foreach (var name in new[] { "nChunks:", "nQuads:", "nVerts:", "nTrias:", "Process Updates:" })
            Assert.Contains(name, labels);
        foreach (var count in new[] { stats.nChunks, stats.nQuads, stats.nVerts, stats.nTrias })
            Assert.Contains(Utils.Helpers.MemoryNotation(count), labels);
        Assert.Contains(labels, l => l.StartsWith("max:") && l.EndsWith("ms"));
        // There is a single per-chunk line. The per-quad figure is vertices over quads with three
        // decimals.
        Assert.Single(labels, l => l.EndsWith(" per Chunk"));
        Assert.Contains($"{stats.nVerts / (double)stats.nQuads:F3} per Quad", labels);
    });

    [Fact]
    public void SwitchingBitsRebuildsTheHeadAndAnUncutWorkpiece() => Play(s => {
        Until(() => Boxes(s).Count == 1, "one box");
        // The starting bit has 20 layers of radius 3.
        Assert.Equal(Enumerable.Repeat(3, 20), s.MillingHead.Head.Radii());
        var home = s.MillingHead.BottomCtr();
        Cut(s);
        // The head goes back home before the switch.
        s.Machine.UpdateTargetAbsoluteMm(Vector3.zero);
        Until(() => s.MillingHead.BottomCtr() == home, "the head at home");

        // Bit 0 gives 15 layers of radius 2, and only its object is active.
        s.Tools.SwitchToRouterBit(0);
        Assert.Equal(Enumerable.Repeat(2, 15), s.MillingHead.Head.Radii());
        Assert.True(s.Tools.routerBitList[0].activeSelf);
        Assert.False(s.Tools.routerBitList[1].activeSelf);
        // Switching also resets the workpiece: one box, no meshes and no removed volume.
        Until(() => Boxes(s).Count == 1, "one box");
        Assert.Equal(0, EngineHost.MeshesDrawn);
        Assert.Equal((0d, 0d), s.Workpiece.GetRemovedVolume());
    });

    [Fact]
    public void ConeBitGivesRadiiGrowingLayerByLayer() => Play(s => {
        EngineHost.RunFrame();
        // Apex 5 mm below the pivot, a rim of radius 5 mm 5 mm above it.
        var vertices = new List<Vector3> { new(0, -0.005f, 0), new(0, 0.005f, 0) };
        // Index 0 is the apex and index 1 the rim centre. Each step adds one side triangle (0,
        // next, 2+i) and one cap triangle (1, 2+i, next), and the modulo closes the ring back to
        // index 2.
        var triangles = new List<int>();
        for (var i = 0; i < 16; i++) {
            var a = 2 * Mathf.PI * i / 16;
            vertices.Add(new Vector3(0.005f * MathF.Cos(a), 0.005f, 0.005f * MathF.Sin(a)));
            var next = 2 + (i + 1) % 16;
            triangles.AddRange(new[] { 0, next, 2 + i, 1, 2 + i, next });
        }
        var cone = new GameObject("Cone", typeof(MeshFilter));
        cone.transform.SetParent(s.MillingHead.transform, false);
        cone.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        s.MillingHead.inputMesh = cone;
        s.MillingHead.Reinit();
        // Ten layers of one millimetre span the 10 mm cone, and the radius grows by one every two
        // layers, from 1 to 5.
        Assert.Equal(new[] { 1, 1, 2, 2, 3, 3, 4, 4, 5, 5 }, s.MillingHead.Head.Radii());
        // The cone's bounds reach 5 mm either way along the axis; the bottom cylinder (radius 1, two
        // layers) sits on the outer bottom.
        var head = (Algo.Head)s.MillingHead.Head;
        // Cylinders[0] is taken as the bottom cylinder the comment above describes.
        var (bounds, bottom, mm) = (head.CBounds, head.Cylinders[0], 0.001f);
        var c = bounds.Center;
        // A 2 mm cube 3 mm above the centre fits inside. A 2 × 20 × 2 mm column reaches 10 mm
        // either way, past the 5 mm extent.
        Assert.True(bounds.Encapsulates(new Bounds(c + new Vector3(0, 3, 0) * mm, Vector3.one * 2 * mm)));
        Assert.False(bounds.Encapsulates(new Bounds(c, new Vector3(2, 20, 2) * mm)));
        Assert.True(bounds.Intersection(bottom, mm, new Bounds(c + new Vector3(0, -4, 0) * mm, Vector3.one * mm / 2)));
        Assert.False(bounds.Intersection(bottom, mm, new Bounds(c + new Vector3(0, -6, 0) * mm, Vector3.one * mm / 2)));
    });

    /// <summary>
    /// The slider's ends put the locator 5 mm below and 5 mm above its parent's origin.
    /// </summary>
    [Theory]
    [InlineData(0f, -0.005f)]
    [InlineData(1f, 0.005f)]
    public void SliderMovesTheLocatorAQuarterBitLength(float value, float y) => Play(s => {
        EngineHost.RunFrame();
        s.RouterBitHeightSlider.value = value;
        Assert.Equal(y, s.RouterBitLocator.localPosition.y, 6);
    });

    [Fact]
    public void DialogMakesAClampedWorkpieceOfTheChosenMaterial() => Play(s => {
        // Before the button is clicked no SubCanvas exists, and the click opens exactly one
        // dialog.
        EngineHost.RunFrame();
        s.Ui.createCreateWorkpieceUI();
        var first = GameObject.FindGameObjectWithTag("SubCanvas");
        Click(s.CreateWorkpieceButton);
        var dialog = Assert.Single(GameObject.FindGameObjectsWithTag("SubCanvas"));
        Assert.False(first);
        var form = dialog.GetComponent<CreateWorkpieceCanvas>();
        Assert.Equal(("100", "100", "20"), (form.dimensionWidth.text, form.dimensionDepth.text, form.dimensionHeight.text));
        // Non-numeric input is rejected and leaves the field empty.
        form.dimensionDepth.text = "abc";
        Assert.Equal("", form.dimensionDepth.text);
        // Width 250 and height 30 are kept, while 1200 typed as depth leaves 120 in the field.
        form.dimensionWidth.text = "250";
        form.dimensionDepth.text = "1200";
        form.dimensionHeight.text = "30";
        form.materialDropdown.value = 1;
        Assert.Equal("120", form.dimensionDepth.text);

        Click(dialog.transform.Find("CreateWorkpiecePanel/Content/CreateButton"));
        // The dimensions are stored as width, height, depth.
        Assert.Equal(new Vector3Int(250, 30, 120), s.Workpiece.dimensionsMm);
        // The boxes drawn fill the new size.
        Until(() => Math.Abs(Boxes(s).Sum(b => b.box.size.x * b.box.size.y * b.box.size.z) - 0.25 * 0.03 * 0.12) < 1e-7
            && s.VolumeText.text.EndsWith($"übrig: {250 * 30 * 120:F1} mm³"), "the new workpiece");
        // Dropdown index 1 selects the second workpiece material, and the dialog closes after
        // creating the workpiece.
        Assert.Same(s.Tools.workpieceMaterials[1], Boxes(s)[0].material);
        Assert.Empty(GameObject.FindGameObjectsWithTag("SubCanvas"));
    });

    [Fact]
    public void KdTreeBoxesCoverExactlyTheChunksNotRemoved() {
        var queue = new ConcurrentQueue<IRenderUpdate>();
        // 3 × 2 × 3 chunks give 18 ids.
        var nVoxel = new Vector3Int(3, 2, 3) * VoxelsPerChunk;
        var tree = new Algo.KdTree(nVoxel, queue, 0.001f);
        var shown = new Dictionary<int, Bounds>();
        var removed = new List<Vector3Int>();
        var n = new Vector3Int(3, 2, 3);
        for (var i = 0; i <= 18; i++) {
            // A CsNew update adds a box under its id. Any other type removes one, and that id must
            // currently be shown.
            while (queue.TryDequeue(out var update)) {
                var m = update.Matrix();
                if (update.Type() == IRenderUpdate.EType.CsNew)
                    shown.Add(update.Id(), new Bounds(new Vector3(m.m03, m.m13, m.m23), new Vector3(m.m00, m.m11, m.m22)));
                else
                    Assert.True(shown.Remove(update.Id()));
            }
            // The summed box volume, in units of one chunk (0.062 m cubed), must equal the chunks
            // not yet removed.
            EachChunkOnce(shown.Values, removed, nVoxel, 0.001f);
            // In chunks: no box reaches past the chunks it should cover.
            Assert.Equal(18 - removed.Count, shown.Values.Sum(b => b.size.x * b.size.y * b.size.z) / Math.Pow(0.062, 3), 3);
            if (i == 18) break;
            // Every chunk once, in a scattered order; each removed again at once.
            var id = i * 7 % 18;
            tree.Remove(id);
            removed.Add(Utils.Helpers.IndexToVector(id, n));
            // Removing the same id a second time queues no update.
            var count = queue.Count;
            tree.Remove(id);
            Assert.Equal(count, queue.Count);
        }
        // Once all 18 chunks are removed, no box remains.
        Assert.Empty(shown);
    }
}
