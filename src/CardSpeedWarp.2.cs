/*
 * A card effect that, on each application, randomly speeds up or slows down turn speed by
 * percentageValue percent and sets the notch shift to match before the base modifier applies it.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Card Speed Warp")]
public class CardSpeedWarp : TurnSpeedModifier
{
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			// Create this card's own config type when the caller passes none, so the base class
			// fills in a CardSpeedWarpConfig.
			o = new CardSpeedWarpConfig();
		}
		base.GetConfig(ref o);
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}
	
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardSpeedWarpConfig>(this, false);
		}
	}

	protected override void Awake()
	{
		base.Awake();

		this.SpeedUp = true;
		// With percentageValue 20, speeding up gives factor 1.2 and negative notches.
		this.factor = 1.0f + this.percentageValue / 100f;
		this.directedNotches = -this.numNotches;
	}

	public override void OnApply(GameObject target)
	{
		// Random.value lies in 0 to 1, so each direction has roughly even odds.
		this.SpeedUp = Random.value > 0.5f;
		if (this.SpeedUp)
		{
			this.factor = 1.0f + this.percentageValue / 100f;
			this.directedNotches = -this.numNotches;
		}
		else
		{
			// With percentageValue 20, slowing down gives factor 0.8 and positive notches; both
			// must be set before base.OnApply.
			this.factor = 1.0f - this.percentageValue / 100f;
			this.directedNotches = this.numNotches;
		}
		base.OnApply(target);
	}

	private class CardSpeedWarpConfig : TurnSpeedModifier.TurnSpeedModifierConfig{}
}
