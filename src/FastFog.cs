/*
 * Turns on linear built-in fog with this component's colour and distances and tints the camera
 * background, unless a GlobalFog on the same object is enabled. In that case built-in fog is
 * switched off and the background colour cached in Awake is put back. Start applies the full
 * settings once. Update keeps fog on or off to match the GlobalFog, and outside play mode it also
 * reapplies the fog mode and background. OnDisable turns fog off and restores the cached
 * background.
 */
using UnityEngine;

[ExecuteInEditMode]
public partial class FastFog : MonoBehaviour
{
    void Awake()
    {
        ss_fog = GetComponent<GlobalFog>();
        cam = GetComponent<Camera>();
        cachedBGColor = cam.backgroundColor;
    }

    void Start()
    {
        if (ss_fog == null || !ss_fog.enabled)
        {
            RenderSettings.fog = true;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = startDist;
            RenderSettings.fogEndDistance = endDist; 

            if (cam)
            {
                cam.backgroundColor = backgroundColor;
            }
        }
    }

    void Update()
    {
        // if this scene uses global fog, turn off all the fastfogs
        if (ss_fog == null || !ss_fog.enabled)
        {
            if (!Application.isPlaying)
            {
                RenderSettings.fogMode = FogMode.Linear;

                if (cam)
                {
                    cam.backgroundColor = backgroundColor;
                }
            }

            RenderSettings.fog = true;
        }
        else
        {
            RenderSettings.fog = false;

            if (cam)
            {
                cam.backgroundColor = cachedBGColor;
            }
        }
    }

    void OnDisable()
    {
        RenderSettings.fog = false;

        if (cam)
        {
            cam.backgroundColor = cachedBGColor;
        }
    }

    public Color fogColor;

    public float startDist;

    public float endDist;

    public Color backgroundColor;

    private GlobalFog ss_fog;

    private Camera cam;

    private Color cachedBGColor;
}
