using UnityEngine;

using Newtonsoft.Json;

public partial class CustomCameraBundle : MonoBehaviour
{
    /// <summary>
    /// Lets the camera ask whether the player's team should be hidden.
    /// </summary>
    private bool WantsToHideTeam()
    {
        return this.HideTeam;
    }

    /// <summary>Hides the player's team while this camera is blended in.</summary>
    public bool HideTeam;
}
