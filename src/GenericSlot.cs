using UnityEngine;

public partial class GenericSlot : MonoBehaviour {

	public virtual bool IsFree(){
		// A slot counts as free only while nothing occupies it.
		return Occupant == null;
	}
}
