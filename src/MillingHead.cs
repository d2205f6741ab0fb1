using UnityEngine;
using Visualization;


/// <summary>
/// Builds the cutter head from the bit mesh and gives the workpiece its bottom centre in
/// workpiece-local space.
/// </summary>
public class MillingHead : MonoBehaviour
{

    public GameObject inputMesh;

    public float resolutionMm = 10f;

    public IHead Head;

    [Tooltip("The transform of the workpiece, used to convert the head's world position into the local space of the workpiece")]
    public Transform workpieceTransform;

    private Workpiece _workpiece;

    private IDrawHead _headDrawer;
    
    private bool _ready;

    private void Awake()
    {
        // If the workpiece transform isn't assigned, also try to find it by name
        if (workpieceTransform == null)
        {
            GameObject workpieceObject = GameObject.Find("Workpiece");
            if (workpieceObject != null)
            {
                workpieceTransform = workpieceObject.transform;
            }
            else
            {
                Debug.LogError("Workpiece transform not assigned and no GameObject named 'Workpiece' found in the scene.");
            }
        }

        // Now get the Workpiece component from the transform
        if (workpieceTransform != null)
        {
            _workpiece = workpieceTransform.GetComponent<Workpiece>();
        }
    }


    private void OnEnable()
    {
        _ready = false;
        // The drawer comes from an ADrawHead on this object; without one, Reinit and Clear throw.
        _headDrawer = this.GetComponent<Visualization.ADrawHead>();
        Reinit();
    }

    private void OnApplicationQuit()
    {
        _ready = false;
        _headDrawer.Clear();
    }

    private void OnDisable()
    {
        // Disabling runs the same teardown as quitting, so the drawer is cleared whenever the head
        // is disabled.
        OnApplicationQuit();
    }

    public void Reinit()
    {
        // _ready stays false if building the head throws, so Workpiece does not build on a
        // half-made head.
        _ready = false;
        var mesh = inputMesh.GetComponent<MeshFilter>();
        // The head uses the bit's transform and mesh at the current resolution and this object's
        // world position.
        var head = Algo.Head.Create(mesh.transform, mesh.mesh, resolutionMm, transform.position);
        _headDrawer.ReInit(head, resolutionMm);
        Head = head;
        _ready = true;
    }

    private void OnDrawGizmosSelected()
    {
        // only draw gizmos in play mode once the head exists
        if (!Application.isPlaying || Head == null)
            return;
        Head.DrawGizmo();
    }

    public Vector3Int BottomCtr()
    {
        var localPosition = transform.position;
        // The head is queried in the workpiece's local space, so moving or rotating the workpiece
        // does not change where cuts land.
        localPosition = workpieceTransform.InverseTransformPoint(localPosition);
        return Head.BottomCtr(localPosition);
    }

    /// <summary>
    /// Check if the head is initialized
    /// </summary>
    /// <returns>True if the head is ready for use</returns>
    public bool IsReady()
    {
        return _ready;
    }
}
