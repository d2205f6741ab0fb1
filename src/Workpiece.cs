/*
 * Holds the workpiece model. OnEnable builds a WorkPieceRenderer over the cube's mesh and a
 * BackgroundFront, and ReInit sizes the background from dimensionsMm and resolutionMm using the
 * milling head's Head. Each Update retries ReInit until it succeeds, then passes the moved head's
 * position to the background, renders it and refreshes the volume label. Disabling clears the
 * renderer and disposes the background; enabling rebuilds both.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Cpp;
using TMPro;
using Unity.IO.LowLevel.Unsafe;
using UnityEngine;

using Visualization;
using static Visualization.ADrawHead;

public class Workpiece : MonoBehaviour
{

    public Vector3Int dimensionsMm = new Vector3Int(400, 100, 400);

    public float resolutionMm = 10f;

    public bool combineVertices;

    public GameObject cube;

    public MillingHead millingHead;

    private bool _ready;

    private WorkPieceRenderer _renderer;

    private IBackground _background;
    public TMP_Text volumeText;
    private double _volumeMm3;

    void Start()
    {
        string version = Marshal.PtrToStringAnsi(CApi.GBM_GetVersionInfo());
        Debug.Log("GBM DLL Version: " + version);
    }
    
    private void OnEnable()
    {
        _ready = false;
        Debug.Log("OnEnable");
        var vertexColorCube = cube.GetComponent<MeshFilter>();
        var meshRenderer = cube.GetComponent<MeshRenderer>();
        // This is only the initial matrix; Update replaces it every frame with localToWorldMatrix.
        _renderer = new WorkPieceRenderer(vertexColorCube.mesh, new RenderParams(meshRenderer.material), Matrix4x4.TRS(transform.position, transform.rotation, transform.localScale));
        _background = new Algo.BackgroundFront();

        ReInit();
    }

    private void OnApplicationQuit()
    {
        _ready = false;
        _renderer?.Clear();
        _background?.Dispose();
        _background = null;
    }

    private void OnDisable()
    {
        OnApplicationQuit();
    }

    public bool ReInit()
    {
        _ready = false;
        _renderer.Clear();
        // ReInit reports failure until the milling head has built its Head, and Update keeps
        // retrying each frame until it succeeds.
        if (millingHead is null || !millingHead.IsReady())
            return _ready;
        // The starting volume for the remaining-volume label; for example, 400 × 100 × 400 gives
        // 16,000,000 mm³.
        _volumeMm3 = dimensionsMm.x * dimensionsMm.y * dimensionsMm.z;
        _ready = _background.Reinit(dimensionsMm, resolutionMm, combineVertices, millingHead.Head);
        return _ready;
    }

    private void Update()
    {
        if (!_ready && !ReInit()) return;
        _renderer.SetTransform(transform.localToWorldMatrix);
        Dispatch();
        _renderer.Update(this._background);
        UpdateVolumeText();

    }

    private void UpdateVolumeText()
    {
        if (volumeText == null || _background == null) return;
        var volume = _background.GetRemovedVolume();
        double removedVolumeM3 = volume.Item1;
        double totalVolumeM3 = volume.Item2;

        // The background reports m³, and 1 m³ is 1e9 mm³, so 0.000002 m³ shows as 2000.0. The last
        // line subtracts the second value from the starting volume.
        double removedVolumeMm3 = removedVolumeM3 * 1e9; //convert in mm3
        double totalVolumeMm3 = totalVolumeM3 * 1e9; //convert in mm3
        volumeText.text = $"Δ {removedVolumeMm3:F1} mm³\nΣ {totalVolumeMm3:F1} mm³\nübrig: {_volumeMm3-totalVolumeMm3:F1} mm³";
    }

    private void Dispatch()
    {
        // The head position is converted into workpiece space and sent to the background only when
        // its transform is flagged as changed.
        if (millingHead.transform.hasChanged)
        {
            var bottomCtr = millingHead.BottomCtr();
            _background.TryDispatch(bottomCtr);
        }
    }

    private void OnDrawGizmosSelected()
    {
        // only draw gizmos in play mode once the background exists
        if (!Application.isPlaying || _background == null)
            return;
        _background.DrawGizmoSelected();
    }

    public WorkPeaceRenderStats GetInfo()
    {
        return _renderer.Info;
    }

    public WorkpieceStats GetCppInfo()
    {
        return _background.GetCppInfo();
    }

    public (double, double) GetRemovedVolume()
    {
        // After disable or quit the background is null, so this returns (0, 0).
        return _background?.GetRemovedVolume() ?? (0.0, 0.0);
    }

    /// <summary>
    /// Uses the given material, or the cube's own material when null. The new renderer gets no
    /// matrix here; Update supplies one each frame.
    /// </summary>
    public void SetRenderer(Material material = null)
    {
        var vertexColorCube = cube.GetComponent<MeshFilter>();
        if (material == null)
        {
            var meshRenderer = cube.GetComponent<MeshRenderer>();
            _renderer = new WorkPieceRenderer(vertexColorCube.mesh, new RenderParams(meshRenderer.material));
        }
        else
        {
            _renderer = new WorkPieceRenderer(vertexColorCube.mesh, new RenderParams(material));
        }
    }
}
