using UnityEngine;

/// <summary>
/// Draws the workpiece's update and render timings and its chunk, quad, vertex and triangle counts.
/// </summary>
public class WorkpieceStatsOverlay : MonoBehaviour
{
    public Workpiece workpiece;

    private void OnGUI()
    {
        // A disabled workpiece has no background to ask.
        if (workpiece == null || !workpiece.isActiveAndEnabled)
            return;
        workpiece.GetInfo().OnGUI();
        workpiece.GetCppInfo().OnGUI();
    }
}
