/*
 * Runs the turn cycle of a fight as a state machine. Each registered combatant sits in one of
 * three queues: waiting to play a card, charging a played card, or holding a charged card ready to
 * act. The head of each sorted queue is the one allowed to go next. Update drives the phases:
 * SelectingCards lasts until the play queue is empty, and PerformingActions lets the head of the
 * action queue act until OnCombatantReady hands it back to the play queue. Charging waits for
 * OnFullyCharged, which adds a notch to every unfrozen charging card. A round is set up by
 * InitialiseRound, RegisterCombatant for each combatant, CalculateTurnOrder and then BeginRound,
 * which also fires round-start abilities.
 */
using System.Collections.Generic;
using Onboarding;
using UnityEngine;

public partial class
    SynchronizedGame : MonoBehaviour, ICombatantActivityManager
{
    /// <summary>
    /// Assign through CurrentState rather than here, so the notch length and the start-of-round
    /// flag are kept in step with the phase.
    /// </summary>
    private State _CurrentState;

    // A turn is the period during which you fill up the meter
    // When you combatant plays a card, you are absorbing the meter passing a notch


    public State CurrentState
    {
        // Runs on every assignment, even one to the state already held. The notch length is
        // recomputed first from the current queues, so each phase change picks up how many
        // combatants are waiting.
        private set
        {
            SetDynamicTurnTime();

            // Leaving PerformingActions ends the start-of-round casts that BeginRound flagged.
            // Reassigning PerformingActions keeps the flag, so OnCombatantReady keeps suppressing
            // OnActionComplete until the phase really changes.
            if (_CurrentState == State.PerformingActions && _CurrentState != value)
            {
                PerformingStartOfRoundActions = false;
            }

            _CurrentState = value;
        }
        get { return _CurrentState; }
    }

    /// <summary>
    /// Passing this as the log context lets the Unity console select this object when the entry is
    /// clicked.
    /// </summary>
    private void Log(object message)
    {
        Debug.Log(message, this);
    }

    private void LogError(object message)
    {
        Debug.LogError(message, this);
    }

    // This returns how much remaining charge things have
    public float RemainingNotchCharge
    {
        get
        {
            if (Timer)
            {
                // This is the negative of the timer's progress, or 0 without a timer; Update
                // negates it again to get the progress back for the HUD fill.
                return 0f - Timer.Value;
            }

            return 0f;
        }
    }

    private void Awake()
    {
        // Timer is still null here, so the setter's notch-length update does nothing and only the
        // state is recorded.
        CurrentState = State.Invalid;

        // The three queues are created once and reused; InitialiseRound clears them between
        // rounds.
        CardPlayList = new List<SynchronizedGameParticipant>();
        ChargeList = new List<SynchronizedGameParticipant>();
        PerformActionList = new List<SynchronizedGameParticipant>();
        Timer = GetComponent<TimeCharge>();
        // Only a timer added here gets the base notch length. One already on the object keeps its
        // own length until the next state change runs SetDynamicTurnTime.
        if (Timer == null)
        {
            Timer = gameObject.AddComponent<TimeCharge>();
            Timer.ChargeCounter.EndValue = CardSpeeds.Instance.SecondsPerNotch;
        }

        // This is null when the onboarding step is missing or is not an ICardController. Every
        // onboarding check below is then skipped, and cards are allowed.
        OnboardingCardController =
            OnboardingManager.Instance.GetStep(typeof(Onboarding.ICardController)) as Onboarding.ICardController;
    }

    public void InitialiseRound()
    {
        // This must run before RegisterCombatant for the new round, since clearing afterwards
        // would drop the registrations. It leaves the game in Intro until BeginRound.
        CardPlayList.Clear();
        ChargeList.Clear();
        PerformActionList.Clear();

        CurrentState = State.Intro;
        UpdateTurnsUI();
    }

    public void WaitForReplacement()
    {
        // This state is outside the three playing phases, so Update does no queue work and
        // IsPlayingRound reports false until a later call sets a playing state.
        CurrentState = State.WaitingForReplacement;
    }

    public void BeginRound()
    {
        // The onboarding event is sent before any queue work.
        OnboardingManager.Instance.SendEvent("BeginFight");

        CurrentState = State.SelectingCards;

        List<SynchronizedGameParticipant> cards_to_cast = new List<SynchronizedGameParticipant>();
        // Only combatants with no card in play are in CardPlayList, so round-start casts and buffs
        // are considered only for them. Rounds are told apart by DungeonFlow's current room
        // number.
        foreach (var participant in CardPlayList)
        {
            ArchetypeAbilityPlayCard play_on_round =
                participant.Combatant.GetComponentInChildren<ArchetypeAbilityPlayCard>();
            if (play_on_round && play_on_round.IsAppliedEachRound() &&
                !play_on_round.HasTriggeredForRound(DungeonFlow.Instance.CurrentRoomNumber))
            {
                bool run_start_skip = play_on_round.skipFirstRound;
                // skipFirstRound holds the cast back in room 0 only; from room 1 on it behaves
                // like any per-round cast.
                if (!run_start_skip || DungeonFlow.Instance.CurrentRoomNumber > 0)
                {
                    // The trigger is recorded only when the cast is really queued. A combatant
                    // that already has a card in play, or has a negative ability level, stays
                    // untriggered for this room.
                    if (participant.Combatant.CardInPlay == null && play_on_round.Ability &&
                        play_on_round.Ability.Level >= 0)
                    {
                        play_on_round.TriggerForRound(DungeonFlow.Instance.CurrentRoomNumber);
                        cards_to_cast.Add(participant);
                    }
                }
            }

            ArchetypeAbilityPassiveBuff[] play_buff_on_round =
                participant.Combatant.GetComponentsInChildren<ArchetypeAbilityPassiveBuff>();
            for (int i = play_buff_on_round.Length - 1; i >= 0; i--)
            {
                if (!play_buff_on_round[i].HasTriggeredForRound(DungeonFlow.Instance.CurrentRoomNumber))
                {
                    // A buff is applied unless one of two conditions holds. Either it lacks
                    // applyEachRound, the room is past 0 and it already fired in room 0, or it has
                    // skipFirstRound and this is room 0. For example, in room 3 a one-off buff
                    // that fired in room 0 stays off, while an applyEachRound buff fires once in
                    // that room.
                    bool only_play_first_round = true;
                    if (!play_buff_on_round[i].applyEachRound && DungeonFlow.Instance.CurrentRoomNumber > 0 &&
                        play_buff_on_round[i].HasTriggeredForRound(0))
                    {
                        only_play_first_round = false;
                    }

                    if (play_buff_on_round[i].skipFirstRound && DungeonFlow.Instance.CurrentRoomNumber == 0)
                    {
                        only_play_first_round = false;
                    }

                    if (only_play_first_round)
                    {
                        play_buff_on_round[i].TriggerForRound(DungeonFlow.Instance.CurrentRoomNumber);
                        play_buff_on_round[i].ApplyToTargets();
                    }
                }
            }
        }

        // Moves the casters to the front of CardPlayList and keeps their order. With [A, B, C] and
        // casters [C, A], C goes to index 0, giving [C, A, B], and then A is reinserted at index
        // 1.
        int new_card_array_index = 0;
        foreach (var cast_card_index in cards_to_cast)
        {
            CardPlayList.Remove(cast_card_index);
            CardPlayList.Insert(new_card_array_index, cast_card_index);
            new_card_array_index++;
        }

        // Set before the casts start, so the actions they lead to do not broadcast
        // OnActionComplete. It is cleared when the game leaves PerformingActions, or just below
        // when nothing was cast.
        PerformingStartOfRoundActions = true;
        foreach (var participant in cards_to_cast)
        {
            ArchetypeAbilityPlayCard play_on_round =
                participant.Combatant.GetComponentInChildren<ArchetypeAbilityPlayCard>();
            if (play_on_round && participant.Combatant.CardInPlay == null && play_on_round.Ability &&
                play_on_round.Ability.Level >= 0)
            {
                // The card is built from the ability's card prefab and levelled to the ability's
                // level before UseCard, so its values and effects reflect that level.
                GameObject card_obj = participant.Combatant.CreateAndSetUpCard(play_on_round.Card.gameObject);
                Card card = card_obj.GetComponent<Card>();
                if (play_on_round.Ability)
                {
                    card.Level = play_on_round.Ability.Level;
                    // Each ICardLevelUp component on the card recomputes its values for the level,
                    // and then every cast effect is given the ability.
                    foreach (Component comp in card.GetComponents(typeof(ICardLevelUp)))
                    {
                        ICardLevelUp level_up = (ICardLevelUp) comp;
                        UnityEngine.Debug.Log("Level up: " + level_up);
                        level_up.ComputeLevelValues(play_on_round.Ability.Level);
                    }

                    foreach (var effect in card.GetEffectsToCast<CardEffectBase>())
                    {
                        effect.Ability = play_on_round.Ability;
                    }
                }

                participant.Combatant.UseCard(card);
            }
        }

        // With casts made, the round jumps straight to PerformingActions. Update then runs
        // whatever has reached PerformActionList, and once that queue is empty it checks the
        // charge queue before going back to SelectingCards.
        if (cards_to_cast.Count > 0)
        {
            SortLists();
            CurrentState = State.PerformingActions;
        }
        else
        {
            PerformingStartOfRoundActions = false;
        }
    }

    public bool IsWaitingToStart()
    {
        return CurrentState == State.Intro;
    }

    public void WaitForDeathAnimations()
    {
        CurrentState = State.WaitingForDeathAnimations;

        // Hides the battle progress bar. During a celebration, each player-controlled hero's card
        // UI also gets the Hide trigger.
        if (Game.Instance.BattleProgressUI)
        {
            Game.Instance.BattleProgressUI.SetActive(false);
        }

        if (Game.Instance.ShouldDoCelebration())
        {
            List<CombatTeamMember> living_heroes = DungeonFlow.Instance.PlayerTeam.GetPlayerControlledHeroes();

            foreach (var hero in living_heroes)
            {
                if (hero.Combatant && hero.Combatant.CardUI)
                {
                    hero.Combatant.CardUI.SetTrigger("Hide");
                }
            }
        }
    }

    public void EndResurrecting()
    {
        // Puts the game back into PerformingActions, so Update resumes with the head of the action
        // queue.
        CurrentState = State.PerformingActions;
    }

    public bool IsPlayingRound()
    {
        // Intro, the waiting states and the completion screen all count as not playing.
        return CurrentState == State.SelectingCards ||
               CurrentState == State.Charging ||
               CurrentState == State.PerformingActions
            ;
    }

    public bool ShouldShowCard(int i)
    {
        // The general rule comes first; after that, the onboarding controller can hide single
        // cards by index.
        if (ShouldShowCards() == false)
        {
            return false;
        }

        if (OnboardingCardController != null && OnboardingCardController.CanShowCard(i) == false)
        {
            return false;
        }


        return true;
    }

    public bool ShouldShowCards()
    {
        // Cards are hidden while the action debugger is active, while onboarding forbids them, or
        // while the info box shows a combatant. They are also hidden during the intro of room 0
        // (or any room number below 0) and in the three end-of-fight states.
        if (ActionDebugger.IsActive())
        {
            return false;
        }

        if (OnboardingCardController != null && OnboardingCardController.CanShowCards() == false)
        {
            return false;
        }

        if (InfoBoxUI.Instance && InfoBoxUI.Instance.InfoCombatant)
        {
            return false;
        }

        if (CurrentState == State.Intro && DungeonFlow.Instance.CurrentRoomNumber <= 0)
        {
            return false;
        }

        if (CurrentState == State.CompletionScreen ||
            CurrentState == State.WaitingForCelebrationAnimations ||
            CurrentState == State.WaitingForDeathAnimations)
        {
            return false;
        }

        if (CurrentState == State.CompletionScreen && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Catacombs)
        {
            return false;
        }

        return true;
    }

    public void WaitForCelebrationAnimations()
    {
        // Entering the celebration clears the turn timeline.
        CurrentState = State.WaitingForCelebrationAnimations;

        if (Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.Clear();
        }
    }

    public void FinishRound()
    {
        CurrentState = State.CompletionScreen;

        // Except after the last battle, each combatant with a card in play has that card returned
        // to hand.
        if (!DungeonFlow.Instance.IsLastBattle())
        {
            foreach (var combatant in Game.Instance.Combatants)
            {
                CombatantAI AI = combatant.GetComponent<CombatantAI>();

                if (combatant.CardInPlay)
                {
                    combatant.ReturnInPlayCardToHand();
                }
            }
        }
    }

    public bool IsShowingCompletion()
    {
        return CurrentState == State.CompletionScreen;
    }

    public bool IsWaitingForCelebrationAnimations()
    {
        return CurrentState == State.WaitingForCelebrationAnimations;
    }

    public void RegisterCombatant(Combatant c)
    {
        // What list does the combatant go into?

        SynchronizedGameParticipant participant = new SynchronizedGameParticipant(c);
        // Queue placement follows the card's state. A combatant with no card in play goes to
        // CardPlayList, one with a fully charged card goes to PerformActionList, and any other
        // goes to ChargeList. Each call wraps the combatant anew, so registering twice leaves two
        // entries.
        if (c.CardInPlay)
        {
            if (c.IsCardCharged())
            {
                // Waiting to do its action
                PerformActionList.Add(participant);
            }
            else
            {
                ChargeList.Add(participant);
            }
        }
        else
        {
            CardPlayList.Add(participant);
        }
    }

    public void CalculateTurnOrder()
    {
        // Fills both order values of every participant in all three queues from Game.GetTurnOrder,
        // then sorts. Until this runs after registration, the sort keys are whatever the
        // participants were created with.
        foreach (SynchronizedGameParticipant gameParticipant in CardPlayList)
        {
            Game.Instance.GetTurnOrder(gameParticipant.Combatant, out gameParticipant.ActionOrder,
                out gameParticipant.CardPlayOrder);
        }

        foreach (SynchronizedGameParticipant gameParticipant in PerformActionList)
        {
            Game.Instance.GetTurnOrder(gameParticipant.Combatant, out gameParticipant.ActionOrder,
                out gameParticipant.CardPlayOrder);
        }

        foreach (SynchronizedGameParticipant gameParticipant in ChargeList)
        {
            Game.Instance.GetTurnOrder(gameParticipant.Combatant, out gameParticipant.ActionOrder,
                out gameParticipant.CardPlayOrder);
        }

        SortLists();
    }

    private SynchronizedGameParticipant FindParticpant(Combatant c)
    {
        // Searches the play, action and charge queues in that order and returns the first match,
        // or null when the combatant is not queued.
        foreach (SynchronizedGameParticipant p in CardPlayList)
        {
            if (p.Combatant == c)
            {
                return p;
            }
        }

        foreach (SynchronizedGameParticipant p in PerformActionList)
        {
            if (p.Combatant == c)
            {
                return p;
            }
        }

        foreach (SynchronizedGameParticipant p in ChargeList)
        {
            if (p.Combatant == c)
            {
                return p;
            }
        }

        return null;
    }

    public void RemoveCombatant(Combatant c)
    {
        if (Game.Instance.TimeLineUI)
        {
            // Only the first entry found has its timeline item removed. The removals below drop
            // every entry for the combatant from all three queues.
            SynchronizedGameParticipant found = FindParticpant(c);
            if (found != null)
            {
                Game.Instance.TimeLineUI.KillItem(found);
            }
        }

        CardPlayList.RemoveAll(delegate(SynchronizedGameParticipant x) { return x.Combatant == c; });
        PerformActionList.RemoveAll(delegate(SynchronizedGameParticipant x) { return x.Combatant == c; });
        ChargeList.RemoveAll(delegate(SynchronizedGameParticipant x) { return x.Combatant == c; });
    }

    public void SortLists()
    {
        // Each queue is sorted by its own key, because the head (index 0) of each queue is treated
        // everywhere as the one to go next. The keys are play order, action order and charge
        // order. List.Sort is unstable, so entries with equal keys may swap places.
        CardPlayList.Sort(delegate(SynchronizedGameParticipant x, SynchronizedGameParticipant y)
        {
            return x.ComparePlayOrder(y);
        });

        PerformActionList.Sort(delegate(SynchronizedGameParticipant x, SynchronizedGameParticipant y)
        {
            return x.CompareActionOrder(y);
        });

        ChargeList.Sort(delegate(SynchronizedGameParticipant x, SynchronizedGameParticipant y)
        {
            return x.CompareChargeOrder(y);
        });
    }

    public void PrintState()
    {
        Log("===============================================");

        Log("================= To Play ====================");
        foreach (SynchronizedGameParticipant gd in CardPlayList)
        {
            // Each line shows the combatant followed by [card play order - action order].
            Log(string.Format("{0}: [{1} - {2}]", gd.Combatant, gd.CardPlayOrder, gd.ActionOrder));
        }

        Log("============ To Perform Action ===============");
        foreach (SynchronizedGameParticipant gd in PerformActionList)
        {
            Log(string.Format("{0}: [{1} - {2}]", gd.Combatant, gd.CardPlayOrder, gd.ActionOrder));
        }

        Log("================= Charging ====================");
        foreach (SynchronizedGameParticipant gd in ChargeList)
        {
            Log(string.Format("{0}: [{1} - {2}]", gd.Combatant, gd.CardPlayOrder, gd.ActionOrder));
        }

        Log("===============================================");
    }

    public void OnCombatantReady(Combatant c)
    {
        // Only the head of the action queue may report, and only during PerformingActions. Any
        // other report is logged and changes nothing.
        if (CurrentState == State.PerformingActions)
        {
            if (PerformActionList.Count > 0 && PerformActionList[0].Combatant == c)
            {
                OnboardingManager.Instance.SendEvent("AttackFinished");

                // OnActionComplete is broadcast to every combatant's hierarchy with the finished
                // combatant as its argument. This is skipped under the action debugger and while
                // start-of-round casts run.
                if (!ActionDebugger.IsActive() && !PerformingStartOfRoundActions)
                {
                    foreach (var combat in Game.Instance.Combatants)
                    {
                        combat.BroadcastMessage("OnActionComplete", c, SendMessageOptions.DontRequireReceiver);
                    }
                }


                // The finished combatant returns to the play queue and the queues are re-sorted,
                // so it plays its next card in order.
                SynchronizedGameParticipant ready_to_move_on = PerformActionList[0];
                PerformActionList.Remove(ready_to_move_on);

                CardPlayList.Add(ready_to_move_on);
                SortLists();

                bool should_clear_card_charge = true;

                // If the same combatant still has another entry waiting to act, its card charge is
                // left alone for that entry. Otherwise the charge is reset for the end of the
                // action, and the timeline item is removed either way.
                foreach (var participant in PerformActionList)
                {
                    if (participant.Combatant == c)
                    {
                        should_clear_card_charge = false;
                    }
                }

                if (should_clear_card_charge)
                {
                    ready_to_move_on.Combatant.SetCardChargeForActionEnd();
                }

                if (Game.Instance.TimeLineUI)
                {
                    Game.Instance.TimeLineUI.KillItem(ready_to_move_on);
                }
            }
            else
            {
                LogError("Action completion is being reported out of turn");
            }
        }
        else
        {
            LogError("Combatant is ready but game is in wrong state");
        }
    }

    public Combatant GetCombatantPerformingAction()
    {
        // The queue heads answer these queries only in the matching phase; in any other phase the
        // result is null.
        if (CurrentState == State.PerformingActions && PerformActionList.Count > 0)
        {
            return PerformActionList[0].Combatant;
        }

        return null;
    }

    public Combatant GetCombatantReadyToPlayCard()
    {
        if (CurrentState == State.SelectingCards && CardPlayList.Count > 0)
        {
            return CardPlayList[0].Combatant;
        }

        return null;
    }

    public bool IsCombatantReadyToPlayCard(Combatant c, bool wait_for_camera = false)
    {
        // Onboarding can hold all card play back, and with wait_for_camera set the camera must
        // also be ready. Only then is the head of the play queue ready during SelectingCards. Each
        // call that returns true for a faction 0 combatant sends ReadyToPlayCard again.
        if (OnboardingCardController != null && OnboardingCardController.CanShowCards() == false)
        {
            return false;
        }

        if (wait_for_camera && Game.Instance && Game.Instance.MainCamera)
        {
            GameCamera game_camera = Game.Instance.MainCamera.GetComponent<GameCamera>();
            if (game_camera && !game_camera.IsReadyForPlayCard())
            {
                return false;
            }
        }


        if (CurrentState == State.SelectingCards && CardPlayList.Count > 0 && CardPlayList[0].Combatant == c)
        {
            if (CardPlayList[0].Combatant.Faction == 0)
            {
                OnboardingManager.Instance.SendEvent("ReadyToPlayCard");
            }

            return true;
        }

        return false;
    }

    public bool IsFactionReadyToPlayCard(int faction)
    {
        if (CurrentState == State.SelectingCards && CardPlayList.Count > 0 && CardPlayList[0].Combatant.Faction == faction)
        {
            return true;
        }

        return false;
    }

    public bool IsTeamMatePlayingCard(Combatant c)
    {
        // True when someone else of the same faction is at the head of the play queue, so c has to
        // wait for that team mate.
        if (CurrentState == State.SelectingCards && CardPlayList.Count > 0 && CardPlayList[0].Combatant != c &&
            CardPlayList[0].Combatant.Faction == c.Faction)
        {
            return true;
        }

        return false;
    }

    public int GetNumberOfCombatantsReadyToPlayCards(int faction)
    {
        int count = 0;
        // Counts play-queue entries of the faction, but only during SelectingCards; any other
        // phase gives 0.
        if (CurrentState == State.SelectingCards)
        {
            foreach (SynchronizedGameParticipant s in CardPlayList)
            {
                if (s.Combatant.Faction == faction)
                {
                    ++count;
                }
            }

            return count;
        }

        return count;
    }

    public bool IsAllyWhoseHandShouldBeShown(Combatant c)
    {
        int faction = c.Faction;

        // The queues are combined in action, play, charge order. The first ally found is therefore
        // the one acting first if there is one, else the next to play, else a charger.
        List<SynchronizedGameParticipant> combatants = new List<SynchronizedGameParticipant>();
        combatants.AddRange(PerformActionList);
        combatants.AddRange(CardPlayList);
        combatants.AddRange(ChargeList);

        // Collects participants of any faction whose card UI wants the deck effect.
        List<SynchronizedGameParticipant> showing_deck_effect_combatants =
            combatants.FindAll(x => x.Combatant.CardUI && x.Combatant.CardUI.WantsToShowDeckEffect());

        foreach (SynchronizedGameParticipant s in combatants)
        {
            // Only the first participant of c's faction matters. With no deck effects, c is shown
            // only if it is that first ally; with any deck effect, c is shown only if its own UI
            // wants the effect. For example, with an empty action queue and a hero play queue [H2,
            // H1], H1 is not shown. If no one of c's faction is queued, the answer is false.
            if (s.Combatant.Faction == faction)
            {
                if (showing_deck_effect_combatants.Count == 0)
                {
                    // If you, yourself are playing a card, then you should be shown
                    // otherwise you shouldn't be first

                    return s.Combatant == c;
                }

                return showing_deck_effect_combatants.Find(x => x.Combatant == c) != null;
            }
        }

        return false;
    }

    public bool IsCombatantPerformingAction(Combatant c)
    {
        if (CurrentState == State.PerformingActions && PerformActionList.Count > 0 &&
            PerformActionList[0].Combatant == c)
        {
            return true;
        }

        return false;
    }

    public void OnCombatantPlayed(Combatant c)
    {
        // A wrong state is logged, but the play is still processed.
        if (CurrentState != State.SelectingCards)
        {
            LogError("Playing cards when game is in the wrong state");
        }

        if (ActionDebugger.IsActive())
        {
            // we don't allow the card to be actually cast if action debugger is active
            // It has a mode to play the cards
            if (CardPlayList.Count > 0)
            {
                SynchronizedGameParticipant found = null;
                foreach (SynchronizedGameParticipant check_c in CardPlayList)
                {
                    if (check_c.Combatant == c)
                    {
                        found = check_c;
                    }
                }

                if (found != null)
                {
                    CardPlayList.Remove(found);
                    // move into the appropriate list
                    if (c.IsInstantCharge())
                    {
                        PerformActionList.Add(found);
                    }
                    else
                    {
                        ChargeList.Add(found);
                    }
                }
            }

            return;
        }

        // Normally only the head of the play queue may play.
        if (CardPlayList.Count > 0 && CardPlayList[0].Combatant == c)
        {
            // Ok
            SynchronizedGameParticipant found = CardPlayList[0];
            CardPlayList.Remove(found);

            if (Game.Instance.TimeLineUI)
            {
                // Player-controlled combatants finalise the preview item that PreviewCardTiming
                // adds; others get a new, non-preview item.
                if (c.IsPlayerControlled())
                {
                    Game.Instance.TimeLineUI.FinalisePreview(c);
                }
                else
                {
                    Game.Instance.TimeLineUI.AddItem(found, false);
                }
            }
            

            // move into the appropriate list
            if (c.IsInstantCharge())
            {
                // Instant-charge cards skip charging and go straight to the action queue. The
                // entry is appended without sorting; Update sorts the queues when SelectingCards
                // ends.
                PerformActionList.Add(found);
            }
            else
            {
                ChargeList.Add(found);
            }

            // The camera turns to the next combatant in line to play, if there is one.
            if (CardPlayList.Count > 0)
            {
                LookAtTarget = CardPlayList[0].Combatant.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
            }
        }
        else
        {
            LogError("Combatant playing when its not thier turn - how did that happen?");
        }
    }

    public bool CanCombatantCharge(Combatant c)
    {
        // Only combatants in the charge queue may charge, and only during the Charging phase.
        if (CurrentState == State.Charging)
        {
            foreach (SynchronizedGameParticipant check_c in ChargeList)
            {
                if (check_c.Combatant == c)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool IsInCardChargingPhase()
    {
        return CurrentState == State.Charging;
    }

    public void Reset()
    {
    }

    public int GetActiveCombatants()
    {
        return 0;
    }

    private Transform _LookAtTarget = null;

    public Transform LookAtTarget
    {
        get { return _LookAtTarget; }
        set
        {
            // The camera moves only when the target changes. It uses the character look time for a
            // target and the neutral look time for null.
            if (_LookAtTarget != value)
            {
                _LookAtTarget = value;

                GameCamera game_camera = Game.Instance.MainCamera.GetComponent<GameCamera>();

                if (game_camera)
                {
                    
                    if (_LookAtTarget != null)
                    {
                        game_camera.LookAt(_LookAtTarget, game_camera.TimeToLookAtCharacter);
                    }
                    else
                    {
                        game_camera.LookAt(_LookAtTarget, game_camera.TimeToLookAtNeutral);
                    }
                    
                }
            }
        }
    }

    public void SetLookAtTarget(Transform t, float time)
    {
        // Works like the LookAtTarget setter but with the caller's duration. Because both share
        // the same field, a later assignment of the same target through the property is ignored.
        if (_LookAtTarget != t)
        {
            _LookAtTarget = t;

            GameCamera game_camera = Game.Instance.MainCamera.GetComponent<GameCamera>();

            if (game_camera)
            {
                game_camera.LookAt(t, time);
            }
        }
    }

    private void Update()
    {
        // Outside Charging the notch timer is held at 0, so time only accumulates while charging.
        if (CurrentState != State.Charging)
        {
            if (Timer)
            {
                Timer.Value = 0f;
            }
        }

        if (Game.Instance && Game.Instance.TurnsFill)
        {
            // The remaining charge is negated back into the timer's progress. The fill shows 1
            // minus that progress and the outline shows the rest: a progress of 0.25 fills 0.75
            // and outlines 0.25.
            float f = 0f - Game.Instance.GameManager.RemainingNotchCharge;
            f = 1 - f;
            Game.Instance.TurnsFill.fillAmount = f;
            Game.Instance.TurnsFillOutline.fillAmount = 1 - f;
        }

        switch (CurrentState)
        {
            case State.SelectingCards:
                bool use_queued_card = false;

                // A participant with a levelled OnAllyDead card that has a target goes first. Its
                // card is built and levelled, its target is set, and it is moved to the front of
                // the queue and plays. The ability component is then destroyed, so that card
                // cannot fire again.
                foreach (SynchronizedGameParticipant gameParticipant in CardPlayList)
                {
                    // find one with a queued card
                    ArchetypeAbilityPlayCard play_queued_card = null;
                    if (gameParticipant.Combatant)
                    {
                        ArchetypeAbilityPlayCard[] cards =
                            gameParticipant.Combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
                        foreach (var card in cards)
                        {
                            if (card.Ability != null && card.Ability.Level >= 0 &&
                                card.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead &&
                                card.target != null)
                            {
                                play_queued_card = card;
                                break;
                            }
                        }
                    }

                    if (play_queued_card)
                    {
                        GameObject card_obj =
                            gameParticipant.Combatant.CreateAndSetUpCard(play_queued_card.Card.gameObject);
                        Card card = card_obj.GetComponent<Card>();
                        if (play_queued_card.Ability)
                        {
                            card.Level = play_queued_card.Ability.Level;
                            foreach (Component comp in card.GetComponents(typeof(ICardLevelUp)))
                            {
                                ICardLevelUp level_up = (ICardLevelUp) comp;
                                UnityEngine.Debug.Log("Level up: " + level_up);
                                level_up.ComputeLevelValues(play_queued_card.Ability.Level);
                            }
                        }

                        gameParticipant.Combatant.TargetCombatant = play_queued_card.target;

                        CardPlayList.Remove(gameParticipant);
                        CardPlayList.Insert(0, gameParticipant);

                        gameParticipant.Combatant.UseCard(card);
                        Destroy(play_queued_card);

                        // The break is needed because CardPlayList was changed inside its own
                        // foreach; continuing the loop would make the enumerator throw
                        // InvalidOperationException.
                        break;
                    }
                }

                if (!use_queued_card)
                {
                    // Once every participant has played, the game moves to PerformingActions if
                    // instant-charge cards are waiting. Otherwise it moves to Charging with the
                    // notch timer restarted, and both paths sort the queues.
                    if (CardPlayList.Count == 0)
                    {
                        if (PerformActionList.Count > 0)
                        {
                            CurrentState = State.PerformingActions;
                        }
                        else
                        {
                            // If there is no card to play, nothing to do
                            CurrentState = State.Charging;
                            Timer.Value = 0f;
                        }

                        SortLists();
                    }
                    else
                    {
                        // While the head is dragging a card, the camera returns to neutral using
                        // the dragging duration. Otherwise it looks at the head's projectile
                        // target.
                        if (CardPlayList[0].Combatant.CardUI && CardPlayList[0].Combatant.CardUI.DraggedCard != null)
                        {
                            GameCamera game_camera = Game.Instance.MainCamera.GetComponent<GameCamera>();
                            if (game_camera)
                            {
                                SetLookAtTarget(null, game_camera.TimeToLookAtNeutralWhenDragging);
                            }
                        }
                        else if (CardPlayList[0].Combatant && CardPlayList[0].Combatant.Performer)
                        {
                            LookAtTarget =
                                CardPlayList[0].Combatant.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                        }
                    }
                }

                break;
            // There is no per-frame work here; progress comes from OnFullyCharged calls.
            case State.Charging:
                // Time based charging
                break;
            case State.PerformingActions:
                if (PerformActionList.Count > 0)
                {
                    SynchronizedGameParticipant actor = PerformActionList[0];

                    // The camera follows whoever is at the head of the action queue.
                    if (actor != null && actor.Combatant && actor.Combatant.Performer)
                    {
                        LookAtTarget =
                            actor.Combatant.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                    }

                    if (ActionDebugger.IsActive())
                    {
                        // if the combatant has played a card, the card ref gets swapped
                        if (actor.Combatant.CardInPlay == null)
                        {
                            // Without a card in play the actor has nothing to perform, so it goes
                            // back to the play queue.
                            PerformActionList.Remove(actor);
                            CardPlayList.Add(actor);
                            SortLists();
                        }
                        else
                        {
                            // Otherwise the actor acts once the camera is ready and it is not
                            // already mid-action.
                            if (actor.Combatant && !actor.Combatant.PerformingCardAction)
                            {
                                GameCamera game_camera = Game.Instance.MainCamera.GetComponent<GameCamera>();
                                if (game_camera && game_camera.IsReadyForAction())
                                {
                                    actor.Combatant.PerformCardAction();
                                }
                            }
                        }
                    }
                    else
                    {
                        GameCamera game_camera = Game.Instance.MainCamera.GetComponent<GameCamera>();
                        // Nothing happens until the camera is ready and the actor is not already
                        // mid-action; this check runs every frame.
                        if (game_camera && game_camera.IsReadyForAction() &&
                            actor.Combatant && !actor.Combatant.PerformingCardAction)
                        {
                            // it may have been frozen, or clear itself while waiting in the queue
                            if (!actor.Combatant.IsCardCharged())
                            {
                                // Such an actor is returned, unsorted, to the charge queue instead
                                // of acting, and the next head is handled on a later frame.
                                PerformActionList.Remove(actor);
                                ChargeList.Add(actor);
                            }
                            else if (IsFrozen(actor.Combatant))
                            {
                                PerformActionList.Remove(actor);
                                ChargeList.Add(actor);
                            }
                            else
                            {
                                bool should_perform_action = true;
                                // Faction 1 actors are held back, frame after frame, until the
                                // EnemyReadyToAttack onboarding step is completed.
                                if (actor.Combatant.Faction == 1 &&
                                    !OnboardingManager.Instance.HasCompleted("EnemyReadyToAttack"))
                                {
                                    should_perform_action = false;
                                }

                                if (should_perform_action)
                                {
                                    actor.Combatant.PerformCardAction();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // and proceed to charging - have to check for frozen cards again

                    List<SynchronizedGameParticipant>
                        should_move_to_performing_action = new List<SynchronizedGameParticipant>();
                    List<SynchronizedGameParticipant>
                        should_move_to_performing_action_after_notch = new List<SynchronizedGameParticipant>();

                    // Chargers that are already charged and not frozen act at once. Frozen ones
                    // are set aside to be checked again after any deferred notch, and the debugger
                    // skips both checks.
                    if (!ActionDebugger.IsActive())
                    {
                        foreach (SynchronizedGameParticipant chargee in ChargeList)
                        {
                            bool is_frozen = IsFrozen(chargee.Combatant);

                            if (is_frozen)
                            {
                                should_move_to_performing_action_after_notch.Add(chargee);
                            }

                            if (!is_frozen && chargee.Combatant.IsCardCharged())
                            {
                                // skipping charging, this is for frozen combatants, 
                                // HACK
                                should_move_to_performing_action.Add(chargee);
                            }
                        }
                    }


                    if (should_move_to_performing_action.Count > 0)
                    {
                        foreach (SynchronizedGameParticipant must_perform in should_move_to_performing_action)
                        {
                            ChargeList.Remove(must_perform);
                            PerformActionList.Add(must_perform);
                        }

                        // Staying in PerformingActions re-runs the setter, which refreshes the
                        // notch length for the new queues.
                        CurrentState = State.PerformingActions;
                        SortLists();
                    }
                    else
                    {
                        // The notch counted while actions were pending now gets its effects, once,
                        // and the turn text is refreshed.
                        if (NotchAdvanced)
                        {
                            if (DungeonFlow.Instance)
                            {
                                UpdateTurnsUI();
                                AdvanceNotches();
                            }

                            NotchAdvanced = false;
                        }

                        should_move_to_performing_action.Clear();

                        if (!ActionDebugger.IsActive())
                        {
                            // The frozen combatants set aside earlier are checked again after the
                            // notch effects have run. One that is no longer frozen and has a
                            // charged card acts without waiting another notch.
                            foreach (SynchronizedGameParticipant chargee in
                                should_move_to_performing_action_after_notch)
                            {
                                bool is_frozen = IsFrozen(chargee.Combatant);

                                if (is_frozen == false)
                                {
                                    if (chargee.Combatant.IsCardCharged())
                                    {
                                        // skipping charging, this is for frozen combatants, 
                                        // HACK
                                        should_move_to_performing_action.Add(chargee);
                                    }
                                }
                            }
                        }


                        if (should_move_to_performing_action.Count > 0)
                        {
                            foreach (SynchronizedGameParticipant must_perform in should_move_to_performing_action)
                            {
                                ChargeList.Remove(must_perform);
                                PerformActionList.Add(must_perform);
                            }

                            CurrentState = State.PerformingActions;
                            SortLists();
                        }
                        else
                        {
                            // Otherwise the game goes back to SelectingCards; with an empty play
                            // queue, the next frame moves on to Charging or PerformingActions.
                            CurrentState = State.SelectingCards;
                            SortLists();
                        }
                    }
                }

                break;
        }
    }

    private bool IsFrozen(Combatant c)
    {
        // Frozen means a freeze charge whose value is still below 1; a destroyed or missing
        // combatant counts as not frozen.
        if (c && c.FrozenCharge != null && c.FrozenCharge.Value < 1f)
        {
            return true;
        }

        return false;
    }

    private void AdvanceNotches()
    {
        // Notch effects go to charging and waiting-to-play combatants; those in the action queue
        // get none here.
        foreach (SynchronizedGameParticipant participant in ChargeList)
        {
            participant.Combatant.SendMessageToActiveEffects("AdvanceNotches");
        }

        foreach (SynchronizedGameParticipant participant in CardPlayList)
        {
            participant.Combatant.SendMessageToActiveEffects("AdvanceNotches");
        }
    }

    private void UpdateTurnsUI()
    {
        if (DungeonFlow.Instance && Game.Instance && Game.Instance.CurrentTurnText)
        {
            // The localised HUD_TURN text is used as a format string, with the current turn as its
            // argument.
            Game.Instance.CurrentTurnText.text = string.Format("HUD_TURN".Localise(), DungeonFlow.Instance.CurrentTurn);
        }
    }

    public void OnFullyCharged(Charge charge)
    {
        // Ignored outside Charging. Frozen chargers get no notch, and the debugger can hold any
        // charger back.
        if (CurrentState == State.Charging)
        {
            foreach (SynchronizedGameParticipant participant in ChargeList)
            {
                if (IsFrozen(participant.Combatant))
                {
                    continue;
                }

                bool may_charge = true;
                if (ActionDebugger.IsActive() && ActionDebugger.Instance.PreventCharging(participant.Combatant))
                {
                    may_charge = false;
                }

                if (may_charge)
                {
                    participant.Combatant.AdvanceCardCharge();
                }
            }


            // Ready chargers are collected first and moved afterwards, because ChargeList cannot
            // be changed while it is being enumerated.
            List<SynchronizedGameParticipant> should_move_to_performing_action =
                new List<SynchronizedGameParticipant>();
            foreach (SynchronizedGameParticipant participant in ChargeList)
            {
                if (IsFrozen(participant.Combatant))
                {
                    continue;
                }

                if (participant.Combatant.IsCardCharged())
                {
                    should_move_to_performing_action.Add(participant);
                }
            }

            // advance the charge
            DungeonFlow.Instance.CurrentTurn++;
            // Each full notch counts as one turn, which is shown on the HUD and reported to the
            // brag manager.
            UpdateTurnsUI();
            BragManager.Instance.OnTurnsElapsed(DungeonFlow.Instance.CurrentTurn);

            if (BattleCrescendoManager.Instance.IsValidGameMode(DungeonFlow.Instance.GameMode))
            {
                // In crescendo game modes, each combatant's crescendo ability is set to the level
                // for the current turn. Its buff is recomputed from zero, and its card values are
                // flagged for refresh.
                List<Combatant> combatants = Game.Instance.Combatants;
                for (int i = 0; i < combatants.Count; i++)
                {
                    Combatant combatant = combatants[i];
                    if (combatant.CrescendoAbility != null && combatant.CrescendoBuff != null)
                    {
                        int current_level = BattleCrescendoManager.Instance.GetAbilityLevelForCurrentTurn();
                        // reset crescendo buff value to 0, this gets set in ComputeLevelValues.
                        combatant.CrescendoBuff.PercentageValue = 0;
                        combatant.CrescendoAbility.Level = current_level;
                        combatant.CrescendoBuff.ComputeLevelValues(current_level);
                        combatant.RefreshCardValues = true;
                    }
                }
            }


            // If anyone became ready, NotchAdvanced defers the notch's effects until the action
            // queue empties. Otherwise the effects run now and the notch length is recomputed,
            // since no state change will do it.
            if (should_move_to_performing_action.Count > 0)
            {
                NotchAdvanced = true;
                foreach (SynchronizedGameParticipant must_perform in should_move_to_performing_action)
                {
                    ChargeList.Remove(must_perform);
                    PerformActionList.Add(must_perform);
                }

                CurrentState = State.PerformingActions;
                SortLists();
            }
            else
            {
                if (DungeonFlow.Instance)
                {
                    AdvanceNotches();
                }

                SetDynamicTurnTime();
            }


            // Restarts the notch timer in either case.
            Timer.Value = 0f;
        }
    }

    private void SetDynamicTurnTime()
    {
        if (Timer != null)
        {
            // The notch length shrinks from SecondsPerNotch toward 30% of it as the factor goes
            // from 0 to 1. With a SecondsPerNotch of 2 and a factor of 0.2, the notch lasts 2 +
            // (0.6 - 2) * 0.2 = 1.72 seconds.
            float expedite_factor = GetTurnChargeSpeed();
            Timer.ChargeCounter.EndValue = Mathf.Lerp(CardSpeeds.Instance.SecondsPerNotch,
                CardSpeeds.Instance.SecondsPerNotch * 0.3f, expedite_factor);
        }
    }


    public float GetTurnChargeSpeed()
    {
        if (PerformActionList != null && CardPlayList != null && ChargeList != null && Timer != null)
        {
            // Anyone waiting to play or act keeps the full notch length (factor 0).
            if (PerformActionList.Count > 0 || CardPlayList.Count > 0)
            {
                return 0f;
            }

            // Otherwise the factor is the fewest remaining notches among chargers, capped at 5 and
            // divided by 5. A charger one notch from done gives 0.2, while 5 or more remaining
            // notches, or an empty charge queue, gives 1 and the shortest notch. A negative
            // remaining count gives a negative factor, which Mathf.Lerp clamps to 0.
            int min = 5;
            foreach (SynchronizedGameParticipant cur in ChargeList)
            {
                int cur_total, cur_current;
                cur.Combatant.GetChargeNotches(out cur_total, out cur_current);
                int remaining = cur_total - cur_current;
                if (remaining < min)
                {
                    min = remaining;
                }
            }

            return ((float) min) / 5f;
        }

        return 0f;
    }


    public void DebugPlayCard(Combatant combatant, Card card)
    {
        bool only_card_scheduled = false;

        // A debug play goes ahead in SelectingCards, or in Charging when the debugger blocks every
        // charger (which is also true with no chargers). Charging is first switched to
        // SelectingCards, so the play happens in the phase that OnCombatantPlayed expects.
        if (CurrentState == State.SelectingCards)
        {
            only_card_scheduled = true;
        }
        else if (CurrentState == State.Charging)
        {
            only_card_scheduled = true;
            foreach (SynchronizedGameParticipant gameParticipant in ChargeList)
            {
                if (!ActionDebugger.Instance.PreventCharging(gameParticipant.Combatant))
                {
                    only_card_scheduled = false;
                }
            }

            if (only_card_scheduled)
            {
                CurrentState = State.SelectingCards;
            }
        }

        if (only_card_scheduled)
        {
            combatant.UseCard(card);

            // Afterwards the game returns to Charging if anything is charging, and otherwise goes
            // to PerformingActions.
            if (ChargeList.Count > 0)
            {
                CurrentState = State.Charging;
            }
            else
            {
                CurrentState = State.PerformingActions;
            }
        }
    }

    public void PreviewCardTiming(Combatant c)
    {
        SynchronizedGameParticipant found = null;
        // The last matching entry in the play queue gets a preview timeline item;
        // OnCombatantPlayed later finalises it for player-controlled combatants.
        foreach (SynchronizedGameParticipant cur in CardPlayList)
        {
            if (cur.Combatant == c)
            {
                found = cur;
            }
        }

        if (found != null && Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.AddItem(found, true);
        }
    }

    public bool HasRunOutOfTurns()
    {
        return false;
    }

    /// <summary>
    /// The phases of a round. Intro until the fight begins; then SelectingCards, Charging and
    /// PerformingActions in turn; WaitingForReplacement while a new wave comes in; then the death
    /// and celebration animations and the completion screen.
    /// </summary>
    public enum State
    {
        Invalid,
        Intro,
        SelectingCards,
        Charging,
        PerformingActions,
        WaitingForReplacement,
        WaitingForDeathAnimations,
        WaitingForCelebrationAnimations,
        CompletionScreen
    }

    /// <summary>
    /// Combatants with no card in play, waiting their turn to pick one; index 0 plays next.
    /// </summary>
    private List<SynchronizedGameParticipant> CardPlayList;

    /// <summary>
    /// Combatants whose played card is still gaining notches.
    /// </summary>
    private List<SynchronizedGameParticipant> ChargeList;

    /// <summary>
    /// Combatants holding a charged card; index 0 is the only one allowed to act.
    /// </summary>
    private List<SynchronizedGameParticipant> PerformActionList;

    /// <summary>Measures one notch of time while charging; when full it sends OnFullyCharged here.</summary>
    private TimeCharge Timer;

    /// <summary>
    /// Null when onboarding has no card-controller step; each use checks for that.
    /// </summary>
    private Onboarding.ICardController OnboardingCardController;

    /// <summary>True while the casts made at the start of a round are being performed.</summary>
    private bool PerformingStartOfRoundActions;

    /// <summary>Set when a notch passed while someone became ready to act; its notch effects run once the actions are done.</summary>
    private bool NotchAdvanced;

    /// <summary>
    /// The number of the player's (faction 0) combatants waiting to pick a card.
    /// </summary>
    public int GetNumberOfCombatantsReadyToPlayCards()
    {
        return GetNumberOfCombatantsReadyToPlayCards(0);
    }
}
