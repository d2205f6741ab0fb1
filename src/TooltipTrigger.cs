/*
 * Shows the shared tooltip on pointer enter, with the header upper-cased, and hides it on pointer
 * exit.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public string header = "";
    public string content = "content";
    public void OnPointerEnter(PointerEventData eventData)
    {
        TooltipSystem.Show(content, header.ToUpper());
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        TooltipSystem.Hide();
    }
}
