using UnityEngine;

public partial class GenericSlot : MonoBehaviour {

	public virtual bool IsFree(){
		// A slot counts as free only while nothing occupies it.
		return Occupant == null;
	}

	/// <summary>The combatant standing in this slot.</summary>
	[System.NonSerialized]
	public Combatant Occupant;
}
