using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// A test on the engine stand-in in its own SPUP_ROOT and PlayerPrefs folder, Root: the engine reset
/// at the start and quit at the end, the log kept.
/// </summary>
public abstract class SceneTest : IDisposable {
    protected readonly string Root = Directory.CreateTempSubdirectory("scene-test-").FullName;
    protected readonly List<string> Log = new();
    private readonly string oldRoot = Environment.GetEnvironmentVariable("SPUP_ROOT");
    private readonly string oldPrefs = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");

    protected SceneTest() {
        Environment.SetEnvironmentVariable("SPUP_ROOT", Root);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Root);
        EngineHost.Reset();
        ClearPortListeners();
        Application.logMessageReceivedThreaded += OnLog;
    }

    public virtual void Dispose() {
        Application.logMessageReceivedThreaded -= OnLog;
        EngineHost.Quit();
        Environment.SetEnvironmentVariable("SPUP_ROOT", oldRoot);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", oldPrefs);
        Directory.Delete(Root, true);
    }

    protected virtual void OnLog(string text, string stack, LogType type) {
        lock (Log) Log.Add(text);
    }

    /// <summary>Reset drops objects without OnDestroy, so listeners of a scene left playing would stay on this static event.</summary>
    protected static void ClearPortListeners() =>
        typeof(SPUPDeviceSelector).GetField(nameof(SPUPDeviceSelector.OnSerialPortCreated),
            BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);

    protected static void Frames(int n) {
        for (var i = 0; i < n; i++) EngineHost.RunFrame();
    }

    /// <summary>Runs frames, with a little wall time for the threads, until done holds.</summary>
    protected static void Until(Func<bool> done, string what) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out waiting for " + what);
            EngineHost.RunFrame();
            Thread.Sleep(2);
        }
    }

    /// <summary>Rests the mouse at a point for a frame, then presses there for one and releases for one.</summary>
    protected static void Click(Vector2 at) {
        EngineHost.MoveMouse(at);
        Frames(1);
        EngineHost.SetMouseButton(true);
        Frames(1);
        EngineHost.SetMouseButton(false);
        Frames(1);
    }

    protected static void Click(Component c) => Click(c.transform.position);
}
