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
}
