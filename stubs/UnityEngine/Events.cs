// Stand-in for the Unity engine: namespace UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>),
// and the editor's UnityEditor.Events.UnityEventTools, with which the host authors the persistent
// listeners a scene or prefab file would keep (copied with the object, calling the copy's method).
// Persistent listeners are called first, then those added at run time, in the order they were added;
// a listener may add or remove listeners while the event runs (the running call goes on over the
// listeners it started with).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// A listener a scene or prefab file keeps: a method of an object by name, with its argument if
    /// it takes one. Copies of the object call the copy's method.
    /// </summary>
    [Serializable]
    public class PersistentCall
    {
        [SerializeField] internal Object m_Target;
        [SerializeField] internal string m_MethodName;
        [SerializeField] internal object m_Argument;
        [SerializeField] internal bool m_HasArgument;
        [SerializeField] internal bool m_Dynamic;

        /// <summary>A dynamic call takes the event's own argument.</summary>
        internal void Invoke(object dynamicArgument)
        {
            if (m_Target == null)
            {
                return;
            }
            object argument = m_Dynamic ? dynamicArgument : m_Argument;
            Type[] parameters = m_HasArgument ? new[] { argument.GetType() } : Type.EmptyTypes;
            System.Reflection.MethodInfo method = m_Target.GetType().GetMethod(m_MethodName, parameters);
            method.Invoke(m_Target, m_HasArgument ? new[] { argument } : null);
        }
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] internal List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        [NonSerialized] readonly List<Delegate> calls = new List<Delegate>();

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

        /// <summary>The persistent listeners are called first, as in Unity.</summary>
        internal void InvokePersistent(object dynamicArgument = null)
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                call.Invoke(dynamicArgument);
            }
        }

        /// <summary>Removes the listeners added at run time; the persistent ones stay, as in Unity.</summary>
        public void RemoveAllListeners()
        {
            calls.Clear();
        }
    }

    [Serializable]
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
            InvokePersistent();
            foreach (Delegate d in CallsToInvoke())
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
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
            InvokePersistent(arg0);
            foreach (Delegate d in CallsToInvoke())
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }
}

namespace UnityEditor.Events
{
    using UnityEngine;
    using UnityEngine.Events;

    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call)
        {
            Add(unityEvent, call, null, false);
        }

        /// <summary>A dynamic listener: the call takes the event's argument.</summary>
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call)
        {
            Add(unityEvent, call, null, true, true);
        }

        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument)
        {
            Add(unityEvent, call, argument, true);
        }

        public static void AddStringPersistentListener(UnityEventBase unityEvent, UnityAction<string> call, string argument)
        {
            Add(unityEvent, call, argument, true);
        }

        static void Add(UnityEventBase unityEvent, System.Delegate call, object argument, bool hasArgument, bool dynamic = false)
        {
            if (!(call.Target is Object target))
            {
                throw new System.ArgumentException("A persistent listener calls a method of an Object");
            }
            unityEvent.m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = call.Method.Name, m_Argument = argument, m_HasArgument = hasArgument, m_Dynamic = dynamic });
        }
    }
}
