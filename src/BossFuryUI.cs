/*
 * Shows the boss's turn-based damage bonus during a boss lair round. Each frame, Update checks
 * that a live round is playing. On first need it finds the boss's CombatantAttackUpByTurn, then
 * works out the current level, the next value and the turns left from the current turn. The work
 * is redone once per turn, tracked by lastTurnDisplayed, and an announcement fires whenever the
 * bonus value changes.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class BossFuryUI : MonoBehaviour
{
    public TextMeshProUGUI Text;
    public GameObject CurrentBonusContainer;
    public TextMeshProUGUI TurnsText;
    public GameObject TurnsContainer;

    private float currentPercentage;
    private CombatantAttackUpByTurn bossFuryAbility;

    // Update is called once per frame
    private int lastTurnDisplayed = -1;
    private void Update()
    {
        // Want to know info about turn, not prediction, so make sure not predicting before activating container
        if (Game.Instance == null ||
            Singleton<DungeonFlow>.Instance == null ||
            InfoBoxUI.Instance != null ||
            !Game.Instance.GameManager.IsPlayingRound() ||
            Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.BossLair)
        {
            TurnsContainer.SetActive(false);
            CurrentBonusContainer.SetActive(false);
            lastTurnDisplayed = -1;
            return;
        }

        // Don't know if round is finished yet and if combatant has been initialised, so keep Update() active until all are displaying properly
        if (lastTurnDisplayed == Singleton<DungeonFlow>.Instance.CurrentTurn)
        {
            return;
        }

        if (bossFuryAbility == null)
        {
            GetBossFuryAbility();

            // Failed to find Fury ability, can't proceed
            if (bossFuryAbility == null)
            {
                return;
            }
        }

        // With TurnsPerIncrease 3 on turn 7 this gives level 2, and 3 once it is bumped below
        // because StartAtZero is false.
        int currentLevel = Mathf.FloorToInt(Singleton<DungeonFlow>.Instance.CurrentTurn / bossFuryAbility.TurnsPerIncrease);

        if(!bossFuryAbility.StartAtZero)
        {
            currentLevel++;
        }

        // Turn 7 with TurnsPerIncrease 3 leaves 3 - 1 = 2 turns before the next level.
        int turnsUntilUpgrade = bossFuryAbility.TurnsPerIncrease - (Singleton<DungeonFlow>.Instance.CurrentTurn % bossFuryAbility.TurnsPerIncrease);
        if(turnsUntilUpgrade == 0)
        {
            turnsUntilUpgrade = bossFuryAbility.TurnsPerIncrease;
        }

        float currentValue = bossFuryAbility.levelUpData.ComputeLevelValue(currentLevel, 0);
        float nextValue = bossFuryAbility.levelUpData.ComputeLevelValue(currentLevel + 1, 0);

        TurnsContainer.SetActive(true);
        TurnsText.text = string.Format("BL_FURY_TURNS_REMAINING".Localise(), nextValue, turnsUntilUpgrade);

        // currentPercentage starts at 0, so the first nonzero bonus is announced, and so is each
        // later change.
        if (currentPercentage != currentValue)
        {
            currentPercentage = currentValue;
            Game.Instance.LimitBreakAnnounce.Show("BL_FURY_ABILITY".Localise(), string.Format("BL_FURY_DAMAGE_INCREASED".Localise(), currentValue));
        }

        CurrentBonusContainer.SetActive(true);
        Text.text = string.Format("BL_FURY_BONUS".Localise(), currentValue);
        lastTurnDisplayed = Singleton<DungeonFlow>.Instance.CurrentTurn;
    }

    private void GetBossFuryAbility()
    {
        List<Combatant> combatants = Game.Instance.Combatants;
        // The loop does not stop at the first match, so the last boss combatant in the list
        // decides the field. It is set to null if that boss has no such component, which leaves
        // Update to retry next frame.
        for (int i = 0; i < combatants.Count; i++)
        {
            if (!Singleton<BossLairManager>.Instance.IsBossCombatant(combatants[i]))
            {
                continue;
            }

            bossFuryAbility = combatants[i].GetComponentInChildren<CombatantAttackUpByTurn>();
        }
    }
}
