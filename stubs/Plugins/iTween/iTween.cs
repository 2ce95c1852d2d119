// Stand-in for iTween, the Hashtable-driven tweening component. Each MoveTo / RotateTo / ScaleTo /
// ValueTo adds an iTween component to the target that, from the player loop, waits "delay" seconds
// and then moves the value over "time" seconds with the "easetype" curve (game time, or
// Time.unscaledDeltaTime with "ignoretimescale"), sends "onupdate" each frame (ValueTo: with the
// current value), and at the end sends "oncomplete" (with "oncompleteparams") and removes itself.
// A new MoveTo / RotateTo / ScaleTo replaces one of the same kind still running on the object.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    public enum EaseType
    {
        easeInQuad,
        easeOutQuad,
        easeInOutQuad,
        easeInCubic,
        easeOutCubic,
        easeInOutCubic,
        easeInSine,
        easeOutExpo,
        easeInOutExpo,
        easeOutBack,
        linear,
        spring
    }

    enum Kind { Move, Rotate, Scale, Value }

    Kind kind;
    Hashtable args;
    string tweenName;
    float duration;
    float delay;
    EaseType easeType;
    bool isLocal;
    bool ignoreTimeScale;
    float elapsed;
    bool begun;
    bool stopped;
    object from;
    object to;

    /// <summary>A Hashtable from alternating keys and values.</summary>
    public static Hashtable Hash(params object[] args)
    {
        Hashtable table = new Hashtable(args.Length / 2);
        if (args.Length % 2 != 0)
        {
            Debug.LogError("Tween Error: Hash requires an even number of arguments!");
            return null;
        }
        for (int i = 0; i < args.Length; i += 2)
        {
            table.Add(args[i], args[i + 1]);
        }
        return table;
    }

    /// <summary>Moves the object to "position" (world, or local with "islocal").</summary>
    public static void MoveTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Move, args);
    }

    /// <summary>Rotates the object to the euler angles "rotation" by the shortest way.</summary>
    public static void RotateTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Rotate, args);
    }

    /// <summary>Scales the object (its local scale) to "scale".</summary>
    public static void ScaleTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Scale, args);
    }

    public static void ScaleTo(GameObject target, Vector3 scale, float time)
    {
        ScaleTo(target, Hash("scale", scale, "time", time));
    }

    /// <summary>Runs a value from "from" to "to" (numbers, Vector2 or Vector3) and hands it to "onupdate".</summary>
    public static void ValueTo(GameObject target, Hashtable args)
    {
        Launch(target, Kind.Value, args);
    }

    /// <summary>Stops the tweens on the object that were given this "name".</summary>
    public static void StopByName(GameObject target, string name)
    {
        if (target == null)
        {
            return;
        }
        foreach (iTween tween in target.GetComponents<iTween>())
        {
            if (tween.tweenName == name)
            {
                tween.Stop();
            }
        }
    }

    static void Launch(GameObject target, Kind kind, Hashtable args)
    {
        if (target == null || args == null)
        {
            return;
        }
        Hashtable clean = new Hashtable();
        foreach (DictionaryEntry e in args)
        {
            clean[e.Key.ToString().ToLowerInvariant()] = e.Value;
        }
        if (kind != Kind.Value)
        {
            foreach (iTween running in target.GetComponents<iTween>())
            {
                if (running.kind == kind)
                {
                    running.Stop();
                }
            }
        }
        iTween tween = target.AddComponent<iTween>();
        tween.kind = kind;
        tween.args = clean;
        tween.tweenName = clean["name"] as string;
        tween.duration = clean.ContainsKey("time") ? Convert.ToSingle(clean["time"]) : 1f;
        tween.delay = clean.ContainsKey("delay") ? Convert.ToSingle(clean["delay"]) : 0f;
        tween.easeType = clean.ContainsKey("easetype") ? (EaseType)clean["easetype"] : EaseType.easeOutExpo;
        tween.isLocal = clean.ContainsKey("islocal") && (bool)clean["islocal"];
        tween.ignoreTimeScale = clean.ContainsKey("ignoretimescale") && (bool)clean["ignoretimescale"];
    }

    void Stop()
    {
        stopped = true;
        Destroy(this);
    }

    void Update()
    {
        if (stopped)
        {
            return;
        }
        elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
        if (elapsed < delay)
        {
            return;
        }
        if (!begun)
        {
            begun = true;
            Begin();
        }
        float t = duration <= 0f ? 1f : Math.Min(1f, (elapsed - delay) / duration);
        Apply(Ease(easeType, t));
        if (t >= 1f && !stopped)
        {
            stopped = true;
            GameObject completeTarget = args["oncompletetarget"] as GameObject ?? gameObject;
            if (args["oncomplete"] is string oncomplete && completeTarget != null)
            {
                completeTarget.SendMessage(oncomplete, args["oncompleteparams"], SendMessageOptions.DontRequireReceiver);
            }
            Destroy(this);
        }
    }

    /// <summary>Takes the start value when the delay is over, as the object is then.</summary>
    void Begin()
    {
        Transform t = transform;
        switch (kind)
        {
            case Kind.Move:
                from = isLocal ? t.localPosition : t.position;
                to = (Vector3)args["position"];
                break;
            case Kind.Rotate:
                Vector3 start = isLocal ? t.localEulerAngles : t.eulerAngles;
                Vector3 end = (Vector3)args["rotation"];
                from = start;
                to = new Vector3(start.x + DeltaAngle(start.x, end.x), start.y + DeltaAngle(start.y, end.y), start.z + DeltaAngle(start.z, end.z));
                break;
            case Kind.Scale:
                from = t.localScale;
                to = (Vector3)args["scale"];
                break;
            default:
                from = Numeric(args["from"]);
                to = Numeric(args["to"]);
                break;
        }
    }

    void Apply(float e)
    {
        object value = Interpolate(from, to, e);
        Transform t = transform;
        switch (kind)
        {
            case Kind.Move:
                if (isLocal)
                {
                    t.localPosition = (Vector3)value;
                }
                else
                {
                    t.position = (Vector3)value;
                }
                break;
            case Kind.Rotate:
                if (isLocal)
                {
                    t.localEulerAngles = (Vector3)value;
                }
                else
                {
                    t.eulerAngles = (Vector3)value;
                }
                break;
            case Kind.Scale:
                t.localScale = (Vector3)value;
                break;
        }
        if (args["onupdate"] is string onupdate)
        {
            GameObject updateTarget = args["onupdatetarget"] as GameObject ?? gameObject;
            if (updateTarget != null)
            {
                updateTarget.SendMessage(onupdate, kind == Kind.Value ? value : null, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    /// <summary>Numbers of any type count as floats; vectors stay as they are.</summary>
    static object Numeric(object value)
    {
        return value is Vector2 || value is Vector3 ? value : (object)Convert.ToSingle(value);
    }

    static object Interpolate(object a, object b, float e)
    {
        if (a is Vector3 a3)
        {
            Vector3 b3 = b is Vector2 b2 ? (Vector3)b2 : (Vector3)b;
            return a3 + (b3 - a3) * e;
        }
        if (a is Vector2 a2)
        {
            Vector2 b2 = b is Vector3 b3 ? (Vector2)b3 : (Vector2)b;
            return a2 + (b2 - a2) * e;
        }
        float fa = (float)a;
        return fa + ((float)b - fa) * e;
    }

    static float DeltaAngle(float a, float b)
    {
        float d = (b - a) % 360f;
        if (d > 180f)
        {
            d -= 360f;
        }
        else if (d < -180f)
        {
            d += 360f;
        }
        return d;
    }

    /// <summary>The eased fraction for t in 0..1: 0 at the start, 1 at the end (back and spring overshoot in between).</summary>
    static float Ease(EaseType type, float t)
    {
        switch (type)
        {
            case EaseType.easeInQuad:
                return t * t;
            case EaseType.easeOutQuad:
                return 1f - (1f - t) * (1f - t);
            case EaseType.easeInOutQuad:
                return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
            case EaseType.easeInCubic:
                return t * t * t;
            case EaseType.easeOutCubic:
                return 1f - (1f - t) * (1f - t) * (1f - t);
            case EaseType.easeInOutCubic:
                return t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t);
            case EaseType.easeInSine:
                return 1f - MathF.Cos(t * MathF.PI / 2f);
            case EaseType.easeOutExpo:
                return t >= 1f ? 1f : 1f - MathF.Pow(2f, -10f * t);
            case EaseType.easeInOutExpo:
                if (t <= 0f || t >= 1f)
                {
                    return t <= 0f ? 0f : 1f;
                }
                return t < 0.5f ? MathF.Pow(2f, 20f * t - 10f) / 2f : 1f - MathF.Pow(2f, -20f * t + 10f) / 2f;
            case EaseType.easeOutBack:
                const float overshoot = 1.70158f;
                float u = t - 1f;
                return 1f + u * u * ((overshoot + 1f) * u + overshoot);
            case EaseType.spring:
                return 1f - MathF.Pow(1f - t, 2.2f) * MathF.Cos(2.5f * MathF.PI * t);
            default:
                return t;
        }
    }
}
