using UnityEngine;

/*
Lightweight component for toggling on and off the object it is attached to.
*/
public class ToggleSetActive : MonoBehaviour
{
    public bool isActiveOnLaunch = true;

    public void Toggle()
    {
        // activeSelf is used so the toggle still flips under an inactive parent.
        gameObject.SetActive(!gameObject.activeSelf);
    }
}
