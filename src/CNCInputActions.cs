/*
 * Holds four camera input actions, each with one binding, and exposes them through the Cameras
 * struct; Enable, Disable and Dispose go through that struct to all four.
 */
using System;
using UnityEngine.InputSystem;

/// <summary>
/// The input actions of the project, as the input system's generator lays them out: one map,
/// Cameras, with Look (mouse delta), Zoom (scroll wheel), CycleActive (C) and ResetOrbit (R).
/// </summary>
public class CNCInputActions : IDisposable
{
    /// <summary>
    /// Value actions report the mouse delta and scroll y as they change; the two Button actions
    /// below fire on a key press.
    /// </summary>
    private readonly InputAction m_Cameras_Look = new("Look", InputActionType.Value, "<Mouse>/delta");
    private readonly InputAction m_Cameras_Zoom = new("Zoom", InputActionType.Value, "<Mouse>/scroll/y");
    private readonly InputAction m_Cameras_CycleActive = new("CycleActive", InputActionType.Button, "<Keyboard>/c");
    private readonly InputAction m_Cameras_ResetOrbit = new("ResetOrbit", InputActionType.Button, "<Keyboard>/r");

    /// <summary>
    /// Each access builds a new struct, but it only points back at this object, so every copy acts
    /// on the same four actions.
    /// </summary>
    public CamerasActions Cameras => new(this);

    public void Enable() => Cameras.Enable();

    public void Disable() => Cameras.Disable();

    /// <summary>
    /// Dispose only disables the actions; it does not dispose them.
    /// </summary>
    public void Dispose() => Disable();

    public readonly struct CamerasActions
    {
        private readonly CNCInputActions m_Wrapper;

        public CamerasActions(CNCInputActions wrapper) => m_Wrapper = wrapper;

        public InputAction Look => m_Wrapper.m_Cameras_Look;
        public InputAction Zoom => m_Wrapper.m_Cameras_Zoom;
        public InputAction CycleActive => m_Wrapper.m_Cameras_CycleActive;
        public InputAction ResetOrbit => m_Wrapper.m_Cameras_ResetOrbit;

        public void Enable()
        {
            Look.Enable();
            Zoom.Enable();
            CycleActive.Enable();
            ResetOrbit.Enable();
        }

        public void Disable()
        {
            Look.Disable();
            Zoom.Disable();
            CycleActive.Disable();
            ResetOrbit.Disable();
        }
    }
}
