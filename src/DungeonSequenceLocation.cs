using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A campaign location on the campaign view of the map. Tapping an open one opens its dungeon
/// screen.
/// </summary>
public class DungeonSequenceLocation : LocationBase
{
	public DungeonSequence dungeonSequence;

	protected override string GetTextTag()
	{
		return dungeonSequence != null ? dungeonSequence.dungeonSequenceName : string.Empty;
	}

	/// <summary>
	/// Open once the player has reached the location in the campaign.
	/// </summary>
	protected override ELockState GetLockState()
	{
		if (dungeonSequence == null || DungeonManager.Instance == null)
		{
			return ELockState.Locked;
		}

		return DungeonManager.Instance.OpenDungeonSequences.Exists(x => x != null && x.Id == dungeonSequence.Id) ? ELockState.Unlocked : ELockState.Locked;
	}

	public override void OnClick(bool zoom_in = true)
	{
		if (LockState != ELockState.Unlocked)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("LOCATION_LOCKED".Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise()) });
		}
		else if (Singleton<WorldMap>.Instance)
		{
			Singleton<WorldMap>.Instance.OpenDungeon(dungeonSequence, null);
		}
	}

	public override void ZoomIn()
	{
		ZoomIn("DungeonZoomIn");
	}

	public override void ZoomOut(bool force_in = false)
	{
		ZoomOut("DungeonZoomOut");
	}
}
