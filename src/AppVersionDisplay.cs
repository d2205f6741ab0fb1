using UnityEngine;
using TMPro;

public class AppVersionDisplay : MonoBehaviour
{
    [SerializeField] private TMP_Text versionLabel;

    /// <summary>
    /// Writes the label once on load; this code never updates it afterwards.
    /// </summary>
    private void Awake()
    {
        // If no label is assigned, the version is skipped instead of throwing.
        if (versionLabel != null)
        {
            versionLabel.text = Application.version;
        }
    }
}
