/*
 * Places a row of totem child slots on an arc in front of this combatant slot and returns the
 * first free one. The slot counts as taken while a summon is cast into it.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class CombatantSlot : GenericSlot {

	//totem slots
	public void InitialiseTotemSlots(int num){
		TotemSlots = new List<TotemSlot>();

		float arcWidth = 45f;//out of 360
		float distanceToCenter = 1.5f;

		for(int i = 0; i < num; i++){
			// Spreads slots evenly from -1 to 1. With num 3, i = 0, 1, 2 gives -1, 0, 1, so
			// rotations of -45, 0 and 45 degrees. A single slot gets 0.
			float normalisedX = num > 1 ? (float)i / (float)( num - 1) : 0.5f;
			normalisedX -= 0.5f;
			normalisedX *= 2f;

			GameObject go = new GameObject("Totem" + i);
			TotemSlot ts = go.AddComponent<TotemSlot>();

			go.transform.SetParent(transform, false);

			Vector3 pos = new Vector3(0f, 0f, distanceToCenter);
			Quaternion rot = Quaternion.AngleAxis(normalisedX * arcWidth, Vector3.up);

			pos = rot * pos;

			go.transform.localPosition = pos;

			TotemSlots.Add(ts);
		}
	}

	public TotemSlot GetFreeTotemSlot(){
		foreach (TotemSlot ts in TotemSlots) {
			if(ts.IsFree())return ts;
		}
		// Returns null when every totem slot is taken.
		return null;
	}

	public override bool IsFree(){
		return base.IsFree() && (CombatantCastingInto == null);
	}

	/// <summary>A combatant summoning into this slot, holding it until the summon arrives.</summary>
	[System.NonSerialized]
	public Combatant CombatantCastingInto;

	private List<TotemSlot> TotemSlots = new List<TotemSlot>();
}
