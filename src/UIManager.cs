/*
 * Opens the create-workpiece UI. All objects tagged SubCanvas are destroyed, a new copy of the
 * canvas prefab is placed under this object and filled with ToolsManager's current workpiece
 * dimensions. Its CreateButton is then wired to send the edited dimensions and material choice
 * back to ToolsManager. Start runs the same SubCanvas cleanup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class UIManager : MonoBehaviour
{
    // UI Canvases
    public Canvas createWorkpieceCanvas;

    private void Start()
    {
        cleanSubcanvases();
    }

    private void cleanSubcanvases()
    {
        // find and delete all subCanvases
        GameObject[] subcanvases = GameObject.FindGameObjectsWithTag("SubCanvas");

        foreach (GameObject subcanvas in subcanvases)
        {
            // Destroy takes effect at the end of the frame, so the removed objects still exist for
            // the rest of this frame.
            Destroy(subcanvas);
        }
        Debug.Log($"Deleted {subcanvases.Length} GameObjects tagged with 'SubCanvas'");
    }

    public void createCreateWorkpieceUI()
    {
        cleanSubcanvases();

        if (createWorkpieceCanvas == null)
        {
            Debug.LogWarning("Missing reference for createWorkpieceCanvas on " + this.gameObject.name, this);
            return;
        }

        Canvas instantiatedCanvas = Instantiate(createWorkpieceCanvas, Vector3.zero, Quaternion.identity);
        // Passing false keeps the prefab's local position, rotation and scale relative to this
        // object, not its world placement.
        instantiatedCanvas.transform.SetParent(this.transform, false);
        Debug.Log("createWorkpieceCanvas instantiated successfully.");

        GameObject toolsManager = GameObject.FindGameObjectWithTag("ToolsManager");
        if (toolsManager == null)
        {
            Debug.LogError("No GameObject with tag 'CNCMachine' found in the scene.");
            return;
        }

        var (xValue, yValue, zValue) = toolsManager.GetComponent<ToolsManager>().GetWorkpieceParameters();
        instantiatedCanvas.GetComponent<CreateWorkpieceCanvas>().SetDimensions(xValue, yValue, zValue);

        // Reference the Button you want to connect (CreateButton)
        Button targetButton = instantiatedCanvas.transform.Find("CreateWorkpiecePanel/Content/CreateButton")
                                                      .GetComponent<Button>();
        if (targetButton != null)
        {
            // Add OnClick event to set workpiece parameters using the saved instance
            targetButton.onClick.AddListener(() =>
            {
                // A destroyed object compares equal to null here, so these checks also cover
                // objects removed after the listener was added.
                if (toolsManager != null && instantiatedCanvas != null)
                {
                    CreateWorkpieceCanvas createWorkpieceCanvas = instantiatedCanvas.GetComponent<CreateWorkpieceCanvas>();
                    if (createWorkpieceCanvas != null)
                    {
                        // Values are read at click time, so any edits made in the canvas after it
                        // opened are the ones passed on.
                        Vector3Int dimensions = createWorkpieceCanvas.GetDimensions();
                        int materialDropdownID = createWorkpieceCanvas.GetMaterialDropdownID();
                        toolsManager.GetComponent<ToolsManager>().SetWorkpieceParameters(dimensions.x, dimensions.y, dimensions.z, materialDropdownID);
                    }
                    else
                    {
                        Debug.LogWarning("CreateWorkpieceCanvas component is missing!");
                    }
                }
                else
                {
                    Debug.LogWarning("ToolsManager or instantiatedCanvas is null!");
                }
            });
            Debug.Log("CreateButton event connected to ToolsManager.SetWorkpieceParameters.");
        }
        else
        {
            Debug.LogError("CreateButton not found in the instantiated Canvas.");
        }
    }
}
