/*
 * Card effect that carries a localisation key, saves and loads it through its own config class,
 * and can end itself: RemoveFreeze runs the effect's finish handling, then destroys the whole game
 * object the effect sits on.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/PreventCharging")]
public partial class PreventCharging : CardEffectBase
{
	protected partial class PreventChargingConfig : CardEffectBaseConfig
	{
		public string text;
	}
	
	/// <summary>
	/// A config is created only when none is passed, so the base class fills its shared fields into
	/// the derived type before Text is copied.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new PreventChargingConfig();
		}
		
		base.GetConfig(ref o);
		
		PreventChargingConfig c = o as PreventChargingConfig;
		
		c.text = Text;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		
		PreventChargingConfig c = o as PreventChargingConfig;
		
		Text = c.text;
	}
	
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PreventChargingConfig>(this, false);
	}
	
	public void RemoveFreeze()
	{
		OnFinished();

		Destroy(gameObject);
	}

	/// <summary>Localisation key shown as what the combatant does while it can't charge (e.g. stunned).</summary>
	public string Text = string.Empty;
}
