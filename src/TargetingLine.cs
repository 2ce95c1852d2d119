/*
 * Draws animated aiming lines from this object to one or more combatants. Each target gets a set
 * of section objects, a head and a reticule, all parented here. AddTarget builds those parts. Fire
 * starts iTween value tweens that write HeadInterp, ReticuleFade and LineFade through the OnUpdate
 * callbacks. UpdateParts runs from Start and every Update and reads those values to place and tint
 * every part. Unless ShowForever is set, each Fire also schedules FadeOut; its final timer calls
 * OnFinished, which frees the part materials and destroys the object, or fires again when no Game
 * instance exists.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class TargetingLine : MonoBehaviour
{
    /// <summary>
    /// Replaces the list made by the field initialiser, so targets added before Awake would be
    /// lost.
    /// </summary>
    private void Awake() => Components = new List<TargetLineComponents>();

    private void Start()
    {
        // Fire runs before the first UpdateParts so fades and head tweens start from a reset
        // state. A target added after this keeps HeadInterp 0, so its head stays hidden until the
        // next Fire.
        Fire();
        UpdateParts();
    }

    /// <summary>
    /// Counts only targets whose attachment points resolved, since AddTarget drops the rest.
    /// </summary>
    public bool HasTarget() => Components.Count > 0;

    public void AddTarget(Combatant target, bool splash_target = false)
    {
        // A splash target's line starts at the first target's attachment, so it is ignored while
        // there is no first target.
        if (splash_target && Components.Count == 0)
            return;
        var new_target = new TargetLineComponents();
        new_target.SplashTarget = splash_target;
        new_target.Source = !new_target.SplashTarget ? base.transform : Components[0].Target;
        new_target.Target = target.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
        new_target.TargetBase = target.Performer.GetAttachment(AttachmentPoint.Root);
        // Nothing is created or added when either attachment point is missing.
        if (new_target.Target && new_target.TargetBase)
        {
            new_target.Sections = new List<GameObject>();
            if (!JustReticule)
            {
                Vector3 diff = new_target.Source.transform.position - new_target.Target.position;
                float dist = diff.magnitude;
                // Converts MarginDist into a fraction of this line, capped at 0.3. With MarginDist
                // 0.5, a 5 m line gives 0.1; a 1 m line gives 0.5, which is capped to 0.3. A zero
                // distance gives infinity, which is also capped.
                new_target.Margin = MarginDist / dist;
                new_target.Margin = Mathf.Min(0.3f, new_target.Margin);
                // Two sections per metre of the length inside the margins, with at least four: 5 m
                // gives (5 - 1) * 2 = 8. The minimum also keeps UpdateParts' division by count - 1
                // nonzero.
                int section_count = (int)Mathf.Max(4f, (dist - 2f * MarginDist) * SectionsPerMetre);
                for (int i = 0; i < section_count; i++)
                {
                    GameObject section = Instantiate(SectionPrefab);
                    new_target.Sections.Add(section);
                    section.transform.SetParent(base.transform, false);
                }
                new_target.Head = Instantiate(HeadPrefab);
                new_target.Head.transform.SetParent(base.transform, false);
            }
            // The reticule is made even in JustReticule mode; splash targets use their own prefab.
            new_target.Reticule = !new_target.SplashTarget ? Instantiate(ReticulePrefab) : Instantiate(SplashReticulePrefab);
            new_target.Reticule.transform.SetParent(base.transform, false);
            Components.Add(new_target);
        }
    }

    public Color BaseTargetColor { get; set; }
    public bool ShowForever { get; set; }
    public bool JustReticule { get; set; }
    public bool RandomTarget { get; set; }

    private void Update()
    {
        // Unscaled, so the effect keeps running when the time scale is zero; CurrentTime also
        // drives the reticule spin.
        CurrentTime += Time.unscaledDeltaTime;
        // Random mode restarts the cycle at half of TotalTime, moving to the next target each
        // time.
        if (RandomTarget && CurrentTime > TotalTime * 0.5f)
            Fire();
        UpdateParts();
    }

    /// <summary>
    /// Places t at fraction interp along the line, raised by a half-sine arc that peaks at dist *
    /// ArcAmount at the midpoint (1 m for a 10 m line at 0.1). Tilts it by a pitch that runs from
    /// +18 degrees at the source through 0 to -18 at the target for ArcAmount 0.1. Does nothing
    /// once either end transform is gone.
    /// </summary>
    private void SetTransform(TargetLineComponents components, Transform t, float interp)
    {
        if (components.Source && components.Target)
        {
            Vector3 diff = components.Source.position - components.Target.position;
            float dist = diff.magnitude;
            float arcAmount = !components.SplashTarget ? ArcAmount : ArcAmount;
            Vector3 vector = Vector3.Lerp(components.Source.position, components.Target.position, interp);
            vector.y += Mathf.Sin(interp * 3.1415927f) * dist * arcAmount;
            t.position = vector;
            float pitch = Mathf.Cos(interp * 3.1415927f) * 90f * arcAmount * 2f;
            Quaternion pitchRotation = Quaternion.AngleAxis(pitch, Vector3.right);
            // Faces along diff, which points from the target back to the source, then applies the
            // pitch about the local x axis.
            t.rotation = Quaternion.LookRotation(diff) * pitchRotation;
        }
    }

    private void UpdateParts()
    {
        for (int i = 0; i < Components.Count; i++)
        {
            TargetLineComponents component = Components[i];
            component.Reticule.transform.position = component.TargetBase.transform.position;
            // Reading renderer.material gives each renderer its own material copy, which
            // OnFinished destroys.
            Renderer[] reticuleRenderers = component.Reticule.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in reticuleRenderers)
            {
                Color reticuleColor = BaseTargetColor;
                reticuleColor.a = ReticuleFade;
                // In random mode only the target at RandomSection shows its reticule.
                if (RandomTarget && RandomSection != i)
                    reticuleColor.a = 0f;
                renderer.material.SetColor("_Color", reticuleColor);
            }
            // EulerAngles takes radians, so the reticule turns about one radian per unscaled
            // second and restarts from zero at each Fire.
            component.Reticule.transform.rotation = Quaternion.EulerAngles(0f, CurrentTime, 0f);
            if (!JustReticule)
            {
                // The head moves only between the margins; headPos also marks where visible
                // sections stop.
                float headPos = Mathf.Lerp(component.Margin, 1f - component.Margin, component.HeadInterp);
                SetTransform(component, component.Head.transform, headPos);
                Renderer[] headRenderers = component.Head.GetComponentsInChildren<Renderer>();
                foreach (Renderer headRenderer in headRenderers)
                {
                    Color headColor = BaseTargetColor;
                    // The head stays hidden until its tween starts moving it.
                    if (component.HeadInterp <= 0f)
                        headColor.a = 0f;
                    else
                        headColor.a = LineFade;
                    headRenderer.material.SetColor("_Color", headColor);
                }
                // As LineFade falls from 1 to 0, visibleFrom rises from 0 to 1, erasing the line
                // from the source end first. At LineFade 0.4, nothing before 60% of the line
                // shows.
                float visibleFrom = 1f - LineFade;
                for (int j = 0; j < component.Sections.Count; j++)
                {
                    // Spaces sections evenly, then scrolls them with unscaled time and wraps into
                    // [0, 1). For 8 sections, section 2 starts at 2/7 ≈ 0.29; at time 1 with
                    // ScrollSpeed 0.5 it sits at 0.79.
                    float interp = (float)j / (float)(component.Sections.Count - 1);
                    interp += Time.unscaledTime * ScrollSpeed;
                    interp -= Mathf.Floor(interp);
                    float sectionPos = Mathf.Lerp(component.Margin, 1f - component.Margin, interp);
                    Renderer sectionRenderer = component.Sections[j].GetComponent<Renderer>();
                    if (sectionRenderer)
                    {
                        // Doubling and clamping the half-sine gives full alpha from 1/6 to 5/6 of
                        // the range and fades sections near the ends where they wrap.
                        float alpha = Mathf.Sin(interp * 3.1415927f);
                        alpha *= 2f;
                        alpha = Mathf.Clamp01(alpha);
                        // Hides sections past the head, so the line grows behind it, and sections
                        // before visibleFrom.
                        if (sectionPos > headPos || sectionPos < visibleFrom)
                            alpha = 0f;
                        Color sectionColor = BaseTargetColor;
                        sectionColor.a = alpha * LineFade;
                        sectionRenderer.material.SetColor("_Color", sectionColor);
                    }
                    SetTransform(component, component.Sections[j].transform, sectionPos);
                }
            }
        }
    }

    private void Fire()
    {
        CurrentTime = 0f;
        LineFade = 1f;
        ReticuleFade = 0f;
        float cycleTime = TotalTime;
        // Advances round-robin and wraps to 0, including when there are no components.
        RandomSection++;
        if (RandomSection > Components.Count - 1)
            RandomSection = 0;
        // Random mode fits the head and reticule timings into half of TotalTime, matching Update's
        // restart.
        if (RandomTarget)
            cycleTime *= 0.5f;
        for (int i = 0; i < Components.Count; i++)
        {
            // Every head is reset, but only tweened ones move; the others stay hidden.
            Components[i].HeadInterp = 0f;
            if (!RandomTarget || RandomSection == i)
            {
                // Splash heads wait for the primary head to arrive. With TotalTime 1.5 and
                // LineMoveEnd 0.5, the primary travels from 0 to 0.75 s and splash heads from 0.75
                // to 1.5 s.
                float delay = !Components[i].SplashTarget ? 0f : cycleTime * LineMoveEnd;
                // The tweened Vector3 carries the component index in x and the progress in y,
                // since one callback serves every component.
                iTween.ValueTo(base.gameObject, iTween.Hash("from", new Vector3(i, 0f, 0f), "to", new Vector3((float)i, 1f, 0f), "time", cycleTime * LineMoveEnd, "delay", delay, "onupdatetarget", base.gameObject, "onupdate", "OnUpdateHeadPos", "ignoretimescale", true, "easetype", iTween.EaseType.easeOutCubic));
            }
        }
        // With defaults the reticule fades in from 0.6 s over 0.3 s, half that in random mode.
        // JustReticule has no head to wait for, so it starts at once.
        float reticuleDelay = cycleTime * ReticuleFadeIn.min;
        float reticuleFadeTime = cycleTime * (ReticuleFadeIn.max - ReticuleFadeIn.min);
        if (JustReticule)
            reticuleDelay = 0f;
        iTween.ValueTo(base.gameObject, iTween.Hash("from", 0f, "to", 1f, "time", reticuleFadeTime, "ignoretimescale", true, "onupdatetarget", base.gameObject, "onupdate", "OnUpdateReticuleFade", "delay", reticuleDelay));
        if (!ShowForever)
            FadeOut(LineFadeOut.min, ReticuleFadeOut.min);
    }

    public void FadeOut(float line_fade_out_pct = 0f, float reticule_fade_out_pct = 0f)
    {
        // Delays and lengths use the full TotalTime even in random mode. From Fire with defaults,
        // the line fades from 1.05 s over 0.45 s and the reticule from 1.2 s over 0.3 s. Called
        // with no arguments, both start at once.
        float line_delay = TotalTime * line_fade_out_pct;
        float line_fade_time = TotalTime * (LineFadeOut.max - LineFadeOut.min);
        iTween.ValueTo(base.gameObject, iTween.Hash("from", 1f, "to", 0f, "time", line_fade_time, "ignoretimescale", true, "onupdatetarget", base.gameObject, "onupdate", "OnUpdateLineFade", "delay", line_delay));
        float reticule_delay = TotalTime * reticule_fade_out_pct;
        float reticule_fade_time = TotalTime * (ReticuleFadeOut.max - ReticuleFadeOut.min);
        iTween.ValueTo(base.gameObject, iTween.Hash("from", 1f, "to", 0f, "time", reticule_fade_time, "ignoretimescale", true, "onupdatetarget", base.gameObject, "onupdate", "OnUpdateReticuleFade", "delay", reticule_delay));
        // A timer lasting until both fades end; it exists to call OnFinished.
        iTween.ValueTo(base.gameObject, iTween.Hash("from", 1f, "to", 0f, "time", Mathf.Max(reticule_fade_time + reticule_delay, line_delay + line_fade_time), "onupdatetarget", base.gameObject, "onupdate", "Dummy", "oncompletetarget", base.gameObject, "oncomplete", "OnFinished"));
        // Cleared so a re-Fire from OnFinished schedules another fade.
        ShowForever = false;
    }

    private void OnUpdateHeadPos(Vector3 head_pos)
    {
        // Rounding recovers the integer index Fire packed into x.
        int index = (int)Mathf.Round(head_pos.x);
        Components[index].HeadInterp = head_pos.y;
    }

    private void OnUpdateLineFade(float fade)
    {
        LineFade = fade;
    }

    private void OnUpdateReticuleFade(float fade)
    {
        ReticuleFade = fade;
    }

    /// <summary>
    /// Only the timer tween's update target; that tween matters for its OnFinished callback.
    /// </summary>
    private void Dummy(float fade)
    {
    }

    private void OnFinished()
    {
        // With a Game instance the effect ends; otherwise it loops by firing again.
        if (Game.Instance)
        {
            foreach (TargetLineComponents component in Components)
            {
                Renderer[] renderers = component.Reticule.GetComponentsInChildren<Renderer>();
                foreach (Renderer renderer in renderers)
                    DestroyImmediate(renderer.material);
                if (!JustReticule)
                {
                    renderers = component.Head.GetComponentsInChildren<Renderer>();
                    foreach (Renderer headRenderer in renderers)
                        DestroyImmediate(headRenderer.material);
                    for (int j = 0; j < component.Sections.Count; j++)
                    {
                        Renderer sectionRenderer = component.Sections[j].GetComponent<Renderer>();
                        if (sectionRenderer)
                            DestroyImmediate(sectionRenderer.material);
                    }
                }
            }
            Destroy(base.gameObject);
        }
        else
        {
            Fire();
        }
    }

    private partial class TargetLineComponents
    {
        public bool SplashTarget;
        /// <summary>
        /// For a splash target, this is the first target's ProjectileTarget attachment.
        /// </summary>
        public Transform Source;
        public Transform Target;
        public Transform TargetBase;
        /// <summary>
        /// AddTarget replaces this with a fresh list; it stays empty in JustReticule mode.
        /// </summary>
        public List<GameObject> Sections = new List<GameObject>();
        public GameObject Head;
        public GameObject Reticule;
        /// <summary>Fraction of the line left out at each end.</summary>
        public float Margin;
        /// <summary>Where the head is along the line, 0 to 1.</summary>
        public float HeadInterp;
    }

    /// <summary>A part of the line's cycle, as fractions of TotalTime.</summary>
    [System.Serializable]
    public struct TimeRange
    {
        /// <summary>
        /// Fractions of TotalTime; max - min is the phase length, and min is Fire's default start.
        /// </summary>
        public float min;
        public float max;

        public TimeRange(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public GameObject SectionPrefab;

    public GameObject HeadPrefab;

    public GameObject ReticulePrefab;

    public GameObject SplashReticulePrefab;

    public Color FriendlyTargetColor = Color.green;

    public Color EnemyTargetColor = Color.red;

    /// <summary>Seconds of one cycle: the head travels, the reticule fades in, then everything fades out.</summary>
    public float TotalTime = 1.5f;

    /// <summary>Fraction of the cycle the head takes to reach the target.</summary>
    public float LineMoveEnd = 0.5f;

    /// <summary>
    /// The reticule fades in from 40% to 60% of the cycle.
    /// </summary>
    public TimeRange ReticuleFadeIn = new TimeRange(0.4f, 0.6f);

    public TimeRange LineFadeOut = new TimeRange(0.7f, 1f);

    public TimeRange ReticuleFadeOut = new TimeRange(0.8f, 1f);

    /// <summary>Height of the line's arc per metre of its length.</summary>
    public float ArcAmount = 0.1f;

    /// <summary>Metres left out at each end of the line.</summary>
    public float MarginDist = 0.5f;

    /// <summary>
    /// Density inside the margins, floored at four sections per line.
    /// </summary>
    public float SectionsPerMetre = 2f;

    /// <summary>How fast the sections scroll along the line.</summary>
    public float ScrollSpeed = 0.5f;

    private List<TargetLineComponents> Components = new List<TargetLineComponents>();

    /// <summary>
    /// Unscaled seconds since the last Fire; also the reticule spin angle in radians.
    /// </summary>
    private float CurrentTime;

    /// <summary>
    /// Set by tweens between 0 and 1; scales head and section alpha and sets visibleFrom.
    /// </summary>
    private float LineFade;

    /// <summary>
    /// Reticule alpha, raised by Fire's tween and lowered by FadeOut's.
    /// </summary>
    private float ReticuleFade;

    /// <summary>
    /// Index of the one target shown in random mode.
    /// </summary>
    private int RandomSection;
}
