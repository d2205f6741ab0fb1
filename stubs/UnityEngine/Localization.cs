// Stand-in for the engine's Localization package (UnityEngine.Localization, .Settings, .Components,
// .Tables) and the async handle of its resource manager (UnityEngine.ResourceManagement.AsyncOperations).
// String tables are CSV files in <Application.dataPath>/Localization; everything loads synchronously.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations {
    /// <summary>
    /// The handle of a finished operation: the stand-in loads synchronously. Completed runs a
    /// handler at once; a coroutine that yields it goes on in the same frame.
    /// </summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator {
        internal AsyncOperationHandle(TObject result) {
            Result = result;
        }

        public TObject Result { get; }
        public bool IsDone => true;

        public event Action<AsyncOperationHandle<TObject>> Completed {
            add { value?.Invoke(this); }
            remove { }
        }

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => !IsDone;

        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.Localization.Tables {
    /// <summary>Names a string table.</summary>
    [Serializable]
    public struct TableReference {
        public string TableCollectionName { get; private set; }

        public static implicit operator TableReference(string tableCollectionName) {
            return new TableReference { TableCollectionName = tableCollectionName };
        }

        public override string ToString() => TableCollectionName;
    }

    /// <summary>Names an entry of a string table by its key.</summary>
    [Serializable]
    public struct TableEntryReference {
        public string Key { get; private set; }

        public static implicit operator TableEntryReference(string key) {
            return new TableEntryReference { Key = key };
        }

        public override string ToString() => Key;
    }
}

namespace UnityEngine.Localization {
    /// <summary>A locale code such as "en" and its culture (null when the code names none).</summary>
    [Serializable]
    public struct LocaleIdentifier {
        public LocaleIdentifier(string code) {
            Code = code;
        }

        public string Code { get; }

        public CultureInfo CultureInfo {
            get {
                try {
                    return string.IsNullOrEmpty(Code) ? null : CultureInfo.GetCultureInfo(Code);
                }
                catch (CultureNotFoundException) {
                    return null;
                }
            }
        }

        public override string ToString() => Code;
    }

    /// <summary>
    /// One language of the string tables. LocaleName is as the engine makes it: "English (en)".
    /// </summary>
    public class Locale {
        internal Locale(string code) {
            Identifier = new LocaleIdentifier(code);
            CultureInfo culture = Identifier.CultureInfo;
            LocaleName = culture == null ? code : $"{culture.EnglishName} ({code})";
        }

        public LocaleIdentifier Identifier { get; }
        public string LocaleName { get; }

        public override string ToString() => LocaleName;
    }

    /// <summary>
    /// A table and entry whose text follows the selected locale. Handlers of StringChanged get the
    /// text when they subscribe, on SetReference / RefreshString and on each locale change.
    /// </summary>
    [Serializable]
    public class LocalizedString {
        private static readonly Regex Placeholder = new Regex(@"\{\d+[^{}]*\}");

        [SerializeField] private TableReference m_TableReference;
        [SerializeField] private TableEntryReference m_TableEntryReference;
        [NonSerialized] private ChangeHandler changeHandler;

        public delegate void ChangeHandler(string value);

        public LocalizedString() {
        }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference) {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference.TableCollectionName)
            || string.IsNullOrEmpty(m_TableEntryReference.Key);

        public event ChangeHandler StringChanged {
            add {
                // Removed first so this instance is subscribed once, whatever a copy brought along.
                LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
                LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
                changeHandler += value;
                if (!IsEmpty) {
                    value(GetLocalizedString());
                }
            }
            remove {
                changeHandler -= value;
                if (changeHandler == null) {
                    LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
                }
            }
        }

        public void SetReference(TableReference table, TableEntryReference entry) {
            m_TableReference = table;
            m_TableEntryReference = entry;
            RefreshString();
        }

        /// <summary>Sends the current text to the StringChanged handlers; false when there are none.</summary>
        public bool RefreshString() {
            if (changeHandler == null || IsEmpty) return false;
            changeHandler(GetLocalizedString());
            return true;
        }

        /// <summary>
        /// The text in the selected locale, or "No translation found for 'key' in Table" when the
        /// table has no text for it. With arguments, {0}-style placeholders are filled in the
        /// locale's culture.
        /// </summary>
        public string GetLocalizedString(params object[] arguments) {
            string text = LocalizationSettings.GetString(m_TableReference.TableCollectionName, m_TableEntryReference.Key);
            if (text == null)
                return $"No translation found for '{m_TableEntryReference.Key}' in {m_TableReference.TableCollectionName}";
            if (arguments != null && arguments.Length > 0 && Placeholder.IsMatch(text)) {
                CultureInfo culture = LocalizationSettings.SelectedLocale?.Identifier.CultureInfo ?? CultureInfo.CurrentCulture;
                text = string.Format(culture, text, arguments);
            }
            return text;
        }

        public AsyncOperationHandle<string> GetLocalizedStringAsync() {
            return new AsyncOperationHandle<string>(GetLocalizedString());
        }

