/*
 * Abstract quest objective component that tracks an integer Progress toward quantity and completes
 * once Progress reaches it. Designer settings travel through the nested ObjectiveConfig:
 * subclasses override GetConfig and LoadConfig, build their own derived config, and call the base
 * so the shared fields land in the same object. Runtime state goes through Persistence, which
 * holds only progress and the config id. Awake applies config patches before Start registers any
 * brag with BragManager, and DeregisterBrag undoes that registration. AddProgress caps progress at
 * quantity and raises a toast whenever progress actually rises.
 */
using System;
using UnityEngine;

#pragma warning disable 114

public abstract partial class ObjectiveBase : MonoBehaviour, IConfigResource
{
	/// <summary>
	/// Backs Id; Reset replaces it with a fresh ConfigId through ResetId.
	/// </summary>
	[SerializeField] private ConfigId configId;

	/// <summary>How much progress completes the objective.</summary>
	public int quantity = 1;

	/// <summary>Localisation key shown instead of Description when not empty.</summary>
	public string OverrideDescription = string.Empty;

	/// <summary>For daily quests: progress only counts in battles that also meet brag.</summary>
	public bool withBrag;

	/// <summary>
	/// Stored in the config as the id from ConfigBase.Save and restored with ConfigBase.Load;
	/// registered in Start and removed by DeregisterBrag.
	/// </summary>
	public BragBase brag;

	/// <summary>
	/// The setter does not cap the value, so CopyFromPersistence can restore progress above
	/// quantity and Complete stays true.
	/// </summary>
	public int Progress { get; set; }

	/// <summary>The objective's text, as shown in the quest screens and toasts.</summary>
	public abstract string Description { get; }

	/// <summary>Takes the player to where the objective can be worked on.</summary>
	public abstract void Go();

	/// <summary>
	/// Settings such as quantity are left out; after a load they come from the config, not from
	/// this record.
	/// </summary>
	public global::ObjectiveBase.Persistence GetPersistence()
	{
		global::ObjectiveBase.Persistence persistence = new global::ObjectiveBase.Persistence();
		persistence.progress = Progress;
		persistence.configId = Id;
		return persistence;
	}

	/// <summary>
	/// Only progress is restored; the stored configId is not compared with Id here.
	/// </summary>
	public void CopyFromPersistence(global::ObjectiveBase.Persistence p)
	{
		Progress = p.progress;
	}

