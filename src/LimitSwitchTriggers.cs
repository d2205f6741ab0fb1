/*
 * Turns limit transitions reported by LimitManager into serial end-switch commands and on-screen
 * limit indicators. It keeps its own six hit flags, changed only by events, and redraws the
 * indicators from them. Only the Left, Back and Top sides produce a command, which is written
 * through the SPUPWriter as "#mode,axis" followed by CR LF. Disabling clears every flag and hides
 * the indicators; enabling subscribes again, so the flags are rebuilt from events that arrive
 * afterwards.
 */
using UnityEngine;
using static LimitManager;

public class LimitSwitchTriggers : MonoBehaviour
{
    public SPUPWriter writer;

    public LimitManager limitManager;
    public GameObject limitIndicator;
    public Transform GroundLimitIndicator, LeftLimitIndicator, RightLimitIndicator;

    /// <summary>
    /// A mirror of the limit state as seen through events, not read from LimitManager's properties.
    /// </summary>
    private bool hitLeftLimit = false;
    private bool hitRightLimit = false;
    private bool hitGroundLimit = false;
    private bool hitTopLimit = false;
    private bool hitFrontLimit = false;
    private bool hitBackLimit = false;

    private void Start()
    {
        if (limitManager == null)
        {
            Debug.LogWarning("Object limitManager not connected on " + gameObject.name + ".", this);
        }
        if (writer == null)
        {
            Debug.LogWarning("Object writer not connected on " + gameObject.name + ".", this);
        }

        if (GroundLimitIndicator == null)
        {
            Debug.LogWarning("Object GroundLimitIndicator not connected on " + gameObject.name + ".", this);
        }

        if (LeftLimitIndicator == null)
        {
            Debug.LogWarning("Object LeftLimitIndicator not connected on " + gameObject.name + ".", this);
        }

        if (RightLimitIndicator == null)
        {
            Debug.LogWarning("Object RightLimitIndicator not connected on " + gameObject.name + ".", this);
        }

        ResetState();
        RefreshIndicators();
    }

    private void OnEnable()
    {
        // OnEnable runs before Start, so this subscription happens before the null checks there,
        // and limitManager must already be assigned.
        limitManager.OnLimitTransition += OnLimitManagerLimitTransition;
        
        RefreshIndicators();
    }

    private void OnDisable()
    {
        limitManager.OnLimitTransition -= OnLimitManagerLimitTransition;

        ResetState();
        RefreshIndicators();
    }

    private void OnLimitManagerLimitTransition(LimitManager.LimitEvent e)
    {
        // State is updated for every side, including sides that send no command, so Right, Ground
        // and Front still drive the indicators.
        UpdateLocalState(e);

        // Send resulting command
        if (IsRealSwitchDirection(e.switchDirection))
        {
            // For example, Left entering maps to axis 1 and mode 4, giving "#4,1" plus CR LF; Top
            // leaving gives "#5,2".
            int axis = AxisFromLimit(e.switchDirection);
            if (axis == 0) 
            {
                return;
            }

            int mode = ModeFromTransition(e.Transition);
            if (mode == 0) 
            {
                return;
            }

            string msg = BuildEndSwitchMessage(mode: mode, axis: axis);
            // Without a writer the command is skipped, but the indicators are still refreshed.
            if (writer != null)
            {
                writer.WriteToPort(msg);
            }
        }

        RefreshIndicators();
    }

    /// <summary>
    /// Only Left, Back and Top pass; the opposite side on each axis is tracked but never sent.
    /// </summary>
    private static bool IsRealSwitchDirection(LimitManager.SwitchDirection switchDirection)
    {
        return switchDirection switch
        {
            LimitManager.SwitchDirection.Left or
            LimitManager.SwitchDirection.Back or
            LimitManager.SwitchDirection.Top => true,
            _ => false
        };
    }

    /// <summary>
    /// Protocol axis numbers: Left/Right are 1, Ground/Top 2 and Front/Back 3, which differ from
    /// the Axis_N labels on the enum.
    /// </summary>
    private static int AxisFromLimit(LimitManager.SwitchDirection switchDirection)
    {
        return switchDirection switch
        {
            LimitManager.SwitchDirection.Left => 1,
            LimitManager.SwitchDirection.Right => 1,
            LimitManager.SwitchDirection.Ground => 2,
            LimitManager.SwitchDirection.Top => 2,
            LimitManager.SwitchDirection.Front => 3,
            LimitManager.SwitchDirection.Back => 3,
            _ => 0,
        };
    }

    /// <summary>
    /// An undefined transition value gives 0, which makes the caller return before writing.
    /// </summary>
    private static int ModeFromTransition(LimitManager.LimitTransition t)
    {
        return t switch
        {
            LimitManager.LimitTransition.Enter => 4,
            LimitManager.LimitTransition.Exit => 5,
            _ => 0
        };
    }

    private static string BuildEndSwitchMessage(int mode, int axis)
        => $"#{mode},{axis}\r\n";

    /// <summary>
    /// The shared indicator shows whenever any of the six flags is set; separate markers exist only
    /// for Left, Right and Ground.
    /// </summary>
    private void RefreshIndicators()
    {
        // no indicator if there's no limit hit
        bool limitHit = hitLeftLimit || hitRightLimit || hitGroundLimit || hitTopLimit || hitFrontLimit || hitBackLimit;
        limitIndicator.SetActive(limitHit);

        LeftLimitIndicator.gameObject.SetActive(hitLeftLimit);
        RightLimitIndicator.gameObject.SetActive(hitRightLimit);
        GroundLimitIndicator.gameObject.SetActive(hitGroundLimit);
    }

    private void UpdateLocalState(LimitManager.LimitEvent e)
    {
        bool isEnter = e.Transition == LimitManager.LimitTransition.Enter;

        // Entering sets that side's flag and leaving clears it; an undefined direction changes
        // nothing.
        switch (e.switchDirection)
        {
            case (LimitManager.SwitchDirection.Left):
                hitLeftLimit = isEnter;
                break;
            case (LimitManager.SwitchDirection.Right):
                hitRightLimit = isEnter;
                break;
            case (LimitManager.SwitchDirection.Ground):
                hitGroundLimit = isEnter;
                break;
            case (LimitManager.SwitchDirection.Top):
                hitTopLimit = isEnter;
                break;
            case (LimitManager.SwitchDirection.Front):
                hitFrontLimit = isEnter;
                break;
            case (LimitManager.SwitchDirection.Back):
                hitBackLimit = isEnter;
                break;
        }
    }

    private void ResetState()
    {
        hitLeftLimit = false;
        hitRightLimit = false;
        hitGroundLimit = false;
        hitTopLimit = false;
        hitFrontLimit = false;
        hitBackLimit = false;
    }
}
