/*
 * Boss lair dungeon-select popup whose Refresh does nothing.
 */
using UnityEngine;

public class BossLairSelectDungeonPopup : BossLairUIElement
{
	override public void Refresh()
	{
	}
}
