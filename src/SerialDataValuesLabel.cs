using System.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Shows the current null-based coordinates as colored text, refreshed every 0.1 s, and resizes
/// itself to fit.
/// </summary>
public class SerialDataValuesLabel : MonoBehaviour
{
    public MachineController machineController;
    public LimitManager limitManager;
    public Image warningImage;
    private TMP_Text serialDataText;

    public Color limitColor = Color.red;
    public Color defaultColor = Color.white;

    RectTransform rectTransform;

    void Start()
    {
        serialDataText = GetComponent<TMP_Text>();
        rectTransform = GetComponent<RectTransform>();
        StartCoroutine(ExecuteEveryTenthSecond());
    }

    IEnumerator ExecuteEveryTenthSecond()
    {
        while (true) // Loop indefinitely
        {
            updateLabel();
            UpdateTextWidth();
            yield return new WaitForSeconds(0.1f); // Wait for 0.1 second
        }
    }

    void UpdateTextWidth()
    {
        float extraPadding = 10f; // Adjust this value to set the extra padding needed.
        // Widens the rect to the text's preferred width plus 10 units, so the changing digits
        // never wrap or clip.
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, serialDataText.preferredWidth + extraPadding);
    }

    void updateLabel()
    {
        // Convert mm to um
        Vector3 currentNullCoords = machineController.getCurNullCoords() * 1000;

        // Determine color for each value based on limit status.
        Color xColor = limitManager.Axis1OffLimits ? limitColor : defaultColor;
        Color yColor = limitManager.Axis2OffLimits ? limitColor : defaultColor;
        Color zColor = limitManager.Axis3OffLimits ? limitColor : defaultColor;

        // Values print in X Z Y order. X is colored by Axis2, Z by Axis1 and Y by Axis3; changing
        // the order changes which limit flag colors which value.
        serialDataText.text = string.Format("<color=#{0}>{1:F2}</color>  ", ColorUtility.ToHtmlStringRGB(yColor), currentNullCoords.x) +
                              string.Format("<color=#{0}>{1:F2}</color>  ", ColorUtility.ToHtmlStringRGB(xColor), currentNullCoords.z) +
                              string.Format("<color=#{0}>{1:F2}</color>", ColorUtility.ToHtmlStringRGB(zColor), currentNullCoords.y);

        // Use the LimitManager's AnyOffLimits flag to set the warning image active state.
        warningImage.gameObject.SetActive(limitManager.AnyOffLimits);
    }
}
