// Stand-in for the engine's UnityEvent family: listener lists invoked in order. Instantiate copies
// an event, pointing listeners whose target lies in the cloned hierarchy at the clones.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase {
        internal readonly List<Delegate> Listeners = new();

        public void RemoveAllListeners() => Listeners.Clear();

        /// <summary>
        /// This stub holds no persistent listeners set in the Inspector, so the count is always 0;
        /// in Unity it counts those listeners.
        /// </summary>
        public int GetPersistentEventCount() => 0;

        protected void Add(Delegate d) => Listeners.Add(d);

        protected void Remove(Delegate d) {
            // Only the last matching listener is removed here, so a delegate added twice stays
            // once; Unity removes every matching runtime listener.
            var i = Listeners.LastIndexOf(d);
            if (i >= 0) Listeners.RemoveAt(i);
        }

        protected void InvokeAll(params object[] args) {
            foreach (var d in Listeners.ToArray())
                d.DynamicInvoke(args);
        }

        internal UnityEventBase Clone(Dictionary<object, object> map) {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (var d in Listeners) {
                if (d.Target != null && map.TryGetValue(d.Target, out var target))
                    copy.Listeners.Add(Delegate.CreateDelegate(d.GetType(), target, d.Method));
                else
                    copy.Listeners.Add(d);
            }
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() {
            foreach (var d in Listeners.ToArray())
                ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) {
            foreach (var d in Listeners.ToArray())
                ((UnityAction<T0>)d)(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) {
            foreach (var d in Listeners.ToArray())
                ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }
}
