// Stand-in for the Standard Assets image effects on the game's cameras (GlobalFog, MobileBloom and
// their base PostEffectsBase). They are components that keep their settings; nothing is drawn.
using UnityEngine;

public class PostEffectsBase : MonoBehaviour
{
}

/// <summary>Screen-space height fog; the game moves its settings between arena themes.</summary>
public class GlobalFog : PostEffectsBase
{
    public float startDistance;
    public float globalDensity;
    public float heightScale;
    public float height;
    public Color globalFogColor;
}

/// <summary>Bloom for mobile; only switched on and off by the game.</summary>
public class MobileBloom : MonoBehaviour
{
}
