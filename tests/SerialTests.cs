/*
 * Connects the example scene over serial to Device objects served on pseudo-terminals and checks
 * the connection status, the startup command, line parsing, limit messages, unplugging and port
 * switching. Plug starts a device and records it, so Dispose can quit the engine first and then
 * close every device. Next and Connect run frames until the program has written to the device.
 * Each connection begins with the program sending "#8,1", which the tests use as the sign that the
 * startup commands were sent. Only warnings reach the shared log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using CncDevice;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using Xunit;

/// <summary>
/// The example scene's serial link against device stand-ins on pseudo-terminals, each test in its
/// own SPUP_ROOT; the log keeps warnings only.
/// </summary>
public sealed class SerialTests : SceneTest {
    /// <summary>
    /// The status image colours are compared exactly.
    /// </summary>
    private static readonly Color Green = new Color32(102, 217, 64, 255), Red = new Color32(229, 53, 42, 255);
    private readonly List<Device> devices = new();
    private readonly Example.Scene scene;

    /// <summary>
    /// Each test builds its own scene. Play starts only in Connect or later, so a device plugged
    /// first already exists when play begins.
    /// </summary>
    public SerialTests() => scene = Example.Scene.Build();

    public override void Dispose() {
        EngineHost.Quit();
        foreach (var d in devices) d.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Only warnings reach the base log, which the tests search for the text of bad input and for
    /// startup-protocol warnings.
    /// </summary>
    protected override void OnLog(string text, string stack, LogType type) {
        if (type == LogType.Warning) base.OnLog(text, stack, type);
    }

    /// <summary>
    /// A device with the default serial is the one the scene connects to by itself in these tests.
    /// </summary>
    private Device Plug(string serial = Device.DefaultSerial) {
        var d = Device.Start(Root, serial);
        devices.Add(d);
        return d;
    }

    /// <summary>The next non-empty line the program sent the device, running frames meanwhile.</summary>
    private static string Next(Device d) {
        string line = "";
        // Empty lines are taken and skipped, and polling continues across frames until a non-empty
        // line arrives.
        Until(() => d.Received.TryTake(out line) && line.Length > 0, "a line at " + d.Serial);
        return line;
    }

    private void Connect(Device d) {
        EngineHost.StartPlay();
        Until(() => scene.StatusLabel.text == "Connected", "connected");
        Assert.Equal("#8,1", Next(d));
    }

    /// <summary>
    /// Index 0 is the "..." entry, so one option means no device is listed.
    /// </summary>
    private List<string> Options => scene.DeviceDropdown.options.Select(o => o.text).ToList();

    private static string Label(Device d) => $"Serial: {d.Serial}, {d.PortPath}";

    [Fact]
    public void ConnectsByItselfToTheAutoConnectDeviceAndShowsTheStatus() {
        var d = Plug();
        Connect(d);
        Assert.Equal(new[] { "...", Label(d) }, Options);
        Assert.Equal(1, scene.DeviceDropdown.value);
        Assert.Equal(d.PortPath, scene.DeviceSelector.CurrentSerialPortName);
        Assert.Equal(Green, scene.StatusImage.color);
        Assert.Equal(Color.green, scene.StatusLabel.color);
        Assert.Equal("Connected", scene.StatusTooltip.content);
        // Later rescans find the same device: no reconnect, the startup commands are not sent again.
        Until(() => Time.time > 4f, "rescans");
        // Four seconds of play allow rescans, and no line within 50 ms shows that no reconnect
        // happened.
        Assert.False(d.Received.TryTake(out _, 50));
        // Switching to the German locale updates both the label and the tooltip.
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.Find(l => l.Identifier.Code == "de");
        Assert.Equal("Verbunden", scene.StatusLabel.text);
        Assert.Equal("Verbunden", scene.StatusTooltip.content);
        // The scene loaded anew: the old scene's destroyed listeners no longer take the new port.
        EngineHost.Quit();
        // The rebuilt scene connects again and sends "#8,1" exactly once, with no startup-protocol
        // warning.
        var again = Example.Scene.Build();
        Until(() => again.StatusLabel.text == "Connected", "connected again");
        Assert.Equal("#8,1", Next(d));
        Assert.False(d.Received.TryTake(out _, 50));
        lock (Log) Assert.DoesNotContain(Log, w => w.Contains(nameof(SPUPConnectionStartupProtocol)));
    }

    [Fact]
    public void DeviceLinesDriveTheMachine() {
        var field = typeof(SPUPReader).GetField("onFirmwareVersionReceived", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The event field may be null until play, so an empty event is installed if needed.
        var firmware = (UnityEvent<string>)field.GetValue(scene.Reader) ?? new UnityEvent<string>();
        field.SetValue(scene.Reader, firmware);
        string version = null;
        firmware.AddListener(v => version = v);
        var d = Plug();
        Connect(d);

        d.Send("10,20,5,50");
        Until(() => scene.Machine.GetMillRotationSpeed() == 50f, "position frame");
        var target = scene.Machine.getCurRefCoords();
        Assert.True((target - new Vector3(0.010f, 0.005f, 0.020f)).magnitude < 1e-6f, target.ToString());
        d.Send("#8,1,2");
        Until(() => version == "1.2", "firmware event");
        d.Send("abc");
        // The warning quotes the bad line, and the machine keeps its earlier target and speed.
        Until(() => { lock (Log) return Log.Any(w => w.Contains("'abc'")); }, "warning");
        Assert.Equal(target, scene.Machine.getCurRefCoords());
        Assert.Equal(50f, scene.Machine.GetMillRotationSpeed());
    }

    [Fact]
    public void CrossingTheLeftLimitIsSentToTheDevice() {
        var d = Plug();
        Connect(d);
        // The middle item holds the x limits in metres, lower then upper.
        var (_, x, _) = scene.Machine.getLimitsRef();
        // Invariant formatting keeps the decimal point a dot whatever the culture. The speed of 1
        // shows when a frame has arrived.
        string Frame(float xM) => FormattableString.Invariant($"{xM * 1000f},0,0,1");
        d.Send(Frame((x.x + x.y) / 2));
        Until(() => scene.Machine.GetMillRotationSpeed() == 1f, "inside");
        EngineHost.RunFrame();

        // Ten millimetres below the lower limit, the program sends "#4,1" and shows both
        // indicators.
        d.Send(Frame(x.x - 0.01f));
        // Going back to the midpoint sends "#5,1" and hides both indicators.
        Assert.Equal("#4,1", Next(d));
        Assert.True(scene.LeftLimitIndicator.gameObject.activeSelf && scene.LimitIndicator.activeSelf);
        d.Send(Frame((x.x + x.y) / 2));
        Assert.Equal("#5,1", Next(d));
        Assert.False(scene.LeftLimitIndicator.gameObject.activeSelf || scene.LimitIndicator.activeSelf);
    }

    [Fact]
    public void UnpluggedDeviceLeavesTheListAndIsConnectedAgainWhenBack() {
        var d = Plug();
        Connect(d);
        // Closing the device makes the status "Connection lost" in red, and the next rescan drops
        // it from the list.
        d.Dispose();
        Until(() => scene.StatusLabel.text == "Connection lost", "disconnect error");
        Assert.Equal(Red, scene.StatusImage.color);
        Assert.Equal(Color.red, scene.StatusLabel.color);
        Until(() => Options.Count == 1, "rescan without it");
        Assert.Equal(0, scene.DeviceDropdown.value);

        // A device with the same serial is connected again without a selection.
        var back = Plug();
        Until(() => scene.StatusLabel.text == "Connected", "reconnected");
        Assert.Equal(new[] { "...", Label(back) }, Options);
        Assert.Equal("#8,1", Next(back));
    }

    [Fact]
    public void PickedDeviceReplacesTheOpenOneAndAGoneOneFailsToOpen() {
        var first = Plug();
        Connect(first);
        var second = Plug("CNC-2");
        // The second device is listed, but the selection stays on the first.
        Until(() => Options.Count == 3, "second listed");
        Assert.Equal(Label(first), Options[scene.DeviceDropdown.value]);
        Assert.Equal(first.PortPath, scene.DeviceSelector.CurrentSerialPortName);

        // Picking the second closes the first and sends "#8,1" to the second.
        scene.DeviceDropdown.value = Options.IndexOf(Label(second));
        Until(() => scene.StatusLabel.text == "Connected" && second.Received.Count > 0, "second connected");
        Assert.Equal("#8,1", Next(second));
        Assert.Equal(second.PortPath, scene.DeviceSelector.CurrentSerialPortName);
        first.Send("1,1,1,1");
        second.Send("2,2,2,2");
        Until(() => scene.Machine.GetMillRotationSpeed() == 2f, "line from the second");
        // Twenty frames with 2 ms pauses give the first device's line time to arrive, and it must
        // not change the speed.
        for (var i = 0; i < 20; i++) { EngineHost.RunFrame(); Thread.Sleep(2); }
        Assert.Equal(2f, scene.Machine.GetMillRotationSpeed());

        // Gone, but still listed until the next rescan.
        first.Dispose();
        // The closed device stays listed until the next rescan, so picking it fails to open with
        // "Connection failed".
        scene.DeviceDropdown.value = Options.IndexOf(Label(first));
        Until(() => scene.StatusLabel.text == "Connection failed", "open error");
        Assert.Equal(Red, scene.StatusImage.color);
        Assert.Equal(Color.red, scene.StatusLabel.color);
    }
}
