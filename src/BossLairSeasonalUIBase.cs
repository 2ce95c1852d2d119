/*
 * Base for seasonal add-on prefabs; the landing screen calls Initialise, which does nothing by
 * default.
 */
using UnityEngine;

public class BossLairSeasonalUIBase : MonoBehaviour
{
	public virtual void Initialise(BossLairLandingScreen landingScreen)
	{

	}
}
