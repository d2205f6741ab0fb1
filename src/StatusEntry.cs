/*
 * Serializable settings for one status: its key, localized text, formatting flag, preview string
 * and text color.
 */
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
public class StatusEntry
{
    [Header("Status Configuration")]
    public string statusKey;
    public LocalizedString localizedString;
    [Header("Formatting")]
    public bool supportsFormatting = false;
    [Tooltip("Preview of the localized string (read-only)")]
    [SerializeField] public string preview;
    public Color textColor = Color.white;
}
