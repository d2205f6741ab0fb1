/*
 * Drives the example scene through the engine host and checks startup, the console program's
 * exits, replay of a coordinate log, keyboard jogging, null-point handling and the null-point
 * dialog. Each test builds the scene with Example.Scene.Build, calls StartPlay, then advances time
 * with Frames or RunFrame, and asserts only after those frames have run, so moving a frame call
 * changes what is seen. Tests that need a serial peer start a Device under Root before play
 * begins, so the port finds it when it opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using CncDevice;
using SerialPortUtility;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The start: the example scene and the example's frame loop, each test in its own SPUP_ROOT and
/// PlayerPrefs folder.
/// </summary>
public sealed class StartTests : SceneTest {
    /// <summary>
    /// Reads a private instance field by reflection; if the field is renamed, GetField yields null
    /// and the GetValue call throws rather than returning null.
    /// </summary>
    private static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

    /// <summary>
    /// Drops rich-text tags so a coloured value such as "&lt;color=#FF0000&gt;400.00&lt;/color&gt;"
    /// compares as "400.00".
    /// </summary>
    private static string Text(TMPro.TMP_Text label) => Regex.Replace(label.text, "<[^>]*>", "");

    [Fact]
    public void StartsConnectsAndQuits() {
        using var device = Device.Start(Root);
        var scene = Example.Scene.Build();
        EngineHost.StartPlay();
        // Each evaluation removes one received line, so lines arriving before "#8,1" are consumed
        // and discarded while waiting.
        Until(() => device.Received.TryTake(out var line) && line == "#8,1", "the startup command");
        Frames(10);
        lock (Log) Assert.Contains(Log, l => l.StartsWith("GBM DLL Version: "));
        Assert.Contains(scene.DeviceDropdown.options, o => o.text.Contains(Device.DefaultSerial));
        Assert.Equal(new[] { "English", "German" }, scene.LanguageDropdown.options.Select(o => o.text));
        Assert.Equal(QualitySettings.names, scene.QualityDropdown.options.Select(o => o.text));
        Assert.Equal("FRONT", scene.CameraNameLabel.text);
        Assert.Equal("0.00  0.00  0.00", Text(scene.CoordinatesLabel));
        Assert.Equal("0 %", scene.SpindleLabel.text);

        var port = UnityEngine.Object.FindFirstObjectByType<SerialPortUtilityPro>();
        // Reaches the carving thread through Workpiece._background._back._thread, since no public
        // member exposes it; renaming any of the three fields breaks this line.
        var carving = (Thread)Field(Field(Field(UnityEngine.Object.FindFirstObjectByType<Workpiece>(), "_background"), "_back"), "_thread");
        Assert.True(port.IsOpened() && carving.IsAlive);
        // No frames run after Quit, so it must itself close the port and end the carving thread
        // before the asserts below.
        EngineHost.Quit();
        Assert.False(port.IsOpened());
        Assert.False(carving.IsAlive);
    }

    [Theory]
    [InlineData("--frames 30", "")]
    [InlineData("", "other\nquit\n")]
    [InlineData("", "")]
    public void ProgramRunsUntilFramesOrQuitOrEndOfInput(string args, string input) {
        var output = new StringWriter();
        var clock = Stopwatch.StartNew();
        // The three rows end the loop by a frame count of 30, by a "quit" line (the "other" line
        // before it is ignored) and by end of input; each must return 0 within 3 s, print the
        // camera label and statistics, and leave play stopped.
        Assert.Equal(0, Example.Program.Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries), new StringReader(input), output));
        Assert.True(clock.ElapsedMilliseconds < 3000);
        Assert.Contains("[CameraNameLabel] FRONT", output.ToString());
        Assert.Contains("[statistics] ", output.ToString());
        Assert.False(EngineHost.IsPlaying);
    }

    [Fact]
    public void ReplayFollowsTheLogAndCarves() {
        // Values are parsed with the invariant culture so a decimal-comma locale does not break
        // the log; only the first three per line are used, in millimetres.
        var lines = File.ReadAllLines(Path.Combine(Application.dataPath, "Misc/test_log.txt"))
            .Select(l => l.Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
        var scene = Example.Scene.Build();
        EngineHost.StartPlay();
        EngineHost.RunFrame();
        // Simulation is switched on after one frame, so each later RunFrame consumes exactly one
        // log line.
        scene.Simulation.enabled = true;
        var workpiece = UnityEngine.Object.FindFirstObjectByType<Workpiece>();
        foreach (var l in lines) {
            EngineHost.RunFrame();
            // Dividing by 1000 turns millimetres into the metres the machine reports, e.g. 50
            // becomes 0.05.
            Assert.Equal(new Vector3(l[0], l[1], l[2]) / 1000f, scene.Machine.getCurRefCoords());
            // Gives the background carving thread time between frames.
            Thread.Sleep(1);
        }
        // Carving runs off the frame loop, so the removed volume and its text are polled rather
        // than checked at once.
        Until(() => workpiece.GetRemovedVolume().Item2 > 0, "a cut");
        Until(() => workpiece.volumeText.text.Contains("Σ") && !workpiece.volumeText.text.Contains("Σ 0.0 "), "the volume text");
    }

    [Fact]
    public void KeyboardButtonThenArrowKeyJogs() {
        var scene = Example.Scene.Build();
        EngineHost.StartPlay();
        Frames(2);
        EngineHost.SetKey(Key.RightArrow, true);
        Frames(30);
        // Keyboard mode starts off, so 30 frames of a held arrow must leave x at zero.
        Assert.Equal(0f, scene.Machine.getCurRefCoords().x);
        Click(scene.KeyboardButton);
        Assert.Equal("Keyboard: on", scene.KeyboardButtonText.GetComponent<TMPro.TMP_Text>().text);
        Frames(60);
        EngineHost.SetKey(Key.RightArrow, false);
        Frames(10);
        // 60 frames with the arrow held move about 10 mm; the range 9 to 11 absorbs frame timing,
        // and the label shows that value to two decimals followed by two spaces.
        var x = scene.Machine.getCurRefCoords().x * 1000;
        Assert.InRange(x, 9f, 11f);
        Assert.StartsWith(x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "  ", Text(scene.CoordinatesLabel));
    }

    [Fact]
    public void LabelsAndNullPointFollowTheMachine() {
        var scene = Example.Scene.Build();
        EngineHost.StartPlay();
        Frames(2);
        // A reading is x,y,z in millimetres then spindle percent: this one shows "50.00  20.00
        // -5.00" and "80 %".
        scene.Reader.ReadCompleteString("50,20,-5,80");
        Frames(10);
        Assert.Equal("50.00  20.00  -5.00", Text(scene.CoordinatesLabel));
        Assert.Equal("80 %", scene.SpindleLabel.text);
        Assert.False(scene.WarningImage.gameObject.activeSelf);

        // Zeroing all three axes makes the current position the null point, so the coordinates
        // read 0 and the null point reads 50 20 -5.
        scene.Reader.ReadCompleteString("#9,1,1,1");
        Frames(10);
        Assert.Equal("0.00  0.00  0.00", Text(scene.CoordinatesLabel));
        Assert.Equal("50.0 20.0 -5.0", scene.NullPointLabel.text);
        // The indicator sits in metres with y and z swapped: (50, 20, -5) mm becomes (0.05,
        // -0.005, 0.02).
        Assert.Equal(new Vector3(0.05f, -0.005f, 0.02f), scene.NullPointIndicator.transform.localPosition);

        // Past axis 2's end: x turns red and the warning shows.
        scene.Reader.ReadCompleteString("400,10,-5,0");
        Frames(10);
        Assert.StartsWith("<color=#FF0000>400.00</color>", scene.CoordinatesLabel.text);
        Assert.True(scene.WarningImage.gameObject.activeSelf);

        // From the reading 400,10,-5 the null point becomes its negation; ToRef then zeroes both
        // the null point and the machine's reference coordinates.
        Click(scene.NullPointFromRefButton);
        Assert.Equal("-400.0 -10.0 5.0", scene.NullPointLabel.text);
        Click(scene.NullPointToRefButton);
        Assert.Equal("0.0 0.0 0.0", scene.NullPointLabel.text);
        Assert.Equal(Vector3.zero, scene.Machine.getCurRefCoords());
        scene.Reader.ReadCompleteString("10,0,0,0");
        // SetNullPoint takes the latest reading, here 10,0,0.
        Click(scene.SetNullPointButton);
        Assert.Equal("10.0 0.0 0.0", scene.NullPointLabel.text);
        var marker = scene.NullPointIndicator.GetComponent<MeshRenderer>();
        // Each click toggles the marker's renderer, so two clicks restore it.
        Click(scene.ShowNullPointButton);
        Assert.False(marker.enabled);
        Click(scene.ShowNullPointButton);
        Assert.True(marker.enabled);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NullPointDialogClosesAtOnceOrAfterLastStepTime(bool atOnce) {
        var scene = Example.Scene.Build();
        EngineHost.StartPlay();
        Frames(2);
        scene.Reader.ReadCompleteString("30,0,0,0");
        // Close removes the dialog at once; Set stores the reading as the null point and keeps the
        // dialog until lastStepTime passes.
        Click(atOnce ? scene.NullPointSetupCloseButton : scene.NullPointSetupSetButton);
        if (!atOnce) {
            Assert.Equal("30.0 0.0 0.0", scene.NullPointLabel.text);
            Assert.True(scene.NullPointSetup);
            // At 60 frames a second, lastStepTime seconds is lastStepTime*60 frames: with 2 s that
            // is 115 frames (still open), then 125 (gone); the bool checks use Unity's
            // destroyed-object test.
            Frames((int)(scene.NullPointSetup.lastStepTime * 60) - 5);
            Assert.True(scene.NullPointSetup);
            Frames(10);
        }
        Assert.False(scene.NullPointSetup);
    }
}
