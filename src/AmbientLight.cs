/*
 * Writes this component's ambient colour and intensity into the global render settings on each
 * Update, in the editor too; Reset copies in the current settings.
 */
using UnityEngine;

[ExecuteInEditMode]
public partial class AmbientLight : MonoBehaviour
{
    void Awake()
    {
    }

    void Reset()
    {
        ambientLight = RenderSettings.ambientLight;
        ambientIntensity = RenderSettings.ambientIntensity;
    }

    void Update()
    {
        RenderSettings.ambientLight = ambientLight;
        RenderSettings.ambientIntensity = ambientIntensity;
    }

    void OnDisable()
    {
    }

    public Color ambientLight;

    public float ambientIntensity;
}
