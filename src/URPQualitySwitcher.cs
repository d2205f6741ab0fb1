/*
 * Restores the quality level saved under the Quality_Level preference, or keeps the current one if
 * none is saved. An optional dropdown lists QualitySettings.names, so each entry's index equals
 * its level. Choosing an entry applies that level and saves it for the next start.
 */
using System.Linq;
using TMPro;
using UnityEngine;

public class URPQualitySwitcher : MonoBehaviour
{
    public TMP_Dropdown qualityDropdown;

    void Start()
    {
        var options = QualitySettings.names;
        int defaultQuality = QualitySettings.GetQualityLevel();
        // Retrieve the saved quality level or fallback to default
        int loadedQuality = PlayerPrefs.HasKey("Quality_Level") ? PlayerPrefs.GetInt("Quality_Level") : defaultQuality;

        // Apply the loaded quality setting
        QualitySettings.SetQualityLevel(loadedQuality, applyExpensiveChanges: true);

        if (qualityDropdown != null)
        {
            UpdateDropdownOptions(options);
            // Setting the value without notification keeps SetQuality from firing and re-saving
            // during setup; the listener is attached only afterwards.
            qualityDropdown.SetValueWithoutNotify(loadedQuality);
            qualityDropdown.RefreshShownValue();
            qualityDropdown.onValueChanged.AddListener(SetQuality);
        }

        Debug.Log("Starting with Quality Level: " + QualitySettings.names[loadedQuality]);
    }

    public void UpdateDropdownOptions(string[] newOptions)
    {
        qualityDropdown.ClearOptions();
        qualityDropdown.AddOptions(newOptions.Select(option => new TMP_Dropdown.OptionData(option)).ToList());
    }

    public void SetQuality(int qualityIndex)
    {
        QualitySettings.SetQualityLevel(qualityIndex, true);
        // Save writes the preference straight away instead of waiting for a normal quit.
        PlayerPrefs.SetInt("Quality_Level", qualityIndex);
        PlayerPrefs.Save();
        Debug.Log("Switched to Quality Level: " + QualitySettings.names[qualityIndex]);
    }
}
