/*
 * Objective that counts Arena fights. Each victory or defeat adds one progress, and subclasses
 * override either hook to change what counts. Go either explains a hero cooldown or sends the
 * player to the Arena with this quest attached.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectivePitFights : ObjectiveBase
{
	public ObjectivePitFights ()
	{
	}

	public virtual int OnPitVictory()
	{
		return AddProgress(1);
	}
	
	public virtual int OnPitDefeat()
	{
		return AddProgress(1);
	}

	public override string Description
	{
		get
		{
			if (quantity > 1)
			{
				return string.Format (StringExtension.Localise("Take part in {0} Arena fights", "QS_ARENA_FIGHTS"), quantity);
			}
			else
			{
				return StringExtension.Localise("Take part in an Arena fight", "QS_ARENA_FIGHT");
			}
		}
	}
	
	public override void Go()
	{
		Quest quest = GetComponent<Quest>();
		
		// When the quest needs one specific hero who is still on Arena cooldown, a message box
		// shows the cooldown and the Arena is not opened.
		if (quest && 
		    quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && 
		    Pit.Instance && 
		    Pit.Instance.GetArchetypeCooldown(quest.archetype) > 0)
		{
			MessageBoxManager.Instance.Enqueue(() => TeamOrderWindow.GetArchetypeCooldownString(quest.archetype),
			                                   true,
			                                   new List<MessageBox.ButtonData>
			                                   {
				                                      new MessageBox.ButtonData(
			                                          StringExtension.Localise("FE_OK"),
			                                          MessageBox.ButtonData.ButtonType.Generic
			                                      ),
			                                   },
			                                   () => Pit.Instance.GetArchetypeCooldown(quest.archetype) <= 0);
			return;
		}

		FrontEnd.Instance.OnLocationTapped(5);
		Pit.Instance.PitQuest = quest;
	}
}
