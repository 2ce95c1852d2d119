using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Knows the campaign's locations and which of their dungeons the player may enter.
/// A dungeon's stars are a bitmask with three bits per difficulty: normal bits 0-2, elite 3-5,
/// epic 6-8. The first star of a difficulty means the dungeon was completed at it.
/// </summary>
public class DungeonManager : Singleton<DungeonManager>
{
	private const int StarsPerDifficulty = 3;

	// The campaign locations, in the order they open.
	public List<DungeonSequence> dungeonSequences = new List<DungeonSequence>();

	/// <summary>
	/// The open locations as last worked out. Set to null whenever progress or the active
	/// challenge changes, so OpenDungeonSequences works them out again.
	/// </summary>
	public List<DungeonSequence> CachedOpenDungeonSequences { get; set; }

	/// <summary>
	/// The campaign locations the player has reached, in campaign order, then the active
	/// challenge's location.
	/// </summary>
	public List<DungeonSequence> OpenDungeonSequences
	{
		get
		{
			if (CachedOpenDungeonSequences == null)
			{
				List<DungeonSequence> open = new List<DungeonSequence>();
				for (int i = 0; i < dungeonSequences.Count; ++i)
				{
					if (dungeonSequences[i] == null)
					{
						continue;
					}
					if (i > 0 && !IsSequenceComplete(dungeonSequences[i - 1]))
					{
						break;
					}
					open.Add(dungeonSequences[i]);
				}

				if (Singleton<Challenges>.Instance != null && Singleton<Challenges>.Instance.ActiveChallenge != null)
				{
					DungeonSequence challengeSequence = Singleton<Challenges>.Instance.ActiveChallenge.DungeonSequence;
					if (challengeSequence != null)
					{
						open.Add(challengeSequence);
					}
				}

				CachedOpenDungeonSequences = open;
			}

			return CachedOpenDungeonSequences;
		}
	}

	/// <summary>
	/// A location is complete once its last dungeon has been completed on normal.
	/// </summary>
	private bool IsSequenceComplete(DungeonSequence sequence)
	{
		if (sequence.dungeons.Count == 0)
		{
			return true;
		}
		return HasCompleted(sequence.dungeons[sequence.dungeons.Count - 1], DungeonBase.EDungeonDifficulty.NORMAL);
	}

	private bool HasCompleted(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		return (GetDungeonStars(dungeon) & (1 << (StarsPerDifficulty * (int)difficulty))) != 0;
	}

	/// <summary>
	/// The location holding the dungeon, matched by id; null when none does.
	/// </summary>
	public DungeonSequence GetSequence(DungeonBase dungeon)
	{
		if (dungeon == null)
		{
			return null;
		}

		foreach (DungeonSequence sequence in OpenDungeonSequences.Concat(dungeonSequences))
		{
			if (sequence != null && sequence.dungeons.Exists(x => x != null && x.Id == dungeon.Id))
			{
				return sequence;
			}
		}
		return null;
	}

	/// <summary>
	/// A dungeon is open in an open location when it is the location's first, or the one before it
	/// has been completed at the same difficulty. Above normal, the dungeon must also have been
	/// completed at the difficulty below; a location that locks its highest difficulty never opens
	/// it.
	/// </summary>
	public bool IsDungeonOpen(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		if (dungeon == null)
		{
			return false;
		}

		DungeonSequence sequence = OpenDungeonSequences.Find(x => x != null && x.dungeons.Exists(y => y != null && y.Id == dungeon.Id));
		if (sequence == null)
		{
			return false;
		}

		if (sequence.lockHighestDifficulty && difficulty == Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>().Last())
		{
			return false;
		}

		if (difficulty != DungeonBase.EDungeonDifficulty.NORMAL && !HasCompleted(dungeon, difficulty - 1))
		{
			return false;
		}

		int index = sequence.dungeons.FindIndex(x => x != null && x.Id == dungeon.Id);
		return index == 0 || HasCompleted(sequence.dungeons[index - 1], difficulty);
	}

	/// <summary>
	/// Every dungeon of the open locations that is open at the difficulty, in location order.
	/// </summary>
	public List<DungeonBase> OpenDungeons(DungeonBase.EDungeonDifficulty difficulty)
	{
		List<DungeonBase> result = new List<DungeonBase>();
		foreach (DungeonSequence sequence in OpenDungeonSequences)
		{
			if (sequence == null)
			{
				continue;
			}
			foreach (Dungeon dungeon in sequence.dungeons)
			{
				if (dungeon != null && !result.Contains(dungeon) && IsDungeonOpen(dungeon, difficulty))
				{
					result.Add(dungeon);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// The player's star bitmask for the dungeon.
	/// </summary>
	public int GetDungeonStars(DungeonBase dungeon)
	{
		if (dungeon == null || Singleton<Session>.Instance == null || Singleton<Session>.Instance.Player == null)
		{
			return 0;
		}
		return Singleton<Session>.Instance.Player.GetDungeonStars(dungeon);
	}

	/// <summary>
	/// The stars won in the location's dungeons over every difficulty it can be played at;
	/// num_stars_possible is how many it has in all.
	/// </summary>
	public int GetDungeonSequenceStars(DungeonSequence sequence, out int num_stars_possible)
	{
		num_stars_possible = 0;
		int awarded = 0;
		if (sequence == null)
		{
			return 0;
		}

		int difficulties = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Length;
		if (sequence.lockHighestDifficulty)
		{
			--difficulties;
		}

		int mask = (1 << (StarsPerDifficulty * difficulties)) - 1;
		foreach (Dungeon dungeon in sequence.dungeons)
		{
			if (dungeon == null)
			{
				continue;
			}
			num_stars_possible += StarsPerDifficulty * difficulties;
			int stars = GetDungeonStars(dungeon) & mask;
			for (; stars != 0; stars >>= 1)
			{
				awarded += stars & 1;
			}
		}
		return awarded;
	}
}
