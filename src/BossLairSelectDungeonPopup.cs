/*
 * Boss lair UI element whose Refresh override is empty, so refreshing it changes nothing.
 */
using UnityEngine;

public class BossLairSelectDungeonPopup : BossLairUIElement
{
	public override void Refresh()
	{

	}
}
