/*
 * Moves this object to the null point reported by a MachineController, and lets callers show or
 * hide its mesh. Start caches the renderer and subscribes to NullPointSet. OnDestroy unsubscribes,
 * so the controller keeps no handler for a destroyed object.
 */
using UnityEngine;

public class NullPointIndicator : MonoBehaviour
{
    public MachineController machineController;
    private MeshRenderer meshRenderer;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        meshRenderer = GetComponent<MeshRenderer>();
        if (machineController != null)
        {
            machineController.NullPointSet += HandleNullPointSet;
        }
        else
        {
            Debug.LogWarning("Missing reference for machineController on " + gameObject.name, this);
        }
    }

    void OnDestroy()
    {
        if (machineController != null)
        {
            machineController.NullPointSet -= HandleNullPointSet;
        }
    }

    private void HandleNullPointSet(Vector3 null_point)
    {
        Debug.Log("NullPointIndicator detected that the null point was set!");
        transform.localPosition = null_point; // Position wrt parent coordinates
    }

    public void ToggleVisibility()
    {
        if (meshRenderer != null)
        {
            // Does nothing if the object had no MeshRenderer when Start ran, and does nothing
            // before Start.
            meshRenderer.enabled = !meshRenderer.enabled;
        }
    }
}
