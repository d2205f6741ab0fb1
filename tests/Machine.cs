/*
 * Builds a fresh machine rig for each test: it resets the engine host, nests three axis transforms
 * and the spindle in one chain under a root, hangs the reference locator straight off the root,
 * and wires all five into a MachineController. SetField reaches instance fields of any visibility
 * by name, and Frames advances the host by fixed steps. Test parallelization is off for the
 * assembly, since every test drives the one static EngineHost.
 */
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The machine part of the scene as the example builds it: axes, spindle, reference locator and
/// MachineController on one object, set up as an inspector would.
/// </summary>
internal sealed class Machine {
    public readonly GameObject Root = new("Machine");
    public readonly MachineController Controller;
    public readonly Transform Axis1, Axis2, Axis3, Spindle, RefPoint;

    /// <summary>
    /// The host is reset before any GameObject is made. The parenting chain means a move of Axis1
    /// carries Axis2, Axis3 and the spindle with it, while the locator follows only the root.
    /// </summary>
    public Machine() {
        EngineHost.Reset();
        Axis1 = new GameObject("Axis1").transform;
        Axis2 = new GameObject("Axis2").transform;
        Axis3 = new GameObject("Axis3").transform;
        Spindle = new GameObject("Spindle").transform;
        RefPoint = new GameObject("RefPoint").transform;
        Axis1.SetParent(Root.transform);
        Axis2.SetParent(Axis1);
        Axis3.SetParent(Axis2);
        Spindle.SetParent(Axis3);
        RefPoint.SetParent(Root.transform);
        Controller = Root.AddComponent<MachineController>();
        Controller.axis_1_parent = Axis1.gameObject;
        Controller.axis_2_parent = Axis2.gameObject;
        Controller.axis_3_parent = Axis3.gameObject;
        Controller.axis_4_parent = Spindle.gameObject;
        Controller.refPointLocator = RefPoint;
    }

    /// <summary>
    /// Because of the null-forgiving operator, a misspelt or missing field name makes GetField
    /// return null and SetValue throw a NullReferenceException, so it is never skipped silently.
    /// </summary>
    public static void SetField(object target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                         System.Reflection.BindingFlags.NonPublic)!.SetValue(target, value);

    /// <summary>
    /// Runs n frames of dt seconds each, 1/60 s by default. An n of zero or less runs none.
    /// </summary>
    public static void Frames(int n, float dt = 1f / 60f) {
        for (var i = 0; i < n; i++)
            EngineHost.RunFrame(dt);
    }
}
