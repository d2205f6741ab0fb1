// Stand-in for the engine's UI module (Canvas, RectOffset) and the UnityEngine.UI package: graphics,
// buttons, sliders, layout components and the graphic raycaster. Nothing is drawn; a graphic's
// RectTransform is its screen rectangle, which the raycaster hit tests.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine {
    /// <summary>
    /// Every canvas is a screen-space overlay: a root canvas covers the screen from (0,0) to
    /// (Screen.width, Screen.height) with its pivot at (0,0), so its children's world positions are
    /// screen pixels.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour {
        internal bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        /// <summary>
        /// Drives a root canvas's rectangle to the screen, as the engine does for overlay canvases.
        /// </summary>
        internal void DriveScreenRect() {
            if (!isRootCanvas || transform is not RectTransform rt) return;
            var size = new Vector2(Screen.width, Screen.height);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            if (rt.pivot != Vector2.zero) rt.pivot = Vector2.zero;
            if (rt.localPosition != Vector3.zero) rt.localPosition = Vector3.zero;
        }
    }

    [Serializable]
    public class RectOffset {
        [SerializeField] private int m_Left;
        [SerializeField] private int m_Right;
        [SerializeField] private int m_Top;
        [SerializeField] private int m_Bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom) {
            m_Left = left;
            m_Right = right;
            m_Top = top;
            m_Bottom = bottom;
        }

        public int left { get => m_Left; set => m_Left = value; }
        public int right { get => m_Right; set => m_Right = value; }
        public int top { get => m_Top; set => m_Top = value; }
        public int bottom { get => m_Bottom; set => m_Bottom = value; }
    }
}

namespace UnityEngine.UI {
    /// <summary>
    /// Something drawn on a canvas; raycastTarget makes the raycaster hit it.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Whether the screen point lies inside the graphic's rectangle.
        /// </summary>
        internal bool Contains(Vector2 screenPoint) {
            var rt = rectTransform;
            if (rt == null) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return screenPoint.x >= Mathf.Min(corners[0].x, corners[2].x) && screenPoint.x <= Mathf.Max(corners[0].x, corners[2].x)
                && screenPoint.y >= Mathf.Min(corners[0].y, corners[2].y) && screenPoint.y <= Mathf.Max(corners[0].y, corners[2].y);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic {
        [SerializeField] private Sprite m_Sprite;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    /// <summary>
    /// Base of the interactive controls.
    /// </summary>
    public class Selectable : UIBehaviour { }

    /// <summary>
    /// Fires onClick when the event system reports a left click on it or on a child.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new();

        public ButtonClickedEvent onClick => m_OnClick;

        public virtual void OnPointerClick(PointerEventData eventData) {
            if (!isActiveAndEnabled) return;
            m_OnClick.Invoke();
        }
    }

    /// <summary>
    /// value is kept between minValue and maxValue; onValueChanged fires when it changes.
    /// </summary>
    public class Slider : Selectable {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new();

        public SliderEvent onValueChanged => m_OnValueChanged;

        public float minValue {
            get => m_MinValue;
            set { m_MinValue = value; Set(m_Value, true); }
        }

        public float maxValue {
            get => m_MaxValue;
            set { m_MaxValue = value; Set(m_Value, true); }
        }

        public virtual float value {
            get => m_Value;
            set => Set(value, true);
        }

        protected virtual void Set(float input, bool sendCallback) {
            var newValue = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == newValue) return;
            m_Value = newValue;
            if (sendCallback) m_OnValueChanged.Invoke(newValue);
        }
    }

    /// <summary>
    /// Carries the sizes a layout group would use; -1 means unset.
    /// </summary>
    public class LayoutElement : UIBehaviour {
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;

        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    /// <summary>
    /// Layout settings only; the stand-in does not move children.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour {
        [SerializeField] protected RectOffset m_Padding = new();

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup {
        [SerializeField] protected float m_Spacing;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    /// <summary>
    /// Hit tests the graphics of its canvas (not those of nested canvases) at a screen point.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster {
        /// <summary>
        /// Adds every active graphic with raycastTarget under the pointer, the topmost first.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            var root = canvas;
            for (var c = canvas; c != null; c = c.transform.parent?.GetComponentInParent<Canvas>())
                root = c;
            root.DriveScreenRect();

            // Depth is the drawing order within the root canvas: later in the hierarchy is on top.
            var hits = new List<RaycastResult>();
            var depth = 0;
            Visit(root.transform, root == canvas);

            void Visit(Transform t, bool mine) {
                if (!t.gameObject.activeInHierarchy) return;
                var nested = t.GetComponent<Canvas>();
                if (nested != null) mine = nested == canvas;
                depth++;
                if (mine) {
                    foreach (var g in t.GetComponents<Graphic>()) {
                        if (!g.isActiveAndEnabled || !g.raycastTarget || !g.Contains(eventData.position)) continue;
                        hits.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = depth, RootOrder = GameObject.All.IndexOf(root.gameObject) });
                        break;
                    }
                }
                foreach (Transform child in t)
                    Visit(child, mine);
            }

            hits.Reverse();
            resultAppendList.AddRange(hits);
        }
    }
}
