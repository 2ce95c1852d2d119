/*
 * Base for seasonal landing-screen add-ons; Initialise does nothing unless overridden.
 */
using UnityEngine;

public class BossLairSeasonalUIBase : MonoBehaviour
{
	public virtual void Initialise(BossLairLandingScreen landingScreen)
	{

	}
}
