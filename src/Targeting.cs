/*
 * Abstract component that decides which game objects an effect reaches. GetCombatantTargets
 * resolves candidates through Game from Caster, its current target, TargetMode and TargetFaction.
 * GetTargets filters those by Tags, caps them at MaxTargets and caches the result until
 * ClearCachedTargets; a synced random targeting reuses another one's list instead. Caster must be
 * set before either is called. The config carries faction, mode, tags, cap and ExcludeSelf,
 * patches are applied on Awake, and LateUpdate destroys the object unless a lifetime-governing
 * component is present or its effect is permanent.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

[DisallowMultipleComponent]
public abstract partial class Targeting : MonoBehaviour , IConfigResource
{    

    public bool IsRandom()
    {
        if(TargetMode == ETargetMode.Random)
        {
            return true;
        }
        return false;
    }

	/// <summary>
	/// True unless this targeting is random and has a SyncWith; GetTargets negates it to decide
	/// whether to share SyncWith's list.
	/// </summary>
	private bool NotSynchronised()
	{
        return !IsRandom() || SyncWith == null;
	}

	/// <summary>
	/// Returns the cache without computing it, so it is null before the first GetTargets and after
	/// ClearCachedTargets.
	/// </summary>
	public List<GameObject> GetCachedTargets()
	{
		return CachedTargetList;
	}

	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
        {
			o = new TargetingConfig();
        }

		var c = o as TargetingConfig;
		c.targetFaction = TargetFaction;
		c.targetMode = TargetMode;
		// A null Tags list is saved as an empty list, and the saved list is a copy.
		c.tags = Tags != null ? new List<string>(Tags) : new List<string>();
		c.maxTargets = MaxTargets;
		c.excludeSelf = ExcludeSelf;
	}

	public virtual void LoadConfig(object o)
	{
		var c = o as TargetingConfig;
		TargetFaction = c.targetFaction;
		TargetMode = c.targetMode;
		Tags = new List<string>(c.tags);
		MaxTargets = c.maxTargets;
		ExcludeSelf = c.excludeSelf;
	}

	// IConfigResource
	public string Id
	{
		get
		{
			return configId != null ? configId.Value : null;
		}
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	protected virtual void Reset()
	{		
		// Unity calls Reset when the component is added or reset in the editor, giving it its own
		// id and an empty tag list.
		ResetId();
		Tags = new List<string>() ;		
	}

	protected partial class TargetingConfig : ConfigBase
	{
		public ETargetFaction targetFaction;
		public ETargetMode targetMode;
		public List<string> tags = new List<string>();
		public int maxTargets;
		public bool excludeSelf;
	}

	public bool IsSameType(Targeting rhs)
	{
		// Tags and ExcludeSelf are not compared, so two targetings that differ only there count as
		// the same type.
		return TargetMode == rhs.TargetMode && TargetFaction == rhs.TargetFaction && MaxTargets == rhs.MaxTargets && (GetType() == rhs.GetType());
	}

	public virtual void OnValidate()
	{

	}
    private void Awake()
    {
        ApplyConfigPatches();

		// fix old assets
		if(Tags == null)
		{
			Tags = new List<string>();
		}
    }

    public bool NotSelfTargetMode()
    {
        return (TargetMode != Targeting.ETargetMode.Self);
    }

    public bool ShowExcludeSelf()
    {
        return TargetFaction == ETargetFaction.Ally && TargetMode == ETargetMode.Random;       
    }

    protected bool CategoryMatch(GameObject g)
    {
        // An empty Tags list matches everything. Otherwise the object needs a Tags component
        // sharing at least one name; for example, Tags [Undead] matches an object tagged [Undead,
        // Boss].
        if (Tags.Count == 0)
        {
            return true;
        }
        Tags cmp = g.GetComponent<Tags>();
        if (cmp != null)
        {
            if (Tags.Intersect(cmp.Names).Count() > 0)
            {
                return true;
            }
        }
        return false;
    }

    void LateUpdate()
    {
        DestroyOnCharge doc  = GetComponent<DestroyOnCharge>();
        DestroyOnGODestroyed godest = GetComponent<DestroyOnGODestroyed>();
        Shield s = GetComponent<Shield>();

        // Each frame, the object survives only while it has DestroyOnCharge, DestroyOnGODestroyed,
        // Shield or a permanent card effect. Otherwise that effect's OnFinished runs before the
        // object is destroyed.
        if (doc == null && godest == null && s == null)
        {
            CardEffectBase cb = GetComponent<CardEffectBase>();
            if (cb == null || (!cb.permanent))
            {
                CardEffectBase go = GetComponent<CardEffectBase>();
                if (go)
                {
                    go.OnFinished();
                }
                Destroy(this.gameObject);
            }
        }

    }

    public bool IsValidTarget(Combatant caster, Combatant c)
    {
        // Self mode accepts only the caster. Otherwise a same-faction combatant passes only for
        // Ally targeting, and an other-faction one only for Enemy targeting when Game allows it to
        // be targeted.
        if(TargetMode == Targeting.ETargetMode.Self)
        {
            return c == caster;
        }
        
        if(caster.Faction == c.Faction)
        {
            if(TargetFaction == Targeting.ETargetFaction.Ally)
			{
                return true;
			}
        }
        else 
        {
            if (TargetFaction == Targeting.ETargetFaction.Enemy)
            {
                return Game.Instance.CanEnemyBeTargeted(caster, c);
            }
        }
        return false;
    }

	// combatants that could be targeted - no modifiers
	public List<Combatant> GetPotentialCombatantTargets(Combatant caster)
	{
		// Self mode with no caster falls through to the empty list at the end.
		if(TargetMode == Targeting.ETargetMode.Self)
		{
			if(caster)
				return new List<Combatant>{caster};
		}
		else
		{
			List<Combatant> targets = new List<Combatant>();
			if(TargetFaction == Targeting.ETargetFaction.Ally)
			{
				targets.AddRange(Game.Instance.GetAllies(caster.Faction));
			}
			else
			{
				targets.AddRange(Game.Instance.GetEnemies(caster.Faction));
			}
			
			// Living candidates with an active Taunt take over: enemies A, B and C with B taunting
			// give just [B]. This applies to the ally list as well.
			List<Combatant> tauntList = new List<Combatant>();
			foreach(var target in targets)
			{
				var candidateTaunts = target.GetActiveEffectsOfType<Taunt>(false);
				if(candidateTaunts.Count > 0)
				{
					var mainHealth = target.GetComponent<HealthComponent>();
					// A taunter without a HealthComponent, or a dead one, is ignored; if no
					// taunter qualifies, the full list is returned.
					if(mainHealth != null && mainHealth.IsAlive())
					{
						tauntList.Add(target);
					}
				}
			}
			
			// taunted character/s found
			if(tauntList.Count > 0)
			{
				return tauntList;
			}

			return targets;
		}
		return new List<Combatant>();
	}

    public List<GameObject> GetCombatantTargets()
    {
        List<GameObject> targets = new List<GameObject>();
        if(TargetMode == Targeting.ETargetMode.Self)
        {
            targets.Add(Caster.gameObject);            
        }
        else 
        {
            if(TargetFaction == Targeting.ETargetFaction.Ally)
            {
                if(TargetMode == Targeting.ETargetMode.Multi)
                {
                    targets = Game.Instance.GetAllies(Caster.Faction).Select( c => c.gameObject).ToList();
                }
				else if(TargetMode == Targeting.ETargetMode.Splash)
				{
					// Splash takes the neighbours of the caster's current target whatever the
					// faction setting, since the enemy branch does the same.
					List<Combatant> c = Game.Instance.GetNeighbours(Caster.TargetCombatant);
					foreach(var e in c)
					{
						targets.Add(e.gameObject);
					}
				}
                else if(IsRandom())
                {
					List<GameObject> longList = Game.Instance.GetAllies(Caster.Faction).Select( c => c.gameObject).ToList();
                    // ExcludeSelf removes the caster before the roll; if no ally is left, targets
                    // stays empty.
                    if (ExcludeSelf)
                    {
                        longList.RemoveAll( x => x == this.Caster.gameObject );
                    }
					if(longList.Count > 0)
						targets = new List<GameObject> { longList[Random.Range(0, longList.Count)] };

                }
                else 
				if (Caster.TargetCombatant != null && Caster.TargetCombatant.Faction == Caster.Faction)
				{
                    // The caster's current target is used when it is on the caster's side;
                    // otherwise the caster itself is used.
                    targets.Add(Caster.TargetCombatant.gameObject);
                }
                else 
                {
                    targets.Add(Caster.gameObject);
                }
                // This runs after every ally mode, so when ExcludeSelf is set, a Single pick that
                // fell back to the caster ends up empty.
                if (ExcludeSelf)
                {
                    targets.RemoveAll(x => x == this.Caster.gameObject);
                }
            }
            else 
            {
                if(TargetMode == Targeting.ETargetMode.Multi)
                {
                    targets = Game.Instance.GetEnemies(Caster.Faction).Select( c => c.gameObject).ToList();
                }
				else if(TargetMode == Targeting.ETargetMode.Splash)
				{
					List<Combatant> c = Game.Instance.GetNeighbours(Caster.TargetCombatant);
					foreach(var e in c)
					{
						targets.Add(e.gameObject);
					}
				}
                else if(IsRandom())
                {
                    List<GameObject> longList = Game.Instance.GetEnemies(Caster.Faction).Select( c => c.gameObject).ToList();
					if(longList.Count > 0)
						targets = new List<GameObject> { longList[Random.Range(0, longList.Count)] };
                }
                else if (Caster.TargetCombatant != null && Game.Instance.CanEnemyBeTargeted(Caster, Caster.TargetCombatant))
                {
                    // The current target is kept only when Game allows targeting it. Otherwise the
                    // branch below picks a random targetable enemy, leaving the list empty if
                    // there is none.
                    targets.Add(Caster.TargetCombatant.gameObject);
                }
                else
                {					
					Combatant target = Game.Instance.GetRandomEnemyWhoCanBeTargeted(Caster);
					if(target != null)
						targets.Add(target.gameObject);
                }
            }
        }
        return targets;
    }

	public void ClearCachedTargets()
	{
		CachedTargetList = null;
	}

	// The first value is the caster's own side: a boss's passive buffs with faction 0 are
	// reapplied to the minions it summons.
	public enum ETargetFaction
	{
		Ally,
		Enemy,
		Allied = Ally,
		Friendly = Ally
	}

	public enum ETargetMode
	{
		Single,
		Multi,
		Self,
		Random,
		Splash
	}

	/// <summary>
	/// Element names as the targeting code knows them: None is a card with no element of its own.
	/// </summary>
	public static class EElement
	{
		public const Card.ECardElement None = Card.ECardElement.None;
	}

	[SerializeField]
	private ConfigId configId;

	public ETargetFaction TargetFaction = ETargetFaction.Enemy;

	public ETargetMode TargetMode = ETargetMode.Single;

	public List<string> Tags = new List<string>();

	/// <summary>Zero or less means no cap.</summary>
	public int MaxTargets = -1;

	public bool ExcludeSelf;

	/// <summary>A random targeting synced with another takes that one's pick instead of rolling its own.</summary>
	public Targeting SyncWith;

	/// <summary>
	/// Set by the caller before targets are computed; GetCombatantTargets reads it throughout.
	/// </summary>
	public Combatant Caster { get; set; }

	protected List<GameObject> CachedTargetList;

	public virtual void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<TargetingConfig>(this, false);
		}
	}

	/// <summary>
	/// The objects this targeting applies its effect to, cached until ClearCachedTargets. The
	/// base class targets combatants: a synced random targeting shares SyncWith's pick, otherwise
	/// the candidates are filtered by tag and capped at MaxTargets at random.
	/// </summary>
	public virtual List<GameObject> GetTargets()
	{
		if (CachedTargetList != null)
		{
			return CachedTargetList;
		}

		if (!NotSynchronised())
		{
			// Synced only when random with a SyncWith; the two then share the list SyncWith
			// returns.
			CachedTargetList = SyncWith.GetTargets();
			return CachedTargetList;
		}

		CachedTargetList = GetCombatantTargets().FindAll(x => CategoryMatch(x));
		if (MaxTargets > 0)
		{
			// For example, four matches with MaxTargets 3 lose one entry at random.
			while (CachedTargetList.Count > MaxTargets)
			{
				CachedTargetList.RemoveAt(Random.Range(0, CachedTargetList.Count));
			}
		}

		return CachedTargetList;
	}
}
