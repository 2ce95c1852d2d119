/*
 * Scripts one dungeon's onboarding. It supplies fixed player and enemy decks, blocks perks, and
 * limits which cards are shown while the first card is being dragged. SendEvent ignores events
 * from other dungeons and forwards the rest to the step's StateMachine, and
 * OnStateMachineStateChange opens the step's messages in order as states are entered. It also
 * pulses the first enemy's speed UI, grants the reward cards, completes the step, returns to the
 * front end, and finally destroys the step's object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public partial class SecondDungeonA : OnboardingStep, IOverrideDeck, IModifyPlayerCapabilities, ICardController
	{
		// The dungeon this step scripts; events from other dungeons are ignored.
		public Dungeon dungeon;
		// The fixed decks used in its battle.
		public List<GameObject> playerDeck = new List<GameObject>();
		public List<GameObject> enemyDeck = new List<GameObject>();
		// The cards given as the dungeon's reward.
		public List<Card> RewardCards = new List<Card>();

		/// <summary>
		/// The archetype is ignored; every player gets the same deck.
		/// </summary>
		public List<GameObject> GetPlayerDeck(Archetype a)
		{
			return playerDeck;
		}

		public List<GameObject> GetEnemyDeck(int i)
		{
			return enemyDeck;
		}

		public bool CanPerk()
		{
			return false;
		}

		public override bool SendEvent(string e)
		{
            if (e == "Map")
            {
                // This runs before the dungeon check, so these front-end buttons are disabled even
                // when another dungeon is active.
                DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
                DisableButton(Singleton<FrontEnd>.Instance.cardManagementButton);
            }

			// The filter applies only when a flow, its dungeon and this step's dungeon all exist;
			// otherwise every event passes.
			if (Singleton<DungeonFlow>.Instance && Singleton<DungeonFlow>.Instance.Dungeon && dungeon && Singleton<DungeonFlow>.Instance.Dungeon.Id != dungeon.Id) {
				return false;
			}

			// Only events with a transition from the current state count as handled.
			if (SM.HasTransition (e)) {
				SM.SendEvent (e);
				return true;
			}

			return false;
		}

		protected override void Update()
		{
			base.Update ();
		}

        private void OnClickOk()
        {
            SM.SendEvent("OK");
        }

        private void BackToFrontEnd()
        {
            // The dungeon completion screen's state machine is deactivated before this step moves
            // to its FrontEnd state.
            Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
            SM.SendEvent("FrontEnd");
        }

        private void PulseNumbers(bool active)
        {
            if (active)
            {
                // Uses the first enemy in GetEnemies(0). Each activation adds a new UIPulse with a
                // 1.5 maximum scale to its speed display.
                Combatant c = Game.Instance.GetEnemies(0)[0];
                if (c)
                {
                    UIPulse p = c.UI.Speed.gameObject.AddComponent<UIPulse>();
                    p.MaxScale = 1.5f;
                }
            }
            else
            {
                Combatant c = Game.Instance.GetEnemies(0)[0];
                if (c)
                {
                    UIPulse p = c.UI.Speed.gameObject.GetComponent<UIPulse>();
                    if (p)
                    {
                        p.Remove();
                    }
                }
            }
        }

        public bool CanShowCards()
        {
            return true;
        }

        public bool CanShowCard(int i)
        {
            // During DragFirstCard only the card at index 1 is shown; in every other state all
            // cards are shown.
            return SM.CurrentState == "DragFirstCard" ? i == 1 : true;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
        }

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
            base.OnStateMachineStateChange(change);

            if (change.To == "DragFirstCard")
            {
                CreateNextMessageUI(null);
                HideExtraUIElements();
                // The message's extra elements are hidden, then shown again after one second.
                Invoke("ShowExtraUIElements", 1.0f);
                PulseNumbers(true);
            }
            else if (change.To == "WaitForFirstCard")
            {
                PulseNumbers(false);
                DestroyUIElement();
            }
            else if (change.To == "AfterFirstCard")
            {
                CreateNextMessageUI(null);
            }
            else if (change.To == "WaitForBattleOver")
            {
                DestroyUIElement();

                // Rewards are granted and the step completed only when this state was entered
                // through the GiveDungeonRewards event.
                if(change.EventTrigger=="GiveDungeonRewards")
                {
                    foreach (Card c in RewardCards)
                    {
                        Singleton<ReceivedRewardsManager>.Instance.AddCardReward("dungeon", c);
                    }
                    Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
                }
            }
            else if (change.To == "Outro")
            {
                // Dismissing the outro message returns to the front end, and the completion
                // screen's tap-to-continue is hidden so it can't be used instead.
                CreateNextMessageUI(() => BackToFrontEnd());
                Game.Instance.completionUI.tapToContinue.SetActive(false);
            }
            else if (change.To == "Finished")
            {
                Destroy(this.gameObject);
            }
		}

		public override bool NeedsToComplete(string e)
		{
			if (e == "ShowBattleProgress") {
				// Claimed only while this step has a message on screen.
				if (UIElementInstance) {
					return true;
				}
			}

			if (e == "ShuffleCards") {
				return true;
			}

			if (e == "FixEnemyCardOrder") {
				return true;
			}

            if (e == "ShowWeaknesses")
            {
                return true;
            }

            if (e == "AllowQuitDungeon")
            {
                return true;
            }

			return false;
		}
	}
}
