/*
 * Moves this object in a straight line from a start point to an end point at constant speed, then
 * winds down its particles. Launch resets the clock, places the object at the start and derives
 * travel time from distance over Speed. Update interpolates each frame until the fraction reaches
 * one, then calls Shutdown.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector]
public partial class ParticleTargetHoming : MonoBehaviour
{
    // Use this for initialization
    void Awake()
    {
        Active = false;
    }
    [Inspect]
    public void Launch(Vector3 start, Vector3 end)
    {
        Active = true;
        CurrentTime = 0;
        StartPos = start;
        EndPos = end;
        transform.position = StartPos;

        float dist = Vector3.Distance(StartPos, EndPos) ;
        // For example, a distance of 25 at Speed 10 gives 2.5 seconds of travel.
        TotalTime = dist / Speed;
    }
    void Update()
    {
        if (Active)
        {
            CurrentTime += Time.deltaTime;
            // Clamping to 1 makes the final frame land exactly on EndPos before Shutdown.
            float factor = Mathf.Clamp01(CurrentTime / TotalTime);

            transform.position = Vector3.Lerp(StartPos, EndPos, factor);

            if (factor >= 1f)
                Shutdown();
        }
    }
    void Shutdown()
    {
        var psad = GetComponent<ParticleSystemAutoDestroy>();
        if (psad)
        {
            psad.ShutDownParticles();
            psad.FadeOutLights(15);
        }
        Active = false;
    }

    /// <summary>Units per second the particle travels.</summary>
    public float Speed = 10f;

    private bool Active;

    private float CurrentTime;

    private float TotalTime;

    private Vector3 StartPos;

    private Vector3 EndPos;
}
