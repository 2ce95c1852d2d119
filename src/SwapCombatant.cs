/*
 * Turns the target combatant into Combatant in place. A new performer is built from Combatant's
 * performerParent and tied to the target. All of the target's effects end and its cards are
 * destroyed, then the card prefabs are taken from Combatant and the cards are reset. The target's
 * AI is replaced, its health is rescaled to keep the same fraction, and its monster info is
 * copied. The new performer is placed where the old one stood and plays the transform, and then
 * the old performer's parent object is destroyed.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Swap Combatant")]
public partial class SwapCombatant : CardEffectBase
{
	private partial class SwapCombatantConfig : CardEffectBaseConfig
	{
		public string combatant;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new SwapCombatantConfig();
		}
		
		base.GetConfig(ref o);
		
		SwapCombatantConfig c = o as SwapCombatantConfig;
		
		c.combatant = Combatant.Id;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		
		SwapCombatantConfig c = o as SwapCombatantConfig;

		Combatant = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>(c.combatant);

		if (Combatant == null)

			Debug.LogError("Failed to find combatant with ID " + c.combatant);
	}
	
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<SwapCombatantConfig>(this, false);
	}
	
	public override void OnApply(GameObject target)
	{
		Combatant t = target.GetComponent<Combatant>();
		
		if (t)
		{
			if (Effect && t.Performer)
			{
				GameObject g = (GameObject)Instantiate(Effect);
			
				g.transform.position = t.Performer.transform.position;
			}

			// The old performer is kept until the end, because the new one is placed at its
			// position and transformed from it.
			Performer performer = t.Performer;

			GameObject cardPlayerGo = (GameObject)Instantiate(Combatant.performerParent.GetReference ());
			t.Performer = cardPlayerGo.GetComponentInChildren<Performer>();
			t.Performer.Combatant = t;
			
			CardEffectBase[] current_effects = t.GetActiveEffectsOfType<CardEffectBase>().ToArray();
			
			foreach (CardEffectBase e in current_effects)
			{
				// Every active effect ends, permanent or not.
				e.Terminate(EStatusEffectDestroyMode.Terminate);
			}
			
			// Passing true also finds cards on inactive objects.
			Card[] cards = t.GetComponentsInChildren<Card>(true);
	
			foreach (Card c in cards)
			{
				Destroy(c.gameObject);
			}
			
			t.CardInPlay = null;
			
			t.CardPrefabs = Combatant.CardPrefabs;
			t.LimitBreakCardPrefab = Combatant.LimitBreakCardPrefab;
			
			t.ResetCards();
			
			CombatantAI enemyAI = t.GetComponent<CombatantAI>();
			
			// Only a combatant that already had an AI gets a fresh one.
			if(enemyAI)
			{
				Destroy(enemyAI);
				
				t.gameObject.AddComponent<CombatantAI>();	
			}
			
			HealthComponent health = t.GetComponent<HealthComponent>();
			HealthData data = Combatant.GetComponent<HealthData>();
			
			NPCLevel lvl = t.GetComponent<NPCLevel>();
			
			if (health && data && lvl)
			{
				// Keeps the health fraction across the new maximum: 30 of 120 is 0.25, so a new
				// maximum of 200 gives 50.
				float healthPercent = (float)health.CurrentHealth / health.MaxHealth;
				
				health.MaxHealth = data.GetHealth(lvl.Level);
				
				health.SetHealth((int)(health.MaxHealth * healthPercent), true);
			}
			
			MonsterInfo info = t.GetComponent<MonsterInfo>();
			
			MonsterInfo combatantInfo = Combatant.GetComponent<MonsterInfo>();
			
			if (info && combatantInfo)
			{
				info.Data.Family = combatantInfo.Data.Family;
				
				info.Data.Type = combatantInfo.Data.Type;
				
				info.Data.Size = combatantInfo.Data.Size;
				
				info.Data.Boss = combatantInfo.Data.Boss;
			}
			
			// Parents to the old performer's grandparent with worldPositionStays false, so copying
			// the local position puts the new performer where the old one stood.
			cardPlayerGo.transform.SetParent(performer.transform.parent.parent, false);
			
			cardPlayerGo.transform.localPosition = performer.transform.localPosition;
			
			t.Performer.TransformUsing(TweenPrefab, performer);
			
			performer.DoShutdownParticles("ChargeParticles");
			
			Destroy(performer.transform.parent.gameObject);
		}
	}
	
	/// <summary>
	/// Left empty, so finishing this effect runs none of the base class's finish handling.
	/// </summary>
	public override void OnFinished()
	{
		
	}

	/// <summary>The combatant the target turns into.</summary>
	public Combatant Combatant;

	/// <summary>Shown where the target stands as it changes.</summary>
	public GameObject Effect;

	/// <summary>The transform action played for the change (see Performer.TransformUsing).</summary>
	public GameObject TweenPrefab;
}
