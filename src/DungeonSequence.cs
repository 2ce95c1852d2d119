using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A campaign location: its dungeons, played in order, and the scene they are fought in. A
/// sequence under a Challenge is a timed challenge's location instead.
/// </summary>
public class DungeonSequence : MonoBehaviour, IConfigResource
{
	private static readonly string[] RomanNumerals =
	{
		"M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"
	};

	private static readonly int[] RomanValues =
	{
		1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1
	};

	[SerializeField]
	private ConfigId configId;

	// Localisation key of the location's name.
	public string dungeonSequenceName;
	public string sceneName;
	public List<Dungeon> dungeons = new List<Dungeon>();

	// Dungeons take one hero unless a dungeon says otherwise.
	public bool singlePlayer;
	// The amethyst trials: numbered as trials and coloured by their enemy's element.
	public bool amethystSequence;
	// The last difficulty cannot be played in this location.
	public bool lockHighestDifficulty;
	public bool useOwnColour;
	public Color colour = Color.white;
	// The location's map label shows no stars.
	public bool stepClose;

	private class DungeonSequenceConfig : ConfigBase
	{
		public string dungeonSequenceName;
		public string sceneName;
		public List<string> dungeons;
		public bool singlePlayer;
		public bool amethystSequence;
		public bool lockHighestDifficulty;
		public bool useOwnColour;
		public float[] colour;
		public bool stepClose;
	}

	public string Id
	{
		get { return configId != null ? configId.Value : null; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	public void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new DungeonSequenceConfig();
		}
		DungeonSequenceConfig c = o as DungeonSequenceConfig;
		c.dungeonSequenceName = dungeonSequenceName;
		c.sceneName = sceneName;
		c.dungeons = ConfigBase.Save(dungeons);
		c.singlePlayer = singlePlayer;
		c.amethystSequence = amethystSequence;
		c.lockHighestDifficulty = lockHighestDifficulty;
		c.useOwnColour = useOwnColour;
		c.colour = new float[] { colour.r, colour.g, colour.b, colour.a };
		c.stepClose = stepClose;
	}

	public void LoadConfig(object o)
	{
		DungeonSequenceConfig c = o as DungeonSequenceConfig;
		dungeonSequenceName = c.dungeonSequenceName;
		sceneName = c.sceneName;
		dungeons = c.dungeons != null ? ConfigBase.Load<Dungeon>(c.dungeons) : new List<Dungeon>();
		singlePlayer = c.singlePlayer;
		amethystSequence = c.amethystSequence;
		lockHighestDifficulty = c.lockHighestDifficulty;
		useOwnColour = c.useOwnColour;
		stepClose = c.stepClose;
		if (c.colour != null && c.colour.Length == 4)
		{
			colour = new Color(c.colour[0], c.colour[1], c.colour[2], c.colour[3]);
		}
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DungeonSequenceConfig>(this, false);
		}
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	/// <summary>
	/// A challenge's sequence is instantiated under its Challenge.
	/// </summary>
	public bool IsChallengeDungeonSequence
	{
		get { return GetComponentInParent<Challenge>() != null; }
	}

	/// <summary>
	/// The position of the dungeon in this location, from 1; 0 when it is not here.
	/// </summary>
	public int GetDungeonNumber(DungeonBase dungeon)
	{
		if (dungeon == null)
		{
			return 0;
		}
		// Compared by id, so an instantiated copy of a dungeon finds its prefab's place.
		return dungeons.FindIndex(x => x != null && x.Id == dungeon.Id) + 1;
	}

	/// <summary>
	/// The dungeon's number in this location as a Roman numeral, for example "IV".
	/// </summary>
	public string GetRomanNumerals(DungeonBase dungeon)
	{
		int number = GetDungeonNumber(dungeon);
		string result = string.Empty;
		for (int i = 0; i < RomanValues.Length && number > 0; ++i)
		{
			while (number >= RomanValues[i])
			{
				result += RomanNumerals[i];
				number -= RomanValues[i];
			}
		}
		return result;
	}

	public string GetDisplayName()
	{
		return dungeonSequenceName.Localise();
	}

	/// <summary>
	/// A dungeon's name as shown within this location, for example "III. Goblin Cave (Elite)".
	/// </summary>
	public string GetDisplayName(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		return GetRomanNumerals(dungeon) + ". " + dungeon.DungeonNameWithDifficulty(difficulty);
	}
}
