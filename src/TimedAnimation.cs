using UnityEngine;
using AdvancedInspector;

public partial class TimedAnimation : MonoBehaviour
{
    /// <summary>
    /// Fires on a timer: first after delay seconds, then every interval seconds plus a random
    /// extra of up to intervalVariance (an interval of 0 fires once). The timer moves once per
    /// frame however many animators it is applied to, so every animator sees the same firing.
    /// </summary>
    [System.Serializable]
    public abstract class ParameterTimer
    {
        public string parameterName;
        public float delay;
        public float interval;
        public float intervalVariance;

        protected int parameterHash;
        private float nextFireTime;
        private bool finished;
        private int lastFrame = -1;
        private bool firedThisFrame;

        public virtual void Init()
        {
            parameterHash = Animator.StringToHash(parameterName);
            nextFireTime = Time.time + delay;
            finished = false;
            lastFrame = -1;
            firedThisFrame = false;
        }

        public void Update(Animator animator)
        {
            if (lastFrame != Time.frameCount)
            {
                lastFrame = Time.frameCount;
                firedThisFrame = false;
                if (!finished && Time.time >= nextFireTime)
                {
                    firedThisFrame = true;
                    OnFire();
                    if (interval > 0f)
                    {
                        nextFireTime = Time.time + interval + Random.Range(0f, intervalVariance);
                    }
                    else
                    {
                        finished = true;
                    }
                }
            }

            if (animator)
            {
                Apply(animator, firedThisFrame);
            }
        }

        // Runs once per firing, before the animators of that frame are updated.
        protected virtual void OnFire()
        {
        }

        protected abstract void Apply(Animator animator, bool fired);
    }

    /// <summary>
    /// Sets an animator trigger each time the timer fires.
    /// </summary>
    [System.Serializable]
    public class TriggerParameter : ParameterTimer
    {
        protected override void Apply(Animator animator, bool fired)
        {
            if (fired)
            {
                animator.SetTrigger(parameterHash);
            }
        }
    }

    /// <summary>
    /// Holds an animator float at a value picked between minValue and maxValue; a new value is
    /// picked each time the timer fires, and startValue is used until the first firing.
    /// </summary>
    [System.Serializable]
    public class FloatParameter : ParameterTimer
    {
        public float startValue;
        public float minValue;
        public float maxValue = 1f;

        private float currentValue;

        public override void Init()
        {
            base.Init();
            currentValue = startValue;
        }

        protected override void OnFire()
        {
            currentValue = Random.Range(minValue, maxValue);
        }

        protected override void Apply(Animator animator, bool fired)
        {
            animator.SetFloat(parameterHash, currentValue);
        }
    }

    public TriggerParameter[] TriggerParameters = new TriggerParameter[0];
    public FloatParameter[] FloatParameters = new FloatParameter[0];

    private Animator[] Animators = new Animator[0];
    private System.Collections.Generic.List<ParameterTimer> Timers = new System.Collections.Generic.List<ParameterTimer>();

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
