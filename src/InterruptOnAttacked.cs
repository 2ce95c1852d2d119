/*
 * Also interrupts whenever its combatant is damaged, on top of the inherited interrupt on apply.
 * Damage reported before its first Update is ignored, so damage in the frame it appears does not
 * trigger a second interrupt.
 */
using UnityEngine;
using AdvancedInspector;

public partial class InterruptOnAttacked : Interrupt
{
	protected class InterruptOnAttackedConfig : InterruptConfig
	{
	}

	public InterruptOnAttacked()
	{
		_FirstFrame = true;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new InterruptConfig();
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
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<InterruptOnAttackedConfig>(this);
		}
	}

	public override void Update()
	{
		base.Update();
		// Cleared after every Update, so once the first frame has passed, it stays false.
		_FirstFrame = false;
	}

	public override void OnDamaged()
	{
		if (!_FirstFrame)
		{
			DoInterrupt();
		}
	}

	/// <summary>Set until the first Update after creation.</summary>
	private bool _FirstFrame;
}
