/*
 * Card effect with no settings of its own. Config handling and application are left to
 * CardEffectBase, and the patch manager is given TauntConfig as the patch type.
 */
using UnityEngine;

public class Taunt : CardEffectBase
{
	private class TauntConfig : CardEffectBaseConfig
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TauntConfig();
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
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<TauntConfig>(this);
		}
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
	}
}
