/*
 * Alternates a TMP label between text1 and text2 on each SwitchTheText call. The first call shows
 * text2, because text1 is assumed to be showing.
 */
using TMPro;
using UnityEngine;

public class SwitchText : MonoBehaviour
{
    public string text1;
    public string text2;

    private bool text1Visible = true;
    private TMP_Text tmpText;

    void Start()
    {
        tmpText = GetComponent<TMP_Text>();
    }
    public void SwitchTheText()
    {
        if (tmpText == null)
        {
            Debug.LogWarning("No tmpText on GameObject: " + gameObject.name);
            return;
        }
        tmpText.text = text1Visible ? text2 : text1;
        text1Visible = !text1Visible;
    }
}