        private void OnSelectedLocaleChanged(Locale locale) {
            RefreshString();
        }
    }
}

namespace UnityEngine.Localization.Settings {
    public class LocalesProvider {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    /// <summary>
    /// Reads every &lt;Table&gt;.csv of &lt;Application.dataPath&gt;/Localization on first use. The
    /// available locales are the columns of all tables; the first selected is "en" when there is
    /// one, else the first column.
    /// </summary>
    public class LocalizationSettings {
        private static readonly LocalizationSettings Instance = new LocalizationSettings();

        /// <summary>Table name -> key -> locale code -> text.</summary>
        private static Dictionary<string, Dictionary<string, Dictionary<string, string>>> tables;
        private static LocalesProvider availableLocales;
        private static Locale selectedLocale;

        private LocalizationSettings() {
        }

        public static event Action<Locale> SelectedLocaleChanged;

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation {
            get {
                Load();
                return new AsyncOperationHandle<LocalizationSettings>(Instance);
            }
        }

        public static LocalesProvider AvailableLocales {
            get {
                Load();
                return availableLocales;
            }
        }

        public static Locale SelectedLocale {
            get {
                Load();
                return selectedLocale;
            }
            set {
                Load();
                if (value == selectedLocale) return;
                selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        /// <summary>The text of an entry in the selected locale; null when missing or empty.</summary>
        internal static string GetString(string table, string key) {
            Load();
            if (selectedLocale == null || table == null || key == null
                || !tables.TryGetValue(table, out var entries)
                || !entries.TryGetValue(key, out var texts)
                || !texts.TryGetValue(selectedLocale.Identifier.Code, out string text)
                || text.Length == 0) {
                return null;
            }
            return text;
        }

        /// <summary>Forgets the tables, the locales and the subscribers (host reset).</summary>
        internal static void Reset() {
            tables = null;
            availableLocales = null;
            selectedLocale = null;
            SelectedLocaleChanged = null;
        }

        private static void Load() {
            if (tables != null) return;
            tables = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
            availableLocales = new LocalesProvider();
            string folder = Path.Combine(Application.dataPath, "Localization");
            if (Directory.Exists(folder)) {
                string[] files = Directory.GetFiles(folder, "*.csv");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files) {
                    LoadTable(file);
                }
            }
            selectedLocale = availableLocales.Locales.Find(l => l.Identifier.Code == "en")
                ?? (availableLocales.Locales.Count > 0 ? availableLocales.Locales[0] : null);
        }

        /// <summary>A table: a header `key,&lt;locale code&gt;,...`, then a row a key; fields in quotes as in CSV.</summary>
        private static void LoadTable(string file) {
            using var parser = new TextFieldParser(file) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
            parser.SetDelimiters(",");
            if (parser.EndOfData) return;
            string[] header = parser.ReadFields();
            for (int c = 1; c < header.Length; c++) {
                header[c] = header[c].Trim();
                string code = header[c];
                if (code.Length > 0 && !availableLocales.Locales.Exists(l => l.Identifier.Code == code)) {
                    availableLocales.Locales.Add(new Locale(code));
                }
            }
            var entries = new Dictionary<string, Dictionary<string, string>>();
            while (!parser.EndOfData) {
                string[] row = parser.ReadFields();
                string key = row[0].Trim();
                if (key.Length == 0) continue;
                var texts = new Dictionary<string, string>();
                for (int c = 1; c < header.Length && c < row.Length; c++) {
                    if (header[c].Length > 0) {
                        texts[header[c]] = row[c];
                    }
                }
                entries[key] = texts;
            }
            tables[Path.GetFileNameWithoutExtension(file)] = entries;
        }
    }
}

namespace UnityEngine.Localization.Components {
    /// <summary>
    /// Sends the text of StringReference to OnUpdateString while enabled: on enable, on
    /// SetReference / RefreshString and on each locale change.
    /// </summary>
    public class LocalizeStringEvent : MonoBehaviour {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEvent<string> m_UpdateString = new UnityEvent<string>();

        public LocalizedString StringReference {
            get => m_StringReference;
            set {
                if (isActiveAndEnabled) {
                    m_StringReference.StringChanged -= UpdateString;
                }
                m_StringReference = value;
                if (isActiveAndEnabled) {
                    m_StringReference.StringChanged += UpdateString;
                }
            }
        }

        public UnityEvent<string> OnUpdateString {
            get => m_UpdateString;
            set => m_UpdateString = value;
        }

        public void RefreshString() {
            m_StringReference.RefreshString();
        }

        protected virtual void OnEnable() {
            m_StringReference.StringChanged += UpdateString;
        }

        protected virtual void OnDisable() {
            m_StringReference.StringChanged -= UpdateString;
        }

        protected virtual void UpdateString(string value) {
            m_UpdateString.Invoke(value);
        }
    }
}

namespace UnityEngine {
    /// <summary>Host side of the localization stand-in.</summary>
    public static partial class EngineHost {
        static partial void ResetLocalization() {
            LocalizationSettings.Reset();
        }
    }
}
