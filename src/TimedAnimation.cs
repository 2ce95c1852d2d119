using UnityEngine;
using AdvancedInspector;

public partial class TimedAnimation : MonoBehaviour
{
    void Start()
    {
        // Animators are collected once here, so animators added under this object later are never
        // driven.
        Animators = gameObject.GetComponentsInChildren<Animator>();

        for(int i=0; i<TriggerParameters.Length; ++i)
        {
            TriggerParameters[i].Init();
            Timers.Add(TriggerParameters[i]);
        }

        for(int i=0; i<FloatParameters.Length; ++i)
        {
            FloatParameters[i].Init();
            Timers.Add(FloatParameters[i]);
        }
    }

    void Update()
    {
        // Every timer is applied to every animator each frame, so all child animators get the same
        // parameter values.
        for(int i=0; i<Timers.Count; ++i)
        {
            for(int j=0; j<Animators.Length; ++j)
            {
                Timers[i].Update(Animators[j]);
            }
        }
    }
}
