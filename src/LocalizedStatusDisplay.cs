using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// Shows a localized status by key on a TMP label and shows it again when the language changes.
/// </summary>
public class LocalizedStatusDisplay : MonoBehaviour
{
    [Header("UI Reference")]
    public TMP_Text statusLabel;

    [Header("Status Definitions")]
    public List<StatusEntry> statusEntries = new List<StatusEntry>();

    [Header("Fallback")]
    public Color fallbackColor = Color.red;

    private Dictionary<string, StatusEntry> statusLookup;
    private string currentStatusKey;
    /// <summary>
    /// Kept so OnLocaleChanged can rebuild the same text with the same arguments.
    /// </summary>
    private string[] currentFormatArgs;

    void Awake()
    {
        BuildStatusLookup();
    }

    void Start()
    {
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    void OnDestroy()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    /// <summary>
    /// Empty keys are skipped. With duplicate keys, the last entry in the list wins.
    /// </summary>
    void BuildStatusLookup()
    {
        statusLookup = new Dictionary<string, StatusEntry>();

        foreach (var entry in statusEntries)
        {
            if (!string.IsNullOrEmpty(entry.statusKey))
            {
                statusLookup[entry.statusKey] = entry;
            }
        }
    }

    void OnLocaleChanged(Locale locale)
    {
        // Refresh the current status when locale changes
        if (!string.IsNullOrEmpty(currentStatusKey))
        {
            SetStatus(currentStatusKey, currentFormatArgs);
        }
    }

    /// <summary>
    /// Set the status display by providing a status key and optional format arguments
    /// </summary>
    /// <param name="statusKey">The status key to display</param>
    /// <param name="formatArgs">Optional format arguments for parameterized status</param>
    public void SetStatus(string statusKey, params string[] formatArgs)
    {
        // Saved before the label check, so the status is remembered even when nothing can be
        // shown.
        currentStatusKey = statusKey;
        currentFormatArgs = formatArgs;

        if (statusLabel == null)
        {
            Debug.LogError("StatusLabel is not assigned!", this);
            return;
        }

        // Build lookup if not done yet (for runtime usage)
        if (statusLookup == null)
        {
            // SetStatus can be called before this object's Awake has run, so the lookup is built
            // here if it is still missing.
            BuildStatusLookup();
        }

        // Find status entry by key
        if (statusLookup.TryGetValue(statusKey, out StatusEntry entry))
        {
            DisplayLocalizedStatus(entry, formatArgs);
        }
        else
        {
            DisplayFallbackStatus(statusKey, formatArgs);
        }
    }

    void DisplayLocalizedStatus(StatusEntry entry, string[] formatArgs)
    {
        if (entry.localizedString != null && !entry.localizedString.IsEmpty)
        {
            // The text arrives asynchronously; a result for a status since replaced or cleared is
            // dropped.
            entry.localizedString.GetLocalizedStringAsync().Completed += op =>
            {
                if (currentStatusKey != entry.statusKey || currentFormatArgs != formatArgs)
                    return;
                string localizedText = op.Result;

                // Apply formatting if the status supports it and arguments are provided
                if (entry.supportsFormatting && formatArgs != null && formatArgs.Length > 0)
                {
                    try
                    {
                        // The arguments are strings, so placeholders like {0} take them as given.
                        // A mismatch is logged and the unformatted text is kept.
                        localizedText = string.Format(localizedText, formatArgs);
                    }
                    catch (System.FormatException ex)
                    {
                        Debug.LogWarning($"Format error for status '{entry.statusKey}': {ex.Message}");
                    }
                }

                statusLabel.text = localizedText;
                statusLabel.color = entry.textColor;
            };
        }
        else
        {
            DisplayFallbackStatus(entry.statusKey, formatArgs);
        }
    }

    void DisplayFallbackStatus(string statusKey, string[] formatArgs)
    {
        // Without localization, the raw key and its arguments are shown in the fallback color, for
        // example "Homing (1, 2)".
        string fallbackText = statusKey;
        if (formatArgs != null && formatArgs.Length > 0)
        {
            fallbackText += $" ({string.Join(", ", formatArgs)})";
        }

        statusLabel.text = fallbackText;
        statusLabel.color = fallbackColor;

        Debug.LogWarning($"No localization found for status key: {statusKey}");
    }

    /// <summary>
    /// Clear the status display
    /// </summary>
    public void ClearStatus()
    {
        if (statusLabel != null)
        {
            statusLabel.text = "";
        }
        // Clearing the key stops a locale change from bringing back the old status.
        currentStatusKey = null;
        currentFormatArgs = null;
    }

    /// <summary>
    /// Get the current status key
    /// </summary>
    public string GetCurrentStatusKey()
    {
        return currentStatusKey;
    }
}
