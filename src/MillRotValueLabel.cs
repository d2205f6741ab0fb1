using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Shows the spindle rotation value as a percentage, refreshed every 0.1 s.
/// </summary>
public class MillRotValueLabel : MonoBehaviour
{
    public MachineController machineController;
    private TMP_Text millRotSpeedText;

    // Start is called before the first frame update
    void Start()
    {
        millRotSpeedText = GetComponent<TMP_Text>();

        StartCoroutine(ExecuteEveryTenthSecond());
    }

    /// <summary>
    /// Runs ten times per second, for as long as the component is enabled.
    /// </summary>
    IEnumerator ExecuteEveryTenthSecond()
    {
        while (true) // Loop indefinitely
        {
            updateLabel();

            yield return new WaitForSeconds(0.1f); // Wait for 0.1 second
        }
    }

    void updateLabel()
    {
        millRotSpeedText.text = machineController.GetMillRotationSpeed().ToString() + " %";
    }

}
