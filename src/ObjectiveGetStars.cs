/*
 * Counts stars earned in dungeons. OnCollectStars receives the dungeon just played and a star
 * bitmask, and CountStars reads three bits per difficulty from that mask. In Location mode, every
 * star from a dungeon that belongs to the location is added. In the other modes,
 * ConvertDungeonType picks one difficulty, and that difficulty's stars are added only when they
 * reach quantity and any required brag is completed. Description switches between daily and
 * regular wording.
 */
using System;
using System.Linq;

public class ObjectiveGetStars : ObjectiveStars
{
	#region Logic	
	public override int OnCollectStars(DungeonBase collect_dungeon, int stars)
	{
		if (type == EType.Location)
		{
			if (location)
			{
				bool result = false;

				foreach (DungeonBase dungeon in this.location.dungeons)
				{
					if (dungeon.Id == collect_dungeon.Id)
					{
						result = true;
						break;
					}
				}

				if (result)
				{
					// Sums over every difficulty value; for stars = 0b000011111 that gives 3
					// normal + 2 elite + 0 epic = 5.
					return this.AddProgress(Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>().Sum(x => CountStars(stars, x)));
				}
			}
		}
		else
		{
			DungeonBase.EDungeonDifficulty difficulty = ConvertDungeonType(type);

			// With no dungeon set, a run in any dungeon counts.
			if (dungeon == null || dungeon.Id == collect_dungeon.Id)
			{
				bool check_brag = false;
				// A brag gates progress only when withBrag is set and a brag is assigned;
				// otherwise the check passes.
				if (withBrag && brag != null)
				{
					check_brag = brag.Completed;
				}
				else
				{
					check_brag = true;
				}

				// The run must reach quantity on its own, and then all of its stars are added:
				// with quantity 2, a 3-star run adds 3 and a 1-star run adds nothing.
				if (check_brag && CountStars(stars, difficulty) >= quantity)
				{
					return this.AddProgress(CountStars(stars, difficulty));
				}
			}
		}

		return 0;
	}
	#endregion

	/// <summary>
	/// Bits 0–2 hold NORMAL, 3–5 ELITE and 6–8 EPIC. For example, EPIC with stars = 0b101000000
	/// finds bits 6 and 8 and returns 2. A difficulty missing from the switch keeps mask 0 and
	/// counts the NORMAL bits.
	/// </summary>
	int CountStars(int stars, DungeonBase.EDungeonDifficulty difficulty)
	{
		int count = 0;
		int difficultyMask = 0;

		switch (difficulty)
		{
			case DungeonBase.EDungeonDifficulty.NORMAL:
				difficultyMask = 0;
				break;
			case DungeonBase.EDungeonDifficulty.ELITE:
				difficultyMask = 3;
				break;
			case DungeonBase.EDungeonDifficulty.EPIC:
				difficultyMask = 6;
				break;
		}

		for (int i = difficultyMask; i < (difficultyMask + 3); ++i)
		{
			if ((stars & (1 << i)) != 0)
			{
				++count;
			}
		}

		return count;
	}

	#region Description
	public override string Description
	{
		get
		{
			if (this.IsDailyQuest())
			{
				return GetDailyQuestDescription();
			}
			else
			{
				return GetRegularQuestDescription();
			}
		}
	}

	string GetRegularQuestDescription()
	{
		if (type == EType.Location)
		{
			if (this.location)
			{
				return string.Format("QS_GET_STARS_LOCATION".Localise(), quantity, this.location.dungeonSequenceName.Localise());
			}
		}
		else
		{
			if (this.dungeon)
			{
				DungeonBase.EDungeonDifficulty difficulty = ConvertDungeonType(type);
				return string.Format("QS_GET_STARS_DUNGEON".Localise(), quantity, this.dungeon.DungeonNameWithDifficulty(difficulty));
			}
			else
			{
				string val = ConvertDungeonType(type).ToString();
				string desc = string.Format("QS_GET_STARS_{0}", val);

				return string.Format(desc.Localise(), quantity);
			}
		}

		return string.Empty;
	}

	string GetDailyQuestDescription()
	{
		string description = string.Empty;

		// The key is this prefix plus either the brag's tag (with _HERO added for a specific
		// archetype) or HERO_CLASS. In every other case the description stays empty.
		string desc = "DM_3STARS_SPECIFIC_DUNGEON_";
		Quest currentQuest = GetComponent<Quest>();

		if (type != EType.Location && this.dungeon != null)
		{
			if (withBrag && brag != null)
			{
				desc += brag.TextTag;

				if (currentQuest && currentQuest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && currentQuest.archetype)
				{
					desc += "_HERO";
					description = string.Format(desc.Localise(), dungeon.dungeonName.Localise(), currentQuest.archetype.archetypeName.Localise());
				}
				else if (brag is SpecificElementalDamageBrag)
				{
					description = string.Format(desc.Localise(), dungeon.dungeonName.Localise(), ((SpecificElementalDamageBrag)brag).GetLocalisedElement());
				}
				else
				{
					description = string.Format(desc.Localise(), dungeon.dungeonName.Localise());
				}
			}
			else if (currentQuest && currentQuest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				desc += "HERO_CLASS";
				description = string.Format(desc.Localise(), dungeon.dungeonName.Localise(), currentQuest.archetypeClass.ToString().Localise());
			}
		}

		return description;
	}
	#endregion
}
