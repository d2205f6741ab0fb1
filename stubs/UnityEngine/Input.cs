// Stand-in for the engine's Input System package (UnityEngine.InputSystem): one mouse, one keyboard and
// input actions, all driven by the host through EngineHost.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls {
    /// <summary>
    /// A control of a device. The stand-in keeps its value in memory; the host sets it.
    /// </summary>
    public abstract class InputControl {
        internal InputControl(string name) {
            this.name = name;
        }

        public string name { get; }

        /// <summary>The value an action bound to this control reads.</summary>
        internal abstract object BoxedValue { get; }

        internal virtual void BeginFrame() { }

        internal virtual void Reset() { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct {
        internal InputControl(string name) : base(name) { }

        public abstract TValue ReadValue();

        internal override object BoxedValue => ReadValue();
    }

    /// <summary>
    /// A button. Presses and releases the host makes between two frames show as
    /// wasPressedThisFrame / wasReleasedThisFrame during the next frame.
    /// </summary>
    public class ButtonControl : InputControl<float> {
        private bool down;
        private bool pressedSinceFrame;
        private bool releasedSinceFrame;

        internal ButtonControl(string name) : base(name) { }

        public bool isPressed => down;
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public override float ReadValue() => down ? 1f : 0f;

        internal void Set(bool pressed) {
            if (pressed && !down) {
                pressedSinceFrame = true;
            } else if (!pressed && down) {
                releasedSinceFrame = true;
            }
            down = pressed;
        }

        internal override void BeginFrame() {
            wasPressedThisFrame = pressedSinceFrame;
            wasReleasedThisFrame = releasedSinceFrame;
            pressedSinceFrame = false;
            releasedSinceFrame = false;
        }

        internal override void Reset() {
            down = false;
            pressedSinceFrame = false;
            releasedSinceFrame = false;
            wasPressedThisFrame = false;
            wasReleasedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl {
        internal KeyControl(string name) : base(name) { }
    }

    public class Vector2Control : InputControl<Vector2> {
        internal Vector2 value;

        internal Vector2Control(string name) : base(name) { }

        public override Vector2 ReadValue() => value;

        internal override void Reset() {
            value = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem {
    public abstract class InputDevice {
        /// <summary>Finds a control by its path below the device, e.g. "leftButton" or "scroll".</summary>
        internal abstract InputControl FindControl(string controlName);

        internal abstract void BeginFrame();

        internal virtual void EndFrame() { }

        internal abstract void Reset();
    }

    /// <summary>
    /// The mouse. position is where the host put it; delta and scroll hold what changed since the
    /// previous frame, for one frame.
    /// </summary>
    public class Mouse : InputDevice {
        private Vector2 pendingDelta;
        private Vector2 pendingScroll;

        internal Mouse() {
        }

        /// <summary>The host always has a mouse, so this is never null.</summary>
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control("position");
        public Vector2Control delta { get; } = new Vector2Control("delta");
        public Vector2Control scroll { get; } = new Vector2Control("scroll");
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");

        internal void Move(Vector2 screenPos) {
            pendingDelta += screenPos - position.value;
            position.value = screenPos;
        }

        internal void AddScroll(Vector2 delta) {
            pendingScroll += delta;
        }

        internal override InputControl FindControl(string controlName) {
            switch (controlName.ToLowerInvariant()) {
                case "position": return position;
                case "delta": return delta;
                case "scroll": return scroll;
                case "leftbutton": return leftButton;
                default: return null;
            }
        }

        internal override void BeginFrame() {
            delta.value = pendingDelta;
            scroll.value = pendingScroll;
            pendingDelta = Vector2.zero;
            pendingScroll = Vector2.zero;
            leftButton.BeginFrame();
        }

        internal override void EndFrame() {
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }

        internal override void Reset() {
            pendingDelta = Vector2.zero;
            pendingScroll = Vector2.zero;
            position.Reset();
            delta.Reset();
            scroll.Reset();
            leftButton.Reset();
        }
    }

    /// <summary>
    /// The keyboard. Every key is reachable through the indexer; the named properties are the keys
    /// callers use. Control names in binding paths are as in the engine: "c", "leftArrow", "pageUp".
    /// </summary>
    public class Keyboard : InputDevice {
        private readonly KeyControl[] keys;
        private readonly Dictionary<string, KeyControl> byName = new Dictionary<string, KeyControl>();

        internal Keyboard() {
            Key[] all = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[all.Length];
            foreach (Key key in all) {
                if (key == Key.None) continue;
                var control = new KeyControl(ControlName(key));
                keys[(int)key] = control;
                byName[control.name.ToLowerInvariant()] = control;
            }
        }

        /// <summary>The host always has a keyboard, so this is never null.</summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => keys[(int)key];

        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];

        /// <summary>"C" -> "c", "LeftArrow" -> "leftArrow".</summary>
        private static string ControlName(Key key) {
            string name = key.ToString();
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        internal override InputControl FindControl(string controlName) {
            byName.TryGetValue(controlName.ToLowerInvariant(), out KeyControl control);
            return control;
        }

        internal override void BeginFrame() {
            foreach (KeyControl key in keys) {
                key?.BeginFrame();
            }
        }

        internal override void Reset() {
            foreach (KeyControl key in keys) {
                key?.Reset();
            }
        }
    }

    /// <summary>The keys the project binds or reads.</summary>
    public enum Key {
        None, C, R, LeftArrow, RightArrow, UpArrow, DownArrow, PageDown, PageUp,
    }

    public enum InputActionType {
        Value,
        Button,
    }

    /// <summary>
    /// An action with binding paths such as "&lt;Mouse&gt;/delta", "&lt;Mouse&gt;/scroll/y" or
    /// "&lt;Keyboard&gt;/c". While enabled it performs from the device state each frame (a button
    /// when pressed that frame, a value when non-zero) and when the host performs one of its paths.
    /// </summary>
    public class InputAction {
        /// <summary>Every enabled action, in the order they were enabled.</summary>
        internal static readonly List<InputAction> Enabled = new List<InputAction>();

        private readonly List<string> bindingPaths = new List<string>();
        private object value;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null) {
            this.name = name;
            this.type = type;
            if (binding != null) {
                AddBinding(binding);
            }
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> performed;

        public void AddBinding(string path) {
            bindingPaths.Add(path);
        }

        public void Enable() {
            if (enabled) return;
            enabled = true;
            Enabled.Add(this);
        }

        public void Disable() {
            if (!enabled) return;
            enabled = false;
            value = null;
            Enabled.Remove(this);
        }

        /// <summary>The last value the action took, or default.</summary>
        public TValue ReadValue<TValue>() where TValue : struct => CastValue<TValue>(value);

        internal bool HasBinding(string path) {
            foreach (string p in bindingPaths) {
                if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal void Perform(object performedValue) {
            value = performedValue;
            performed?.Invoke(new CallbackContext(true, performedValue));
        }

        /// <summary>
        /// Reads the device controls the bindings name. The first one that is actuated this frame
        /// gives the value and performs; with none, the value is the controls' resting value.
        /// </summary>
        internal void UpdateFromDevices() {
            bool bound = false;
            object rest = null;
            foreach (string path in bindingPaths) {
                if (!TryReadControl(path, out object controlValue, out bool actuated)) continue;
                if (actuated) {
                    Perform(controlValue);
                    return;
                }
                bound = true;
                rest = controlValue;
            }
            if (bound) value = rest;
        }

        /// <summary>
        /// Resolves "&lt;Mouse&gt;/control[/x|/y]" or "&lt;Keyboard&gt;/key" against the current
        /// devices. A button is actuated when pressed this frame, a value when non-zero.
        /// </summary>
        private static bool TryReadControl(string path, out object controlValue, out bool actuated) {
            controlValue = null;
            actuated = false;
            string[] parts = path.Split('/');
            if (parts.Length < 2) return false;
            InputDevice device;
            if (string.Equals(parts[0], "<Mouse>", StringComparison.OrdinalIgnoreCase)) {
                device = Mouse.current;
            } else if (string.Equals(parts[0], "<Keyboard>", StringComparison.OrdinalIgnoreCase)) {
                device = Keyboard.current;
            } else {
                return false;
            }
            InputControl control = device.FindControl(parts[1]);
            if (control is ButtonControl button && parts.Length == 2) {
                controlValue = button.ReadValue();
                actuated = button.wasPressedThisFrame;
                return true;
            }
            if (control is Vector2Control vector) {
                Vector2 v = vector.ReadValue();
                if (parts.Length == 2) {
                    controlValue = v;
                    actuated = v.x != 0f || v.y != 0f;
                    return true;
                }
                if (parts.Length == 3 && (parts[2] == "x" || parts[2] == "y")) {
                    float f = parts[2] == "x" ? v.x : v.y;
                    controlValue = f;
                    actuated = f != 0f;
                    return true;
                }
            }
            return false;
        }

        internal static TValue CastValue<TValue>(object value) {
            if (value == null) return default;
            if (value is TValue typed) return typed;
            return (TValue)Convert.ChangeType(value, typeof(TValue), CultureInfo.InvariantCulture);
        }

        public struct CallbackContext {
            private readonly object value;

            internal CallbackContext(bool performed, object value) {
                this.performed = performed;
                this.value = value;
            }

            public bool performed { get; }

            public TValue ReadValue<TValue>() where TValue : struct => CastValue<TValue>(value);
        }
    }
}

namespace UnityEngine {
    /// <summary>Host side of the input stand-in.</summary>
    public static partial class EngineHost {
        /// <summary>Puts the mouse at a screen position in pixels; the move shows as the next frame's delta.</summary>
        public static void MoveMouse(Vector2 screenPos) {
            Mouse.current.Move(screenPos);
        }

        /// <summary>Presses or releases the left mouse button.</summary>
        public static void SetMouseButton(bool pressed) {
            Mouse.current.leftButton.Set(pressed);
        }

        /// <summary>Scrolls the wheel; the delta is the next frame's Mouse.scroll.</summary>
        public static void Scroll(Vector2 delta) {
            Mouse.current.AddScroll(delta);
        }

        /// <summary>Presses or releases a key.</summary>
        public static void SetKey(Key key, bool pressed) {
            Keyboard.current[key].Set(pressed);
        }

        /// <summary>
        /// Performs every enabled action that has a binding with this path, now; the callbacks'
        /// ReadValue returns value (default when null).
        /// </summary>
        public static void PerformAction(string bindingPath, object value = null) {
            foreach (InputAction action in InputAction.Enabled.ToArray()) {
                if (action.enabled && action.HasBinding(bindingPath)) {
                    action.Perform(value);
                }
            }
        }

        static partial void InputBeginFrame() {
            Mouse.current.BeginFrame();
            Keyboard.current.BeginFrame();
            foreach (InputAction action in InputAction.Enabled.ToArray()) {
                if (action.enabled) {
                    action.UpdateFromDevices();
                }
            }
        }

        static partial void InputEndFrame() {
            Mouse.current.EndFrame();
        }

        static partial void ResetInput() {
            foreach (InputAction action in InputAction.Enabled.ToArray()) {
                action.Disable();
            }
            Mouse.current.Reset();
            Keyboard.current.Reset();
        }
    }
}
