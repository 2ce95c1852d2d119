/*
 * Shows the boss fury turn countdown and the current fury damage bonus during a boss lair round,
 * and hides both panels at any other time. Update redraws at most once per dungeon turn. On first
 * need it finds the fury ability on a boss combatant through GetBossFuryAbility, and it raises an
 * announcement whenever the bonus percentage changes.
 */
using TMPro;
using UnityEngine;

public partial class BossFuryUI : MonoBehaviour
{
	void Update()
    {
        if (
            Game.Instance == null
            || Singleton<DungeonFlow>.Instance == null
            || InfoBoxUI.Instance != null
            || !Game.Instance.GameManager.IsPlayingRound()
            || Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.BossLair
            )
        {
            TurnsContainer.SetActive(false);
            CurrentBonusContainer.SetActive(false);
            // No turn equals -1, so this forces a full redraw on the first frame the conditions
            // hold again.
            lastTurnDisplayed = -1;
            return;
        }

        // no need to update if already drawn
        if (lastTurnDisplayed == Singleton<DungeonFlow>.Instance.CurrentTurn)
        {
            return;
        }

        // get fury ability, exit if null
        if(bossFuryAbility == null)
        {
            // The search retries every frame until a boss combatant with the ability is found.
            GetBossFuryAbility();

            if(bossFuryAbility == null)
            {
                return;
            }
        }

        // update turns detail text
        int curLevel = Mathf.FloorToInt(Singleton<DungeonFlow>.Instance.CurrentTurn / bossFuryAbility.TurnsPerIncrease);
        if (bossFuryAbility.StartAtZero == false)
        {
            ++curLevel;
        }

        // This is the number of turns until the next increase. For turn 7 with 3 per increase it
        // is 3 - (7 % 3) = 2.
        int turnsLeftInLevel = bossFuryAbility.TurnsPerIncrease - (Singleton<DungeonFlow>.Instance.CurrentTurn % bossFuryAbility.TurnsPerIncrease);
        if(turnsLeftInLevel == 0)
        {
            turnsLeftInLevel = bossFuryAbility.TurnsPerIncrease;
        }

        float currentPercentage = bossFuryAbility.levelUpData.ComputeLevelValue(curLevel);
        float nextPercentage = bossFuryAbility.levelUpData.ComputeLevelValue(curLevel+1);

        TurnsContainer.SetActive(true);
        TurnsText.text = string.Format("BL_FURY_TURNS_REMAINING".Localise(), nextPercentage, turnsLeftInLevel);

        // if fury percentage has increased show an announcement!
        if(this.currentPercentage != currentPercentage)
        {
            // The field keeps the last announced value, so the announcement fires once per change
            // and not once per turn.
            this.currentPercentage = currentPercentage;
            Game.Instance.LimitBreakAnnounce.Show("BL_FURY_ABILITY".Localise(), string.Format("BL_FURY_DAMAGE_INCREASED".Localise(), currentPercentage));
        }

        // update fury bonus text
        CurrentBonusContainer.SetActive(true);
        Text.text = string.Format("BL_FURY_BONUS".Localise(), currentPercentage);

        // cache
        lastTurnDisplayed = Singleton<DungeonFlow>.Instance.CurrentTurn;
    }

    void GetBossFuryAbility()
    {
        var combatants = Game.Instance.Combatants;
        for (int i = 0; i < combatants.Count; ++i)
        {
            if (!Singleton<BossLairManager>.Instance.IsBossCombatant(combatants[i]))
            {
                continue;
            }

            // Every boss combatant is visited, so with several bosses the last one's lookup is
            // kept, even when that lookup returns null.
            bossFuryAbility = combatants[i].GetComponentInChildren<CombatantAttackUpByTurn>();
        }
    }
}