	/// <summary>
	/// A base config is created only when the caller passes null; subclasses pass their derived
	/// config in so the cast below finds it.
	/// </summary>
	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveBase.ObjectiveConfig();
		}
		ObjectiveBase.ObjectiveConfig objectiveConfig = o as ObjectiveBase.ObjectiveConfig;
		objectiveConfig.quantity = this.quantity;
		// A null override is saved as an empty string.
		objectiveConfig.overrideDescription = ((!(this.OverrideDescription != null)) ? string.Empty : this.OverrideDescription);
		objectiveConfig.withBrag = this.withBrag;
		objectiveConfig.bragId = ConfigBase.Save(this.brag);
	}

	/// <summary>
	/// The caller must pass an ObjectiveConfig or a subclass of it, because the result of the cast
	/// is used without a check.
	/// </summary>
	public virtual void LoadConfig(object o)
	{
		ObjectiveBase.ObjectiveConfig objectiveConfig = o as ObjectiveBase.ObjectiveConfig;
		this.quantity = objectiveConfig.quantity;
		this.OverrideDescription = objectiveConfig.overrideDescription;
		this.withBrag = objectiveConfig.withBrag;
		this.brag = ConfigBase.Load<BragBase>(objectiveConfig.bragId);
	}

	public string Id
	{
		get
		{
			// Null until a ConfigId has been assigned.
			return (this.configId == null) ? null : this.configId.Value;
		}
	}

	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new objective
	/// gets a fresh id.
	/// </summary>
	protected virtual void Reset()
	{
		this.ResetId();
	}

	protected virtual void Awake()
	{
		// Patches are applied here, before Start reads withBrag and brag, so patched values decide
		// the registration.
		this.ApplyConfigPatches();
	}

	public virtual void ApplyConfigPatches()
	{
		if (global::Singleton<ConfigPatchManager>.Instance != null)
		{
			// Passes the base config type; subclasses override this with their own config type so
			// their extra fields are patched too.
			global::Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveBase.ObjectiveConfig>(this, false);
		}
	}

	protected bool IsDailyQuest()
	{
		global::Quest quest = base.GetComponent<global::Quest>();
		// Uses Unity's object truth test, so the result is false when the GameObject has no Quest
		// component.
		return quest && quest.IsDailyQuest();
	}

	protected bool UsesBrag()
	{
		return this.IsDailyQuest() && this.withBrag;
	}

	private void Start()
	{
		if (this.withBrag && this.brag != null)
		{
			global::Singleton<BragManager>.Instance.RegisterDailyQuestBrag(this.brag);
		}
	}

	public bool Complete
	{
		get
		{
			// For example, quantity 3 with progress 3 is complete, and progress 2 is not.
			return this.Progress >= this.quantity;
		}
	}

	/// <summary>
	/// Example: quantity 5, progress 4, amount 3 gives 7, which is capped to 5, so the gain is 1,
	/// the toast shows 4 to 5, and the method returns 1. A non-positive amount, or an objective
	/// that is already full, returns 0 without a toast.
	/// </summary>
	public int AddProgress(int amount)
	{
		if (amount > 0)
		{
			int previousProgress = this.Progress;
			this.Progress += amount;
			if (this.Progress > this.quantity)
			{
				this.Progress = this.quantity;
			}
			int gained = this.Progress - previousProgress;
			if (this.Progress > previousProgress)
			{
				if (ToastNotifier.Instance)
				{
					ToastNotifier.Instance.AddToast(this, previousProgress, this.Progress);
				}
				return gained;
			}
		}
		return 0;
	}

	/// <summary>
	/// Counts one more step towards quantity; see AddProgress(int).
	/// </summary>
	public int AddProgress()
	{
		return this.AddProgress(1);
	}

	public void DeregisterBrag()
	{
		if (this.withBrag && this.brag != null)
		{
			global::Singleton<BragManager>.Instance.DeregisterDailyQuestBrag(this.brag);
		}
	}

	public bool IsValidToDisplayProgressNotification()
	{
		// Returns false while progress events are showing or while the dungeon completion state
		// machine is in "DungeonCrawling".
		if (global::Singleton<ProgressEvents>.Instance.IsShowing())
		{
			return false;
		}
		if (global::Singleton<DungeonCompletion>.Instance != null)
		{
			StateMachine completionStateMachine = global::Singleton<DungeonCompletion>.Instance.GetComponent<global::StateMachine>();
			if (completionStateMachine != null && completionStateMachine.CurrentState == "DungeonCrawling")
			{
				return false;
			}
		}
		return true;
	}

	public void SetUpTeam()
	{
		// Acts only while the team order window is open, and gives it the sibling Quest when there
		// is one.
		if (global::Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			global::Quest quest = base.GetComponent<global::Quest>();
			if (quest)
			{
				global::Singleton<FrontEnd>.Instance.teamOrderWindow.Quest = quest;
			}
		}
	}

	/// <summary>
	/// Returns the first player archetype that fits the Quest's party requirement. It returns null
	/// for other requirement kinds or when no archetype matches.
	/// </summary>
	protected Archetype GetRequiredPartyArchetype()
	{
		global::Archetype result = null;
		if (base.GetComponent<global::Quest>().partyRequirement == global::Quest.PartyRequirement.ArchetypeClass)
		{
			result = global::Singleton<global::Session>.Instance.Player.Archetypes.Find((global::Archetype x) => x.archetypeClass == base.GetComponent<global::Quest>().archetypeClass);
		}
		else if (base.GetComponent<global::Quest>().partyRequirement == global::Quest.PartyRequirement.ArchetypeElement)
		{
			result = global::Singleton<global::Session>.Instance.Player.Archetypes.Find((global::Archetype x) => x.elements.Contains(base.GetComponent<global::Quest>().archetypeElement));
		}
		else if (base.GetComponent<global::Quest>().partyRequirement == global::Quest.PartyRequirement.SpecificArchetype)
		{
			result = global::Singleton<global::Session>.Instance.Player.Archetypes.Find((global::Archetype x) => x.Id == base.GetComponent<global::Quest>().archetype.Id);
		}
		return result;
	}

	/// <summary>
	/// Used by subclasses to join the extra condition lines of a description.
	/// </summary>
	protected static string LINE_BREAK = "\n";

	public partial class Persistence
	{
		public string configId;
		public int progress;

		public override string ToString()
		{
			return string.Format("Objective persistence:\nConfigId:{0}\nProgress:{1}", this.configId, this.progress);
		}
	}

	/// <summary>
	/// The serialized form of the shared settings; bragId holds the value from ConfigBase.Save.
	/// </summary>
	protected class ObjectiveConfig : ConfigBase
	{
		public int quantity;
		public string overrideDescription;
		public bool withBrag;
		public string bragId;
	}
}
