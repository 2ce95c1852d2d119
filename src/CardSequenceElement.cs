using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One step of a card's sequence: when its trigger fires (a card trigger, a named action event or
/// the end of another effect) it applies its target effects through the owning CardSequencer.
/// </summary>
[Serializable]
public class CardSequenceElement
{
	public enum OutputTriggerType
	{
		ApplyEffects
	}

	/// <summary>The sequencer on the same card; set in the editor (CardSequencer.OnValidate) or by whoever
	/// builds the element.</summary>
	public CardSequencer Engine;

	public CardSequencer.TriggerType WhenToTrigger;

	/// <summary>The action event name that fires this element when WhenToTrigger is ActionEvent.</summary>
	public string SourceActionEvent = string.Empty;

	/// <summary>The effect whose end fires this element when WhenToTrigger is EffectFinished.</summary>
	public Targeting SourceEffect;

	public OutputTriggerType WhatToTrigger = OutputTriggerType.ApplyEffects;

	public List<Targeting> targetEffects = new List<Targeting>();

	public List<Targeting> TargetEffects
	{
		get
		{
			if (targetEffects == null)
			{
				targetEffects = new List<Targeting>();
			}
			return targetEffects;
		}
	}

	/// <summary>
	/// Called by the sequencer's Awake: makes sure the target list exists and drops entries whose
	/// effect object is gone.
	/// </summary>
	public void Init()
	{
		TargetEffects.RemoveAll(x => x == null);
		if (SourceActionEvent == null)
		{
			SourceActionEvent = string.Empty;
		}
	}

	public void Fire()
	{
		if (Engine == null)
		{
			Debug.LogError("Card sequence element fired without a sequencer");
			return;
		}

		switch (WhatToTrigger)
		{
			case OutputTriggerType.ApplyEffects:
				// The list is copied first: applying an effect can queue new elements and move the
				// effect objects onto their targets.
				foreach (Targeting targeting in new List<Targeting>(TargetEffects))
				{
					if (targeting != null)
					{
						Engine.ApplyEffectToTargets(targeting.gameObject);
					}
				}
				break;
		}
	}
}
