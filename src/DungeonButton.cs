/*
 * Sets up a dungeon menu button from a write-only Dungeon property: it shows the name, labels the
 * dungeon locked, new or complete, and, if it is open, adds a click action that selects the
 * dungeon and starts it.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class DungeonButton : MonoBehaviour
{
	public Text title;
	public Text inset;
	public Image dungeonImage;

	public Dungeon Dungeon
	{
		set
		{
			title.text = value.dungeonName;
			// Openness is checked once, at assignment, against the difficulty DungeonFlow holds at
			// that moment.
			if (Singleton<DungeonManager>.Instance.IsDungeonOpen(value, Singleton<DungeonFlow>.Instance.Difficulty))
			{
				if (Singleton<Session>.Instance.Player.HasCompletedDungeon(value))
				{
					inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("Complete");
				}
				else
				{
					inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("New");
				}
				
                // The lambda captures value, so the click selects the dungeon assigned here.
                GetComponent<Button>().onClick.AddListener(() => {
						Singleton<DungeonFlow>.Instance.Dungeon = value;
						Singleton<DungeonFlow>.Instance.GameMode = (value.IsChallengeDungeon?DungeonFlow.EGameMode.ChallengeFloor: DungeonFlow.EGameMode.NormalDungeon);
						Singleton<FrontEnd>.Instance.StartDungeonCrawl();
						Singleton<DungeonFlow>.Instance.StartDungeon();
					}
                );
			}
			else
			{
				// A locked dungeon gets the locked icon, and this branch adds no click listener.
				dungeonImage.sprite = Singleton<FrontEnd>.Instance.lockedDungeonIcon;
				inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("Locked");
			}
		}
	}

}
