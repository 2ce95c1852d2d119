using System;
using UnityEngine;

/// <summary>
/// One named particle effect a card button can show: the prefab to spawn and the instance that is
/// showing now, if any.
/// </summary>
[Serializable]
public class CardParticleItem
{
	public GameObject ParticlePrefab;

	/// <summary>
	/// When false the effect is hidden while the player drags the card.
	/// </summary>
	public bool CanShowWhileDragging;

	/// <summary>
	/// The live effect, or null when it is not showing.
	/// </summary>
	[NonSerialized]
	public GameObject Instance;
}
