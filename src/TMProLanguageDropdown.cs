/*
 * Fills a TMP dropdown with the available localization locales and keeps the dropdown and the
 * active locale in step. After localization initializes, a locale code saved in PlayerPrefs is
 * applied, the options are built and the current locale is selected. Only then is the change
 * listener attached. Later choices set the locale and save its code.
 */
using UnityEngine;
using UnityEngine.Localization.Settings;
using TMPro;
using System.Collections;
using System.Linq;

public class TMProLanguageDropdown : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown languageDropdown;

    void Awake()
    {
        // Wait for localization to initialize
        StartCoroutine(InitializeLocalization());
    }

    IEnumerator InitializeLocalization()
    {
        yield return LocalizationSettings.InitializationOperation;

        // A language saved by an earlier run is selected before the dropdown shows the current one.
        LoadSavedLocale();

        // Setup dropdown after localization is ready
        SetupDropdown();
        // This runs before the listener is added, so setting the value here does not call
        // OnLanguageChanged and write the preference back.
        SetDropdownToCurrentLocale();

        // Add listener
        languageDropdown.onValueChanged.AddListener(OnLanguageChanged);
    }

    void SetupDropdown()
    {
        languageDropdown.ClearOptions();

        var availableLocales = LocalizationSettings.AvailableLocales.Locales;
        var options = new System.Collections.Generic.List<TMP_Dropdown.OptionData>();

        foreach (var locale in availableLocales)
        {
            // Options follow AvailableLocales order, so a dropdown index maps straight to a locale
            // index. When there is no culture info, the raw identifier code is shown.
            string displayName = locale.Identifier.CultureInfo?.DisplayName ?? locale.Identifier.Code;
            options.Add(new TMP_Dropdown.OptionData(displayName));
        }

        languageDropdown.AddOptions(options);
    }

    void SetDropdownToCurrentLocale()
    {
        var currentLocale = LocalizationSettings.SelectedLocale;
        var availableLocales = LocalizationSettings.AvailableLocales.Locales;

        for (int i = 0; i < availableLocales.Count; i++)
        {
            if (availableLocales[i] == currentLocale)
            {
                languageDropdown.value = i;
                languageDropdown.RefreshShownValue();
                break;
            }
        }
    }

    void OnLanguageChanged(int index)
    {
        var availableLocales = LocalizationSettings.AvailableLocales.Locales;
        // An index outside the locale list is ignored, leaving both the locale and the saved
        // preference unchanged.
        if (index >= 0 && index < availableLocales.Count)
        {
            var selectedLocale = availableLocales[index];
            LocalizationSettings.SelectedLocale = selectedLocale;

            // Save to PlayerPrefs
            PlayerPrefs.SetString("SelectedLocale", selectedLocale.Identifier.Code);
            PlayerPrefs.Save();

            Debug.Log($"Language changed to: {selectedLocale.Identifier.Code}");
        }
    }

    // Load saved locale from PlayerPrefs
    void LoadSavedLocale()
    {
        string savedLocaleCode = PlayerPrefs.GetString("SelectedLocale", "");
        if (!string.IsNullOrEmpty(savedLocaleCode))
        {
            var availableLocales = LocalizationSettings.AvailableLocales.Locales;
            // A saved code that matches no available locale is ignored, and the current locale
            // stays selected.
            var savedLocale = availableLocales.FirstOrDefault(l => l.Identifier.Code == savedLocaleCode);

            if (savedLocale != null)
            {
                LocalizationSettings.SelectedLocale = savedLocale;
            }
        }
    }

    void OnDestroy()
    {
        if (languageDropdown != null)
        {
            languageDropdown.onValueChanged.RemoveListener(OnLanguageChanged);
        }
    }
}
