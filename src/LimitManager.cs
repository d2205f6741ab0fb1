/*
 * Checks the machine's target reference coordinates against per-axis travel limits every frame,
 * and reports when any of six limit zones is entered or left. The limits are fetched once in Start
 * from the machine controller, already offset by its reference locator. CheckLimits computes six
 * out-of-range flags and, when asked, raises one event for each flag that changed. It then commits
 * the flags, their per-axis aggregates and the previous-state copies used in the next comparison.
 * Start runs it with events off, so a position already past a limit at startup is not reported as
 * an Enter.
 */
using System;
using UnityEngine;
public class LimitManager : MonoBehaviour
{
    public MachineController machineController;

    /// <summary>
    /// Immutable payload for one limit change: which side, whether it was entered or left, and the
    /// reference coordinates at that moment.
    /// </summary>
    public readonly struct LimitEvent
    {
        public readonly SwitchDirection switchDirection;
        public readonly LimitTransition Transition;
        public readonly Vector3 CurRefCoords;

        public LimitEvent(SwitchDirection switchDir, LimitTransition transition, Vector3 curRefCoords)
        {
            switchDirection = switchDir;
            Transition = transition;
            CurRefCoords = curRefCoords;
        }

        public override string ToString()
            => $"{switchDirection} {Transition} @ {CurRefCoords}";
    }

    public enum LimitTransition { Enter, Exit }

    // Axis naming intentionally explicit; adjust if you map differently.
    public enum SwitchDirection
    {
        Left,   // Axis_2 start
        Right,  // Axis_2 end
        Ground, // Axis_3 start
        Top,    // Axis_3 end
        Front,  // Axis_1 start
        Back    // Axis_1 end
    }

    /// <summary>
    /// Raised only from Update, at most six times per frame, once for each side whose state
    /// changed.
    /// </summary>
    public event Action<LimitEvent> OnLimitTransition;

    /// <summary>
    /// x holds the lower bound and y the upper bound, both already in reference coordinates.
    /// </summary>
    Vector2 ref_axis_1_limits;
    Vector2 ref_axis_2_limits;
    Vector2 ref_axis_3_limits;

    private bool hitLeftLimit = false;
    private bool hitRightLimit = false;
    private bool hitGroundLimit = false;
    private bool hitTopLimit = false;
    private bool hitFrontLimit = false;
    private bool hitBackLimit = false;
    
    private bool axis1OffLimits = false;
    private bool axis2OffLimits = false;
    private bool axis3OffLimits = false;
    private bool anyOffLimits = false;

    public bool HitLeftLimit => hitLeftLimit;
    public bool HitRightLimit => hitRightLimit;
    public bool HitGroundLimit => hitGroundLimit;
    public bool HitTopLimit => hitTopLimit;
    public bool HitFrontLimit => hitFrontLimit;
    public bool HitBackLimit => hitBackLimit;

    public bool Axis1OffLimits => axis1OffLimits;
    public bool Axis2OffLimits => axis2OffLimits;
    public bool Axis3OffLimits => axis3OffLimits;
    public bool AnyOffLimits => anyOffLimits;

    /// <summary>
    /// Flag values from the previous CheckLimits, compared with the new ones to detect transitions.
    /// </summary>
    private bool prevLeft, prevRight, prevGround, prevTop, prevFront, prevBack;

    private void Start()
    {
        if (machineController == null)
        {
            Debug.LogWarning("Object machineController not connected on " + gameObject.name + ".", this);
        }

        var (axis_1_limits, axis_2_limits, axis_3_limits) = machineController.getLimitsRef();
            
        ref_axis_1_limits = axis_1_limits;
        ref_axis_2_limits = axis_2_limits;
        ref_axis_3_limits = axis_3_limits;

        // Populate initial state without emitting
        CheckLimits(false);

        prevLeft = hitLeftLimit;
        prevRight = hitRightLimit;
        prevGround = hitGroundLimit;
        prevTop = hitTopLimit;
        prevFront = hitFrontLimit;
        prevBack = hitBackLimit;
    }

    private void Update()
    {
        CheckLimits(true);
    }

    void CheckLimits(bool fireEvents)
    {
        Vector3 refCoords = machineController.getCurRefCoords();

        // Comparisons are strict, so a coordinate exactly on a bound counts as inside the limits.
        // x is tested against axis 2, y against axis 3 and z against axis 1.
        bool nextLeft = refCoords.x < ref_axis_2_limits.x;
        bool nextRight = refCoords.x > ref_axis_2_limits.y;

        bool nextGround = refCoords.y < ref_axis_3_limits.x;
        bool nextTop = refCoords.y > ref_axis_3_limits.y;

        bool nextFront = refCoords.z < ref_axis_1_limits.x;
        bool nextBack = refCoords.z > ref_axis_1_limits.y;

        if (fireEvents)
        {
        // Events are raised before the new flags are committed, so a handler that reads the Hit
        // properties still sees the previous state.
        EmitIfChanged(prevLeft, nextLeft, SwitchDirection.Left, refCoords);
        EmitIfChanged(prevRight, nextRight, SwitchDirection.Right, refCoords);
        EmitIfChanged(prevGround, nextGround, SwitchDirection.Ground, refCoords);
        EmitIfChanged(prevTop, nextTop, SwitchDirection.Top, refCoords);
        EmitIfChanged(prevFront, nextFront, SwitchDirection.Front, refCoords);
        EmitIfChanged(prevBack, nextBack, SwitchDirection.Back, refCoords);
        }

        // Commit
        hitLeftLimit = nextLeft;
        hitRightLimit = nextRight;
        hitGroundLimit = nextGround;
        hitTopLimit = nextTop;
        hitFrontLimit = nextFront;
        hitBackLimit = nextBack;

        // Aggregates (since we have them right here)
        axis1OffLimits = hitFrontLimit || hitBackLimit;
        axis2OffLimits = hitLeftLimit || hitRightLimit;
        axis3OffLimits = hitGroundLimit || hitTopLimit;
        anyOffLimits   = axis1OffLimits || axis2OffLimits || axis3OffLimits;

        prevLeft = nextLeft;
        prevRight = nextRight;
        prevGround = nextGround;
        prevTop = nextTop;
        prevFront = nextFront;
        prevBack = nextBack;
    }

    void EmitIfChanged(bool prev, bool next, SwitchDirection switchDir, Vector3 curRefCoords)
    {
        // With limits (-2, 2) on axis 2, x moving from 1.9 to 2.1 turns Right from false to true
        // and raises Right Enter; moving back raises Right Exit.
        if (prev == next) return;

        var t = next ? LimitTransition.Enter : LimitTransition.Exit;
        OnLimitTransition?.Invoke(new LimitEvent(switchDir, t, curRefCoords));
    }
}
