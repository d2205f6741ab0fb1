/*
 * Shows the machine's null point in a text label each time the machine controller raises
 * NullPointSet. It subscribes in Start and unsubscribes in OnDestroy.
 */
using TMPro;
using UnityEngine;

public class NullPointLabel : MonoBehaviour
{
    public MachineController machineController;
    private TMP_Text nullPointLabel;

    void Start()
    {
        nullPointLabel = GetComponent<TMP_Text>();

        if (machineController == null)
        {
            Debug.LogWarning("Missing reference for machineController on " + this.gameObject.name, this);
        }
        else
        {
            machineController.NullPointSet += HandleNullPointSet;
        }
    }

    void OnDestroy()
    {
        // Always unsubscribe from events to prevent memory leaks.
        if (machineController != null)
        {
            machineController.NullPointSet -= HandleNullPointSet;
        }
    }

    private void HandleNullPointSet(Vector3 nullPoint)
    {
        Debug.Log("NullPointLabel detected that the null point was set!");

        // Values are scaled by 1000 and printed in x, z, y order, so (0.0125, 0.002, -0.3) becomes
        // "12.5 -300.0 2.0".
        Vector3 chosenNullPoint = nullPoint * 1000;
        nullPointLabel.text = string.Format("{0:F1} {1:F1} {2:F1}", chosenNullPoint.x, chosenNullPoint.z, chosenNullPoint.y);
    }
}
