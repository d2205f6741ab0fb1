/*
 * Exercises MachineController through the parts that feed it: SPUPReader's text frames, direct
 * target and null-point calls, LimitManager events, and keyboard jog through MachineInputSwitcher.
 * Each test builds a fresh Machine, wires its components before EngineHost.StartPlay, then runs
 * frames and checks axis transforms or controller getters. Device frames give millimetres in
 * device x, y, z order. Device y lands on Unity z and device z on Unity y, both converted to
 * metres.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;

public class MachineTests {
    /// <summary>
    /// Compares by Euclidean distance. The default tolerance of 1e-5 m is a hundredth of a
    /// millimetre.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float eps = 1e-5f) =>
        Assert.True((expected - actual).magnitude < eps, $"expected {expected}, got {actual}");

    /// <summary>
    /// The reader's events are set by reflection before play, and each listener keeps the last
    /// value it received.
    /// </summary>
    [Fact]
    public void ReaderFramesDriveTheController() {
        var m = new Machine();
        var reader = m.Root.AddComponent<SPUPReader>();
        reader.machineController = m.Controller;
        var firmware = new UnityEvent<string>();
        var realCnc = new UnityEvent<bool>();
        string version = null;
        bool? enabled = null;
        firmware.AddListener(v => version = v);
        realCnc.AddListener(e => enabled = e);
        Machine.SetField(reader, "onFirmwareVersionReceived", firmware);
        Machine.SetField(reader, "onRealCncEnableChanged", realCnc);
        EngineHost.StartPlay();

        // The trailing carriage return is accepted. Device x 10 gives Unity x 0.010, device y 20
        // gives Unity z 0.020, device z 5 gives Unity y 0.005, and the fourth field, 50, is the
        // spindle speed.
        reader.ReadCompleteString("10,20,5,50\r");
        Near(new Vector3(0.010f, 0.005f, 0.020f), m.Controller.getCurRefCoords());
        Assert.Equal(50f, m.Controller.GetMillRotationSpeed());

        // Device x and y flags set: Unity x and z, not y, take the target as null point.
        reader.ReadCompleteString("#9,1,1,0");
        Near(Vector3.zero, new Vector3(m.Controller.getCurNullCoords().x, 0, m.Controller.getCurNullCoords().z));
        // Unity y is not flagged, so it keeps the 5 mm from the previous frame.
        Assert.Equal(0.005f, m.Controller.getCurNullCoords().y, 5);

        // The two version fields are joined with a dot, giving "1.2".
        reader.ReadCompleteString("#8,1,2");
        Assert.Equal("1.2", version);
        // A 1 in the "#6" frame raises the event with true.
        reader.ReadCompleteString("#6,1");
        Assert.True(enabled);
    }

    [Fact]
    public void NullCommandMapsDeviceYToUnityZ() {
        var m = new Machine();
        var reader = m.Root.AddComponent<SPUPReader>();
        reader.machineController = m.Controller;
        EngineHost.StartPlay();
        // This frame has no carriage return and is still taken.
        reader.ReadCompleteString("10,20,5,50");
        reader.ReadCompleteString("#9,1,0,1");
        // Device x and z: Unity x and y are zeroed, Unity z keeps 20 mm.
        Near(new Vector3(0, 0, 0.020f), m.Controller.getCurNullCoords());
    }

    /// <summary>
    /// Each frame is malformed in its own way: "abc" is not numeric, "1,2,3" has three fields where
    /// a position needs four, "#9,1" lacks its axis flags, and "#8,x,2" has a non-numeric version.
    /// All must leave reference, null coordinates and speed as the valid frame set them.
    /// </summary>
    [Theory]
    [InlineData("abc")]
    [InlineData("1,2,3")]
    [InlineData("#9,1")]
    [InlineData("#8,x,2")]
    public void MalformedFramesChangeNothing(string frame) {
        var m = new Machine();
        var reader = m.Root.AddComponent<SPUPReader>();
        reader.machineController = m.Controller;
        EngineHost.StartPlay();
        reader.ReadCompleteString("10,20,5,50");
        var before = m.Controller.getCurRefCoords();
        var nullBefore = m.Controller.getCurNullCoords();
        reader.ReadCompleteString(frame);
        Assert.Equal(before, m.Controller.getCurRefCoords());
        Assert.Equal(nullBefore, m.Controller.getCurNullCoords());
        Assert.Equal(50f, m.Controller.GetMillRotationSpeed());
    }

    [Fact]
    public void AxesEaseTowardTheTargetNoFasterThanMaxSpeed() {
        var m = new Machine();
        // At 0.05 m/s and 60 frames a second, one frame may move an axis at most about 0.83 mm.
        m.Controller.maxSpeed = 0.05f;
        EngineHost.StartPlay();
        m.Controller.UpdateTargetAbsoluteMm(new Vector3(30, -10, 20));
        var dt = 1f / 60f;
        var last = Vector3.zero;
        for (var i = 0; i < 180; i++) {
            EngineHost.RunFrame(dt);
            // Unity x is read from Axis2, y from Axis3 and z from Axis1, the axes the controller
            // drives.
            var now = new Vector3(m.Axis2.localPosition.x, m.Axis3.localPosition.y, m.Axis1.localPosition.z);
            // The 1% margin allows for float rounding in the per-frame step.
            for (var axis = 0; axis < 3; axis++)
                Assert.True(Mathf.Abs(now[axis] - last[axis]) / dt <= m.Controller.maxSpeed * 1.01f, $"frame {i} too fast");
            last = now;
        }
        // The 30 mm leg needs 0.6 s, or 36 frames, at the speed cap, so 180 frames leave time to
        // settle within 0.1 mm.
        Near(new Vector3(0.030f, -0.010f, 0.020f), last, 1e-4f);
    }

    [Fact]
    public void AxesStopAtTheReferenceLimits() {
        var m = new Machine();
        m.Controller.axis_2_limits = new Vector2(-0.1f, 0.1f);
        m.RefPoint.localPosition = new Vector3(0.05f, 0, 0);
        EngineHost.StartPlay();
        // The target of 0.5 m lies far beyond the limit, so after 300 frames the axis rests on the
        // limit, not on the target.
        m.Controller.UpdateTargetAbsoluteMm(new Vector3(500, 0, 0));
        Machine.Frames(300);
        // Limits relative to the locator: 0.1 - 0.05.
        Assert.Equal(0.05f, m.Axis2.localPosition.x, 5);
    }

    [Fact]
    public void SpindleTurnsOnceASpeedIsSet() {
        var m = new Machine();
        EngineHost.StartPlay();
        Machine.Frames(10);
        Assert.Equal(0f, m.Spindle.eulerAngles.y, 3);
        // Before this call the spindle angle stays at zero over ten frames. After it, the angle
        // has changed.
        m.Controller.UpdateMillRotationSpeed(50, true);
        Machine.Frames(10);
        Assert.NotEqual(0f, m.Spindle.eulerAngles.y, 3);
    }

    [Fact]
    public void NullPointMethodsShiftTheNullCoordinates() {
        var m = new Machine();
        var raised = new List<Vector3>();
        m.Controller.NullPointSet += p => raised.Add(p);
        EngineHost.StartPlay();
        // Before any null point is set, a target of (10, 20, 30) mm gives reference coordinates of
        // (0.01, 0.02, 0.03) m. SetNullPoint then raises that point.
        m.Controller.UpdateTargetAbsoluteMm(new Vector3(10, 20, 30));

        m.Controller.SetNullPoint();
        Near(Vector3.zero, m.Controller.getCurNullCoords());
        Near(new Vector3(0.01f, 0.02f, 0.03f), raised[^1]);

        // The target now counts from the new null point. Reference x is 0.01 + 0.005 = 0.015, and
        // the null coordinates become (0.005, 0, 0).
        m.Controller.UpdateTargetAbsoluteMm(new Vector3(5, 0, 0));
        Near(new Vector3(0.015f, 0.02f, 0.03f), m.Controller.getCurRefCoords());

        // The current null coordinates, negated, become the null point.
        m.Controller.SetNullPointFromRefPoint();
        Near(new Vector3(-0.005f, 0, 0), raised[^1]);
        // Null coordinates are the reference minus the null point: 0.015 − (−0.005) = 0.02 on x.
        Near(new Vector3(0.02f, 0.02f, 0.03f), m.Controller.getCurNullCoords());

        // This call moves the null point to the origin and brings the reference coordinates to
        // zero. Each of the three calls raised NullPointSet exactly once.
        m.Controller.SetNullPointToRefPoint();
        Near(Vector3.zero, raised[^1]);
        Near(Vector3.zero, m.Controller.getCurRefCoords());
        Assert.Equal(3, raised.Count);
    }

    [Fact]
    public void LimitManagerRaisesEnterAndExitOncePerSide() {
        var m = new Machine();
        var limits = m.Root.AddComponent<LimitManager>();
        limits.machineController = m.Controller;
        var events = new List<LimitManager.LimitEvent>();
        limits.OnLimitTransition += e => events.Add(e);
        EngineHost.StartPlay();
        // One frame runs before the first move, so the manager starts from the in-range position.
        EngineHost.RunFrame();

        var beyond = new (Vector3 mm, LimitManager.SwitchDirection side)[] {
            (new Vector3(-3000, 0, 0), LimitManager.SwitchDirection.Left),
            (new Vector3(3000, 0, 0), LimitManager.SwitchDirection.Right),
            (new Vector3(0, -600, 0), LimitManager.SwitchDirection.Ground),
            (new Vector3(0, 600, 0), LimitManager.SwitchDirection.Top),
            (new Vector3(0, 0, -3000), LimitManager.SwitchDirection.Front),
            (new Vector3(0, 0, 3000), LimitManager.SwitchDirection.Back),
        };
        // Each target lies far past one side. Three frames out and three back must give exactly
        // one Enter and then one Exit for that side. Clearing the list per side makes any extra or
        // wrong-side event fail that side's check.
        foreach (var (mm, side) in beyond) {
            events.Clear();
            m.Controller.UpdateTargetAbsoluteMm(mm);
            Machine.Frames(3);
            m.Controller.UpdateTargetAbsoluteMm(Vector3.zero);
            Machine.Frames(3);
            Assert.Equal(new[] { (side, LimitManager.LimitTransition.Enter), (side, LimitManager.LimitTransition.Exit) },
                events.ConvertAll(e => (e.switchDirection, e.Transition)));
        }
    }

    [Fact]
    public void KeyboardJogMovesTheTargetAlongX() {
        var m = new Machine();
        m.Root.AddComponent<SPUPSimulation>().machineController = m.Controller;
        m.Root.AddComponent<SPUPReader>().machineController = m.Controller;
        var jog = m.Root.AddComponent<SPUPKeyboardInput>();
        jog.machineController = m.Controller;
        var switcher = m.Root.AddComponent<MachineInputSwitcher>();
        EngineHost.StartPlay();
        EngineHost.RunFrame();
        // With simulation, reader and keyboard input present, the switcher leaves keyboard jog
        // disabled after the first frame.
        Assert.False(jog.enabled);

        switcher.ToggleKeyboard();
        EngineHost.SetKey(Key.RightArrow, true);
        // Holding the key for 60 frames of 1/60 s, one second in all, moves the target
        // jogSpeedMmPerSecond millimetres.
        Machine.Frames(60);
        EngineHost.SetKey(Key.RightArrow, false);
        Machine.Frames(5);
        // The five frames after release add nothing, and dividing by 1000 turns the millimetres
        // into metres.
        Near(new Vector3(jog.jogSpeedMmPerSecond / 1000f, 0, 0), m.Controller.getCurRefCoords(), 1e-5f);
    }
}
