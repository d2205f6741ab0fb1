/*
 * Exposes static Show and Hide that act on the Tooltip child, found by name under the instance
 * that woke last, which is hidden at start.
 */
using UnityEngine;

public class TooltipSystem : MonoBehaviour
{

    private static TooltipSystem current;

    public Tooltip tooltip;

    public void Awake() 
    {
        current = this;

        tooltip = transform.Find("Tooltip")?.GetComponent<Tooltip>();
        if (!tooltip)
        {
            Debug.LogError("Tooltip child missing or not found!", this);
            return;
        }

        Hide();
    }

    /// <summary>
    /// Text is set before activation, so the layout is sized for the new content.
    /// </summary>
    public static void Show(string content, string header = "") 
    {
        current.tooltip.SetText(content, header);
        current.tooltip.gameObject.SetActive(true);
    }

    public static void Hide() 
    {
        current.tooltip.gameObject.SetActive(false); 
    }
}
