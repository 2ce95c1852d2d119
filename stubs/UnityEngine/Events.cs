// Stand-in for the Unity engine: namespace UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>).
// Listeners are kept in the order they were added and called in that order; a listener may add or
// remove listeners while the event runs (the running call goes on over the listeners it started with).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        readonly List<Delegate> calls = new List<Delegate>();

        internal void AddCall(Delegate call)
        {
            if (call != null)
            {
                calls.Add(call);
            }
        }

        /// <summary>Removes every listener with the same target and method, as Unity does.</summary>
        internal void RemoveCall(Delegate call)
        {
            if (call != null)
            {
                calls.RemoveAll(c => ReferenceEquals(c.Target, call.Target) && c.Method == call.Method);
            }
        }

        /// <summary>The listeners to call now; those of a destroyed object are skipped, as in Unity.</summary>
        internal IEnumerable<Delegate> CallsToInvoke()
        {
            foreach (Delegate d in calls.ToArray())
            {
                if (d.Target is Object target && target == null)
                {
                    continue;
                }
                yield return d;
            }
        }

        public void RemoveAllListeners()
        {
            calls.Clear();
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddCall(call);
        }

        public void RemoveListener(UnityAction call)
        {
            RemoveCall(call);
        }

        public void Invoke()
        {
            foreach (Delegate d in CallsToInvoke())
            {
                ((UnityAction)d)();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            AddCall(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveCall(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in CallsToInvoke())
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }
}
