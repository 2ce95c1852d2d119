/*
 * Follows the Animator's current state on one layer each frame and reports each change to
 * subclasses through OnAnimationStateChanged. RegisterState maps state names to hashes so
 * GetStateName can turn a hash back into readable text. Awake must run first: it finds the
 * Animator, records the starting state as the idle state and creates the lookup table.
 */
using System.Collections.Generic;
using UnityEngine;

// A base class for a child hierarchy of animation state management
public abstract partial class AnimationStateManager : MonoBehaviour
{
    public virtual void Awake()
    {
        DefaultLayer = 0;
        Animator = GetComponent<Animator>();
        if (Animator)
        {
            DefaultStateID = CurrentAnimationStateID = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
        }

        LookUpTable = new Dictionary<int, string>();
    }

    protected int RegisterState(string name)
    {
        // A duplicate name logs an error and keeps the first entry, but its hash is still
        // returned.
        int hashID = Animator.StringToHash(name);

        if(LookUpTable.ContainsKey(hashID))
        {
            Debug.LogError(@"Registering state twice");
        }
        else
        {
            LookUpTable[hashID] = name;
        }
        return hashID;
    }

    protected string GetStateName(int state_id)
    {
        if (LookUpTable.ContainsKey(state_id))
        {
            return LookUpTable[state_id];
        }
        else
        {
            // A hash that was never registered comes back as its number written as text.
            return state_id.ToString();
        }
    }

    public virtual void Update()
    {
        if (!Animator)
        {
            return;
        }
        // get current state
        int current_hash = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
        if (CurrentAnimationStateID != current_hash)
        {
            // The callback runs before CurrentAnimationStateID is updated, so during the callback
            // the field still holds prev_state.
            OnAnimationStateChanged(CurrentAnimationStateID, current_hash);
            CurrentAnimationStateID = current_hash;
        }
    }
    public virtual void LateUpdate()
    {

    }

    public virtual bool IsInState(int state)
    {
        // A state counts only after any transition on the layer has finished. IsIdle compares
        // against the state recorded in Awake.
        if (Animator && CurrentAnimationStateID == state && Animator.IsInTransition(DefaultLayer) == false)
        {
            return true;
        }
        return false;
    }

    public virtual bool IsIdle()
    {
        return IsInState(DefaultStateID);
    }

    public virtual void SetTrigger(string trigger)
    {
        if (Animator)
        {
            Animator.SetTrigger(trigger);
        }
    }

    protected abstract void OnAnimationStateChanged(int prev_state, int new_state);

    public Animator Animator;

    protected int DefaultLayer;

    protected int DefaultStateID;

    protected int CurrentAnimationStateID;

    private Dictionary<int, string> LookUpTable;
}
