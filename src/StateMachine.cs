using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A named-state machine on a GameObject. Its transitions (from a state, on an event, to a state)
/// are set up with the scene; From "*" matches every state. Each change is sent to the GameObject's
/// components as OnStateMachineStateChange(StateChange). An event sent while a change is being
/// handed out waits until that one is done, so every component sees the changes in order.
/// </summary>
public class StateMachine : MonoBehaviour
{
    [Serializable]
    public class Transition
    {
        public string From;
        public string Event;
        public string To;

        public Transition(string from, string on_event, string to)
        {
            From = from;
            Event = on_event;
            To = to;
        }
    }

    public class StateChange
    {
        public string From;
        public string To;
        public string EventTrigger;
    }

    public string initialState = "Inactive";

    public List<Transition> transitions = new List<Transition>();

    private Queue<string> pendingEvents = new Queue<string>();

    private bool dispatching;

    public string CurrentState { get; private set; }

    private void Awake()
    {
        CurrentState = initialState;
    }

    /// <summary>
    /// An event with no transition from the current state is ignored.
    /// </summary>
    public void SendEvent(string e)
    {
        pendingEvents.Enqueue(e);
        if (dispatching)
        {
            return;
        }
        dispatching = true;
        try
        {
            while (pendingEvents.Count > 0)
            {
                string next = pendingEvents.Dequeue();
                Transition t = transitions.Find(x => x.From == CurrentState && x.Event == next) ?? transitions.Find(x => x.From == "*" && x.Event == next);
                if (t == null)
                {
                    continue;
                }
                StateChange change = new StateChange { From = CurrentState, To = t.To, EventTrigger = next };
                CurrentState = t.To;
                SendMessage("OnStateMachineStateChange", change, SendMessageOptions.DontRequireReceiver);
            }
        }
        finally
        {
            dispatching = false;
        }
    }

    /// <summary>
    /// Whether the event would change the state now.
    /// </summary>
    public bool HasTransition(string e)
    {
        return transitions.Exists(x => (x.From == CurrentState || x.From == "*") && x.Event == e);
    }

    public IEnumerator SendEventNextFrame(string e)
    {
        yield return null;
        SendEvent(e);
    }
}
