// Stand-in for the UnityEngine.EventSystems package: the event system, which raycasts the UI at the
// mouse each frame and sends pointer enter, exit and click to the handlers there, the raycaster base
// and the pointer event data.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler {
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>
    /// Base of the UI components.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseEventData {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        /// <summary>
        /// Screen position of the pointer in pixels.
        /// </summary>
        public Vector2 position { get; set; }
    }

    public struct RaycastResult {
        public GameObject gameObject;
        public BaseRaycaster module;
        /// <summary>
        /// Drawing order within the root canvas; higher is on top.
        /// </summary>
        public int depth;
        internal int RootOrder;
    }

    public abstract class BaseRaycaster : UIBehaviour {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    /// <summary>
    /// The last one enabled is current. Only the current one dispatches pointer events, in its
    /// Update: enter and exit as the topmost hit under the mouse changes (to it and its parents),
    /// and click, when the left button is pressed this frame, to the first object from the hit
    /// upwards that handles it.
    /// </summary>
    public class EventSystem : UIBehaviour {
        private readonly List<GameObject> _hovered = new();

        public static EventSystem current { get; internal set; }

        private void OnEnable() => current = this;

        private void OnDisable() {
            if (current == this) current = null;
        }

        /// <summary>
        /// Whether any enabled raycaster in the scene hits a UI element at the mouse position.
        /// </summary>
        public bool IsPointerOverGameObject() {
            var mouse = Mouse.current;
            if (mouse == null) return false;
            return RaycastAll(new PointerEventData(this) { position = mouse.position.ReadValue() }).Count > 0;
        }

        /// <summary>
        /// Hits of every enabled raycaster, the topmost first.
        /// </summary>
        internal List<RaycastResult> RaycastAll(PointerEventData eventData) {
            var results = new List<RaycastResult>();
            foreach (var raycaster in FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.None))
                if (raycaster.isActiveAndEnabled)
                    raycaster.Raycast(eventData, results);
            return results.OrderByDescending(r => r.RootOrder).ThenByDescending(r => r.depth).ToList();
        }

        private void Update() {
            if (current != this) return;
            var mouse = Mouse.current;
            if (mouse == null) return;
            var eventData = new PointerEventData(this) { position = mouse.position.ReadValue() };
            var hits = RaycastAll(eventData);
            var target = hits.Count > 0 ? hits[0].gameObject : null;

            var chain = new List<GameObject>();
            for (var t = target != null ? target.transform : null; t != null; t = t.parent)
                chain.Add(t.gameObject);
            foreach (var go in _hovered.ToArray()) {
                if (chain.Contains(go)) continue;
                _hovered.Remove(go);
                if (go != null) Execute<IPointerExitHandler>(go, h => h.OnPointerExit(eventData));
            }
            foreach (var go in chain) {
                if (_hovered.Contains(go)) continue;
                _hovered.Add(go);
                Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(eventData));
            }

            if (target != null && mouse.leftButton.wasPressedThisFrame) {
                var clicked = chain.FirstOrDefault(go => Handlers<IPointerClickHandler>(go).Any());
                if (clicked != null) Execute<IPointerClickHandler>(clicked, h => h.OnPointerClick(eventData));
            }
        }

        /// <summary>
        /// The handlers on the object that may receive events: enabled, on an active object.
        /// </summary>
        private static IEnumerable<T> Handlers<T>(GameObject go) where T : IEventSystemHandler =>
            go.GetComponents<T>().Where(h => h is not Behaviour b || b.isActiveAndEnabled);

        private static void Execute<T>(GameObject go, System.Action<T> call) where T : IEventSystemHandler {
            foreach (var handler in Handlers<T>(go).ToArray())
                call(handler);
        }
    }
}
