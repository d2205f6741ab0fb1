// Stand-in for the engine's immediate-mode GUI (GUILayout labels and scopes, GUIUtility's
// clipboard) and for Screen. Nothing is drawn: the labels of the last OnGUI pass are kept for the
// host to read, and the host sets the screen size.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public static class Screen {
        public static int width { get; internal set; } = EngineHost.DefaultScreenWidth;
        public static int height { get; internal set; } = EngineHost.DefaultScreenHeight;
    }

    public static class GUIUtility {
        /// <summary>
        /// The clipboard; the stand-in keeps it in memory.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class GUI {
        /// <summary>
        /// Begins a layout group when made and ends it when disposed.
        /// </summary>
        public abstract class Scope : IDisposable {
            protected abstract void CloseScope();

            public void Dispose() => CloseScope();
        }
    }

    /// <summary>
    /// Labels are recorded in call order; the scopes only bracket them.
    /// </summary>
    public class GUILayout {
        public static void Label(string text) => EngineHost.AddGUILabel(text);

        public class HorizontalScope : GUI.Scope {
            protected override void CloseScope() { }
        }

        public class VerticalScope : GUI.Scope {
            protected override void CloseScope() { }
        }
    }

    public static partial class EngineHost {
        internal const int DefaultScreenWidth = 1920;
        internal const int DefaultScreenHeight = 1080;

        private static List<string> s_guiLabels = new();

        /// <summary>
        /// The labels of the last OnGUI pass, in call order.
        /// </summary>
        public static IReadOnlyList<string> GUILabels => s_guiLabels;

        /// <summary>
        /// Sets Screen.width and Screen.height; root canvases follow.
        /// </summary>
        public static void SetScreenSize(int width, int height) {
            Screen.width = width;
            Screen.height = height;
        }

        internal static void AddGUILabel(string text) => s_guiLabels.Add(text);

        static partial void GUIBeginFrame() {
            s_guiLabels = new List<string>();
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                canvas.DriveScreenRect();
        }

        static partial void ResetUI() {
            s_guiLabels = new List<string>();
            GUIUtility.systemCopyBuffer = "";
            SetScreenSize(DefaultScreenWidth, DefaultScreenHeight);
            EventSystems.EventSystem.current = null;
        }
    }
}
