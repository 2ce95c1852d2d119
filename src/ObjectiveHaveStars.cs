/*
 * Counts the stars the player currently holds, either across the dungeons of a location or in
 * dungeons of one difficulty, and turns that total into progress. Collecting stars only triggers a
 * full recount, so progress follows the stored star bits rather than adding up per event. Star
 * bits for each dungeon come from the player record, and CountStars reads three of them per
 * difficulty. Description picks its localisation key from the same type and target settings.
 */
using System;
using System.Linq;
using UnityEngine;

public class ObjectiveHaveStars : ObjectiveStars
{
	public override int OnCollectStars (DungeonBase collect_dungeon, int stars)
	{
		// The arguments are ignored and the count is rebuilt from scratch, so a star collected
		// again is not counted twice.
		return OnRefreshStarCount();
	}

	public override int OnRefreshStarCount()
	{
		int count = 0;
		
		if (type == EType.Location)
		{
			if (location)
			{
				foreach (DungeonBase d in location.dungeons)
				{
					foreach (DungeonBase.EDungeonDifficulty diff in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
					{
						count += CountStars(Session.Instance.Player.GetDungeonStars(d), diff);
					}
				}
			}
			else
			{
				// With no location set, every dungeon that is open at normal difficulty counts,
				// summed over all of its difficulties.
				foreach (DungeonSequence s in DungeonManager.Instance.dungeonSequences)
				{
					foreach (DungeonBase d in s.dungeons)
					{
						if (DungeonManager.Instance.IsDungeonOpen(d, DungeonBase.EDungeonDifficulty.NORMAL))
						{
							foreach (DungeonBase.EDungeonDifficulty diff in Enum.GetValues(typeof (DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
							{
								count += CountStars(Session.Instance.Player.GetDungeonStars (d), diff);
							}
						}
					}
				}
			}
		}
		else
		{
			DungeonBase.EDungeonDifficulty difficulty = ConvertDungeonType(type);

			if (dungeon)
			{
				count = CountStars(Session.Instance.Player.GetDungeonStars(dungeon), difficulty);
			}
			else
			{
				foreach (DungeonSequence s in DungeonManager.Instance.dungeonSequences)
				{
					foreach (DungeonBase d in s.dungeons)
					{
						if (DungeonManager.Instance.IsDungeonOpen(d, difficulty))
						{
							count += CountStars(Session.Instance.Player.GetDungeonStars(d), difficulty);
						}
					}
				}
			}
		}
		
		// AddProgress receives the difference from current progress: 7 stars with progress 5
		// passes 2, and a lower count passes a negative value.
		return AddProgress(count - Progress);
	}

	int CountStars(int stars, DungeonBase.EDungeonDifficulty difficulty)
	{
		int count = 0;
		int offset = 0;

		switch (difficulty)
		{
			case DungeonBase.EDungeonDifficulty.NORMAL:
				offset = 0;
				break;
				
			case DungeonBase.EDungeonDifficulty.ELITE:
				offset = 3;
				break;
				
			case DungeonBase.EDungeonDifficulty.EPIC:
				offset = 6;
				break;
		}

		// Each difficulty owns three consecutive bits: normal uses bits 0–2, elite 3–5 and epic
		// 6–8. For elite and stars 0b101000, bits 3 and 5 are set, so the loop returns 2.
		for (int i = offset; i < offset + 3; ++i)
		{		
			if ((stars & (1 << i)) != 0)
			{
				count++;
			}
		}
		return count;
	}

	public override string Description
	{
		get
		{
			if (type == EType.Location)
			{
				if (location)
				{
					return string.Format(StringExtension.Localise ("QS_HAVE_STARS_LOCATION"), quantity, location.dungeonSequenceName.Localise());
				}
			}
			else
			{
				String tid = string.Empty;
				String extraKey = string.Empty;
				
				DungeonBase.EDungeonDifficulty difficulty = ConvertDungeonType(type);

				if (dungeon)
				{
					if (difficulty != DungeonBase.EDungeonDifficulty.NORMAL)
					{
						extraKey = "_" + difficulty.ToString();
					}

					tid = string.Format("QS_HAVE_STARS_DUNGEON{0}",extraKey);
					return string.Format(StringExtension.Localise (tid), quantity, dungeon.dungeonName.Localise());
				}
				else
				{
					extraKey = "_" + difficulty.ToString();

					tid = string.Format("QS_HAVE_STARS{0}",extraKey);
					return string.Format(StringExtension.Localise (tid), quantity);
				}
			}
			return string.Empty;
		}
	}
}
