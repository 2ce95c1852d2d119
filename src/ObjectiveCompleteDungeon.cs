/*
 * Counts finished dungeon runs that pass a set of filters: one dungeon, an exact difficulty, raid
 * or normal play, auto-play, no deaths, a minimum team health, and, when withBrag is set, a
 * completed brag. OnDungeonComplete reads the finished run from the DungeonFlow singleton and adds
 * one progress for each run that qualifies. The extra settings travel in
 * ObjectiveCompleteDungeonConfig, filled after the base fields. Description builds localisation
 * keys from these settings, using a daily quest form that falls back to the regular one. Go opens
 * a matching dungeon or reports that it is locked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectiveCompleteDungeon : ObjectiveBase
{
	/// <summary>The one dungeon that counts; null for any dungeon.</summary>
	public Dungeon specificDungeon;

	/// <summary>Only runs where no hero fell count.</summary>
	public bool wholePartyAlive;

	/// <summary>Only runs that end with at least this team health, in percent, count; 0 for any.</summary>
	public int minPartyHealth;

	/// <summary>The difficulty the dungeon must be played on.</summary>
	public global::DungeonBase.EDungeonDifficulty difficulty;

	/// <summary>Kept in the config only; difficulty decides what counts.</summary>
	public bool elite;

	/// <summary>Only runs with at least one auto-playing hero count.</summary>
	public bool autoPlay;

	/// <summary>Only raids count; otherwise raids do not count.</summary>
	public bool raid;

	private bool NotRaid()
	{
		return !this.raid;
	}

	private bool NotAutoPlay()
	{
		return !this.autoPlay;
	}

	/// <summary>
	/// The derived config is created before the base call, so the base cast and the cast below
	/// share one object. A config created by the base would make this cast null.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveCompleteDungeon.ObjectiveCompleteDungeonConfig();
		}
		base.GetConfig(ref o);
		ObjectiveCompleteDungeon.ObjectiveCompleteDungeonConfig objectiveCompleteDungeonConfig = o as ObjectiveCompleteDungeon.ObjectiveCompleteDungeonConfig;
		// No dungeon is stored as an empty string, which LoadConfig reads as "any dungeon".
		objectiveCompleteDungeonConfig.specificDungeon = ((!(this.specificDungeon == null)) ? this.specificDungeon.Id : string.Empty);
		objectiveCompleteDungeonConfig.wholePartyAlive = this.wholePartyAlive;
		objectiveCompleteDungeonConfig.minPartyHealth = this.minPartyHealth;
		objectiveCompleteDungeonConfig.difficulty = this.difficulty;
		objectiveCompleteDungeonConfig.elite = this.elite;
		objectiveCompleteDungeonConfig.autoPlay = this.autoPlay;
		objectiveCompleteDungeonConfig.raid = this.raid;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ObjectiveCompleteDungeon.ObjectiveCompleteDungeonConfig objectiveCompleteDungeonConfig = o as ObjectiveCompleteDungeon.ObjectiveCompleteDungeonConfig;
		// When the id is empty, specificDungeon keeps whatever value it already had.
		if (objectiveCompleteDungeonConfig.specificDungeon != string.Empty)
		{
			this.specificDungeon = global::Singleton<global::ConfigResourceManager>.Instance.GetResource<global::Dungeon>(objectiveCompleteDungeonConfig.specificDungeon);
			// A failed lookup is logged and leaves specificDungeon null, so the objective then
			// accepts any dungeon.
			if (this.specificDungeon == null)
			{
				Debug.LogError("Could not find dungeon with id " + objectiveCompleteDungeonConfig.specificDungeon);
			}
		}
		this.wholePartyAlive = objectiveCompleteDungeonConfig.wholePartyAlive;
		this.minPartyHealth = objectiveCompleteDungeonConfig.minPartyHealth;
		this.difficulty = objectiveCompleteDungeonConfig.difficulty;
		this.elite = objectiveCompleteDungeonConfig.elite;
		this.autoPlay = objectiveCompleteDungeonConfig.autoPlay;
		this.raid = objectiveCompleteDungeonConfig.raid;
	}

	public override void ApplyConfigPatches()
	{
		if (global::Singleton<ConfigPatchManager>.Instance != null)
		{
			// Uses the derived config type so the dungeon settings can be patched too.
			global::Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveCompleteDungeon.ObjectiveCompleteDungeonConfig>(this, false);
		}
	}

	protected partial class ObjectiveCompleteDungeonConfig : ObjectiveBase.ObjectiveConfig
	{
		public string specificDungeon;
		public bool wholePartyAlive;
		public int minPartyHealth;
		public global::DungeonBase.EDungeonDifficulty difficulty;
		public bool elite;
		public bool autoPlay;
		public bool raid;

		public ObjectiveCompleteDungeonConfig()
		{
			// An empty id by default means "any dungeon".
			this.specificDungeon = string.Empty;
		}
	}

	/// <summary>
	/// There are three parallel branches, for auto-play, raid and plain completion; autoPlay wins
	/// when both autoPlay and raid are set. Without a specific dungeon, a difficulty other than
	/// NORMAL inserts "_" and the enum name, so quantity 2 gives
	/// OBJECTIVE_COMPLETE_&lt;name&gt;_DUNGEONS.
	/// </summary>
	private string GetRegularQuestDescription()
	{
		string description = string.Empty;
		if (this.autoPlay)
		{
			if (this.specificDungeon == null)
			{
				string difficultySuffix = string.Empty;
				if (this.difficulty != global::DungeonBase.EDungeonDifficulty.NORMAL)
				{
					difficultySuffix = "_" + this.difficulty.ToString();
				}
				if (this.quantity > 1)
				{
					// The plural key receives quantity as its argument; the singular key below
					// receives it too.
					string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEONS_AUTO_PLAY", difficultySuffix);
					description = string.Format(textKey.Localise(), this.quantity);
				}
				else
				{
					string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEON_AUTO_PLAY", difficultySuffix);
					description = string.Format(textKey.Localise(), this.quantity);
				}
			}
			else if (this.quantity > 1)
			{
				description = string.Format("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON_TIMES_AUTO_PLAY".Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty), this.quantity);
			}
			else
			{
				description = string.Format("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON_AUTO_PLAY".Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty));
			}
		}
		else if (this.raid)
		{
			if (this.specificDungeon == null)
			{
				string difficultySuffix = string.Empty;
				if (this.difficulty != global::DungeonBase.EDungeonDifficulty.NORMAL)
				{
					difficultySuffix = "_" + this.difficulty.ToString();
				}
				if (this.quantity > 1)
				{
					string textKey = string.Format("OBJECTIVE_RAID{0}_DUNGEONS", difficultySuffix);
					description = string.Format(textKey.Localise(), this.quantity);
				}
				else
				{
					string textKey = string.Format("OBJECTIVE_RAID{0}_DUNGEON", difficultySuffix);
					description = string.Format(textKey.Localise(), this.quantity);
				}
			}
			else if (this.quantity > 1)
			{
				description = string.Format("OBJECTIVE_RAID_SPECIFIC_DUNGEON_TIMES".Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty), this.quantity);
			}
			else
			{
				description = string.Format("OBJECTIVE_RAID_SPECIFIC_DUNGEON".Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty));
			}
		}
		else if (this.specificDungeon == null)
		{
			string difficultySuffix = string.Empty;
			if (this.difficulty != global::DungeonBase.EDungeonDifficulty.NORMAL)
			{
				difficultySuffix = "_" + this.difficulty.ToString();
			}
			if (this.quantity > 1)
			{
				string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEONS", difficultySuffix);
				description = string.Format(textKey.Localise(), this.quantity);
			}
			else
			{
				string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEON", difficultySuffix);
				description = string.Format(textKey.Localise(), this.quantity);
			}
		}
		else if (this.quantity > 1)
		{
			description = string.Format("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON_TIMES".Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty), this.quantity);
		}
		else
		{
			description = string.Format("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON".Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty));
		}
		// The survive and health conditions are added as extra lines after the main text,
		// whichever branch produced it.
		if (this.wholePartyAlive)
		{
			description = description + global::ObjectiveBase.LINE_BREAK + "OBJECTIVE_COMPLETE_DUNGEON_SURVIVE".Localise();
		}
		if (this.minPartyHealth > 0)
		{
			description = description + global::ObjectiveBase.LINE_BREAK + string.Format("OBJECTIVE_COMPLETE_DUNGEON_HEALTH_LEFT".Localise(), this.minPartyHealth);
		}
		return description;
	}

	/// <summary>
	/// The key starts as DM_COMPLETE_DUNGEONS, or DM_COMPLETE_&lt;difficulty&gt;_DUNGEONS for
	/// difficulties after NORMAL in enum order, or DM_COMPLETE_SPECIFIC_DUNGEON. It then gains the
	/// brag tag, _HERO or _HERO_CLASS, and _AUTO in that order. For example, a brag with tag T on a
	/// specific-archetype quest with autoPlay gives DM_COMPLETE_DUNGEONS_T_HERO_AUTO.
	/// </summary>
	private string GetDailyQuestDescription()
	{
		string description = string.Empty;
		string textKey = string.Empty;
		Quest quest = base.GetComponent<Quest>();
		if (this.specificDungeon == null)
		{
			if (this.difficulty > global::DungeonBase.EDungeonDifficulty.NORMAL)
			{
				textKey = string.Format("DM_COMPLETE_{0}_DUNGEONS", this.difficulty.ToString());
			}
			else
			{
				textKey = "DM_COMPLETE_DUNGEONS";
			}
			if (this.withBrag && this.brag != null)
			{
				textKey = textKey + "_" + this.brag.TextTag;
				// In the brag branch only the specific-archetype requirement changes the key; a
				// class requirement is not checked here.
				if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
				{
					textKey += "_HERO";
					if (this.autoPlay)
					{
						textKey += "_AUTO";
					}
					description = string.Format(textKey.Localise(), this.quantity, quest.archetype.archetypeName.Localise());
				}
				else
				{
					if (this.autoPlay)
					{
						textKey += "_AUTO";
					}
					// A SpecificElementalDamageBrag adds its localised element as the second
					// format argument.
					if (this.brag is SpecificElementalDamageBrag)
					{
						description = string.Format(textKey.Localise(), this.quantity, (this.brag as SpecificElementalDamageBrag).GetLocalisedElement());
					}
					else
					{
						description = string.Format(textKey.Localise(), this.quantity);
					}
				}
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
			{
				textKey += "_HERO";
				if (this.autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(textKey.Localise(), this.quantity, quest.archetype.archetypeName.Localise());
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				textKey += "_HERO_CLASS";
				if (this.autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(textKey.Localise(), this.quantity, quest.archetypeClass.ToString().Localise());
			}
			else
			{
				description = this.GetRegularQuestDescription();
			}
		}
		else
		{
			textKey = "DM_COMPLETE_SPECIFIC_DUNGEON";
			if (this.withBrag && this.brag != null)
			{
				textKey = textKey + "_" + this.brag.TextTag;
				if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
				{
					textKey += "_HERO";
					if (this.autoPlay)
					{
						textKey += "_AUTO";
					}
					description = string.Format(textKey.Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty), quest.archetype.archetypeName.Localise());
				}
				else
				{
					if (this.autoPlay)
					{
						textKey += "_AUTO";
					}
					if (this.brag is SpecificElementalDamageBrag)
					{
						description = string.Format(textKey.Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty), (this.brag as SpecificElementalDamageBrag).GetLocalisedElement());
					}
					else
					{
						description = string.Format(textKey.Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty));
					}
				}
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
			{
				textKey += "_HERO";
				if (this.autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(textKey.Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty), quest.archetype.archetypeName.Localise());
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				textKey += "_HERO_CLASS";
				if (this.autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(textKey.Localise(), this.specificDungeon.DungeonNameWithDifficulty(this.difficulty), quest.archetypeClass.ToString().Localise());
			}
			else
			{
				description = this.GetRegularQuestDescription();
			}
		}
		// An empty result falls back to the regular description.
		return (!(description != string.Empty)) ? this.GetRegularQuestDescription() : description;
	}

	public override string Description
	{
		get
		{
			if (this.IsDailyQuest())
			{
				return this.GetDailyQuestDescription();
			}
			return this.GetRegularQuestDescription();
		}
	}

	/// <summary>
	/// The filters run in order, and the first that fails returns 0 without touching progress. The
	/// run data comes from DungeonFlow, so the call must come while it still holds the finished
	/// run's team and difficulty.
	/// </summary>
	public int OnDungeonComplete(global::DungeonBase d, bool raided)
	{
		if (this.wholePartyAlive && global::Singleton<DungeonFlow>.Instance.PlayerTeam.GetDeadMembers().Count > 0)
		{
			return 0;
		}
		// For example, with minPartyHealth 50, a run that ends at 45 percent team health does not
		// count.
		if (this.minPartyHealth > 0 && global::Singleton<DungeonFlow>.Instance.PlayerTeam.GetTeamHealthPercent() < this.minPartyHealth)
		{
			return 0;
		}
		if (this.autoPlay && global::Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count == 0)
		{
			return 0;
		}
		// raid must equal raided: a raid objective needs a raided run, and a normal objective
		// rejects raids.
		if ((this.raid && !raided) || (!this.raid && raided != false))
		{
			return 0;
		}
		// The difficulty must match exactly, so a run on any other difficulty does not count.
		if (this.difficulty != global::Singleton<DungeonFlow>.Instance.Difficulty)
		{
			return 0;
		}
		if (this.specificDungeon == null || d.Id == this.specificDungeon.Id)
		{
			bool runCounts = false;
			// Tests withBrag directly instead of UsesBrag, and requires the brag to be completed
			// at the moment of this call.
			if (this.withBrag && this.brag != null)
			{
				runCounts = this.brag.Completed;
			}
			else
			{
				runCounts = true;
			}
			if (runCounts)
			{
				return this.AddProgress(1);
			}
		}
		return 0;
	}

	public override void Go()
	{
		// When onboarding handles the event, nothing else happens.
		if (global::Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenDungeon"))
		{
			return;
		}
		if (this.specificDungeon == null)
		{
			// The difficulty is set before the picker opens. The filter accepts any dungeon at
			// that difficulty, and SetUpTeam is passed as the callback.
			global::Singleton<DungeonFlow>.Instance.Difficulty = this.difficulty;
			GoToRelevantDungeonUI.Open(delegate
			{
				this.SetUpTeam();
			}, (global::DungeonBase d, global::DungeonBase.EDungeonDifficulty diff) => diff == this.difficulty);
		}
		else
		{
			// Only a dungeon that is in the open list for this difficulty is routed to; otherwise
			// a locked message box with a single OK button is queued.
			List<global::DungeonBase> openDungeons = global::Singleton<DungeonManager>.Instance.OpenDungeons(this.difficulty);
			if (openDungeons.Contains(this.specificDungeon))
			{
				global::Singleton<DungeonFlow>.Instance.Difficulty = this.difficulty;
				GoToRelevantDungeonUI.Open(delegate
				{
					this.SetUpTeam();
				}, (global::DungeonBase d, global::DungeonBase.EDungeonDifficulty diff) => d.Id == this.specificDungeon.Id && this.difficulty == diff);
			}
			else
			{
				global::Singleton<MessageBoxManager>.Instance.Enqueue("QS_DUNGEON_LOCKED".Localise(), true, new List<global::MessageBox.ButtonData>
				{
					new global::MessageBox.ButtonData("FE_OK".Localise(), global::MessageBox.ButtonData.ButtonType.Generic)
				}, null, null, null);
			}
		}
	}
}
