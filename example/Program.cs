using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;

namespace Example {
    /// <summary>
    /// Loads the scene and runs frames, as the engine would.
    /// </summary>
    public static class Program {
        private const float FrameSeconds = 1f / 60f;
        private static readonly Regex s_tags = new("<[^>]*>");

        public static int Main(string[] args) => Run(args, Console.In, Console.Out);

        /// <summary>
        /// `[--frames N] [--replay]`: builds the scene, starts play and runs frames in real time, the
        /// first always, until input reads "quit" or closes (with --frames: until N frames, or "quit");
        /// other input lines are ignored. --replay ticks SPUPSimulation on after the first frame.
        /// Writes each label's text when it changes, at most once a second a label, and at exit
        /// the statistics overlay's labels.
        /// </summary>
        public static int Run(string[] args, TextReader input, TextWriter output) {
            var frames = -1;
            var replay = false;
            for (var i = 0; i < args.Length; i++) {
                if (args[i] == "--frames" && i + 1 < args.Length && int.TryParse(args[i + 1], out frames) && frames >= 0) i++;
                else if (args[i] == "--replay") replay = true;
                else {
                    Console.Error.WriteLine("usage: Example [--frames N] [--replay]");
                    return 2;
                }
            }

            var scene = Scene.Build();
            EngineHost.StartPlay();
            var stop = 0;
            var reader = new Thread(() => {
                string line;
                while ((line = input.ReadLine()) != null)
                    if (line.Trim() == "quit") break;
                if (line != null || frames < 0) Interlocked.Exchange(ref stop, 1);
            }) { IsBackground = true };
            reader.Start();

            var labels = new Dictionary<TMP_Text, (string text, float at)>();
            var clock = Stopwatch.StartNew();
            var last = 0.0;
            for (var n = 0; n == 0 || Volatile.Read(ref stop) == 0 && (frames < 0 || n < frames); n++) {
                var now = clock.Elapsed.TotalSeconds;
                EngineHost.RunFrame(n == 0 ? FrameSeconds : (float)(now - last));
                last = now;
                // An inspector ticks the script on during play, after the switcher's Start turned it off.
                if (n == 0 && replay) scene.Simulation.enabled = true;
                PrintLabels(labels, output);
                var wait = last + FrameSeconds - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }

            var statistics = EngineHost.GUILabels.ToArray();
            EngineHost.Quit();
            foreach (var label in statistics)
                output.WriteLine("[statistics] " + label);
            output.Flush();
            return 0;
        }

        /// <summary>
        /// Writes `[name] text` for each shown label whose text changed, at most once a second a
        /// label; a button's or dropdown's "Label" goes by its parent's name.
        /// </summary>
        private static void PrintLabels(Dictionary<TMP_Text, (string text, float at)> labels, TextWriter output) {
            foreach (var label in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)) {
                var text = s_tags.Replace(label.text ?? "", "");
                if (!labels.TryGetValue(label, out var shown)) shown = ("", float.NegativeInfinity);
                if (shown.text == text || Time.time - shown.at < 1f) continue;
                labels[label] = (text, Time.time);
                var name = label.name == "Label" && label.transform.parent != null ? label.transform.parent.name : label.name;
                output.WriteLine($"[{name}] {text.Replace("\n", " | ")}");
            }
        }
    }
}
