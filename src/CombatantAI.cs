/*
 * Chooses and plays a card each frame for a computer-controlled combatant. Update waits until the
 * combatant's performer is idle and the game manager reports it ready. It then has
 * ComputeCardScores refresh the CardScores cache for the inactive cards under the combatant, picks
 * the card with the highest modified best score, and plays its weighted best action's card on that
 * action's target. Until a tutorial step is completed, the first inactive card is played instead.
 * When no card scores above zero, a random enemy and a random playable card from SelectCard are
 * used. The chosen card's cache entry is dropped and the card is passed to a UseCard handler by
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Onboarding;
using UnityEngine;

public partial class CombatantAI : MonoBehaviour {

	/// <summary>
	/// Runs before Start, so these defaults are in place before the first Update.
	/// </summary>
	void Awake() {
		AutoUseTrait = true;
		AggressionModifier = 0f;
	}

	void Start () {
		Combatant = GetComponent ( typeof( Combatant ) ) as Combatant;

		// Replaces the dictionary from the field initializer, so any scores cached before Start
		// are discarded.
		CardScores = new Dictionary< Card, CardScore >();
	}
	
    public float AggressionModifier { get; set; }

    public bool AutoUseTrait { get; set; }

	void Update () {
		// With no card in play, the hand is topped up every frame before any other check.
		if ( Combatant.CardInPlay == null ) {
			Combatant.RefillHand();
		}
        
        if( Combatant == null ) {
            Combatant = GetComponent(typeof(Combatant)) as Combatant;
            Debug.LogError($"AI with null Combatant {this} {Combatant} [{DungeonFlow.Instance.GameMode}]");
        }

        if( Combatant != null && Combatant.Performer == null ) {
            Debug.LogError($"AI with null Performer {this} {Combatant} [{DungeonFlow.Instance.GameMode}]");
        }
        // No decision is made while the performer is still carrying out an action; the next frame
        // tries again.
        if ( Combatant.Performer && Combatant.Performer.IsPerformingAction() ) {
            return;
        }

        // Defers to any levelled ally-death play-card ability that already has a target, so the AI
        // does not pick a card of its own while that play is pending.
        var playCardsOnAllyDeath = Combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
        foreach(var playcard in playCardsOnAllyDeath) {
            if(playcard.Ability != null && playcard.Ability.Level >= 0 && playcard.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead && playcard.target != null) {
                return;
            }
        }
        
        if ( !Singleton< GameFlow >.Instance.DebugActions && Game.Instance.GameManager.IsCombatantReadyToPlayCard( Combatant, true ) ) {
            Card cardToUse = null;

            bool bScoring = true;
            if ( bScoring ) {
                ComputeCardScores();

                // Until the onboarding step is completed, the first inactive card in child order
                // is played, which gives a fixed card order regardless of scores.
                if ( !Singleton< OnboardingManager >.Instance.HasCompleted( "FixEnemyCardOrder" ) ) {
                    List< Card > cardsFiltered = Combatant.GetComponentsInChildren< Card >().ToList();
                    cardsFiltered.RemoveAll( x => x.CurrentState != Card.ECardState.Inactive );

                    if ( cardsFiltered.Count > 0 ) {
                        cardToUse = cardsFiltered[ 0 ];
                    }
                } else {
                    // Debug aid that writes each card's score breakdown into the combatant's UI
                    // text.
                    if ( Combatant.UI && Singleton< GameFlow >.Instance.DebugAIScoring ) {
                        Combatant.UI.AIInfo.text = GetCardScoreInfo();
                    }

                    // ScaleScore returns its input, so fAccum is the plain sum of modified best
                    // scores; here it only decides whether any card is worth playing.
                    float fAccum = 0f;
                    foreach ( CardScore cScore in CardScores.Values ) {
                        fAccum += ScaleScore( cScore.GetModifiedBestScore() );
                    }

                    if ( fAccum > 0f ) {
                        bool bBest = true;
                        CardScore cardScoreToPlay = null;

                        if ( bBest ) {
                            // Only a strictly higher score replaces the candidate, so ties keep
                            // the earlier entry in dictionary order; for scores 0.4, 0.9, 0.9 the
                            // second card wins.
                            float fValue = -1f;
                            foreach ( CardScore cScore in CardScores.Values ) {
                                if ( cScore.GetModifiedBestScore() > fValue ) {
                                    cardScoreToPlay = cScore;
                                    fValue = cScore.GetModifiedBestScore();
                                }
                            }
                        } else {
                            float fRand = fAccum * UnityEngine.Random.value;
                            foreach ( CardScore cScore in CardScores.Values ) {
                                if ( cScore.GetModifiedBestScore() > 0f ) {
                                    fRand -= ScaleScore( cScore.GetModifiedBestScore() );
                                    if ( fRand <= 0.00001f ) {
                                        cardScoreToPlay = cScore;
                                        break;
                                    }
                                }
                            }
                        }

                        if ( cardScoreToPlay != null ) {
                            // The chosen card score supplies both the card and its target through
                            // its weighted best action.
                            AIAction aI = cardScoreToPlay.GetWeightedBestAction();
                            if ( aI != null ) {
                                Combatant.TargetCombatant = aI.Target;

                                cardToUse = aI.Card;
                            } else {
                                Debug.LogError( "Thing with best score has no action!" );
                            }
                        }

                        // Fallback when the best card yields no card: a random enemy becomes the
                        // target and SelectCard picks a random playable card.
                        if ( cardToUse == null ) {
                            Debug.LogError( Combatant + " AI failed to select a card" );
                            List< Combatant > enemies = Game.Instance.GetEnemies( Combatant.Faction );
                            if ( enemies.Count > 0 ) {
                                Combatant.TargetCombatant = enemies[ UnityEngine.Random.Range( 0, enemies.Count ) ];
                            }
                            cardToUse = SelectCard();
                        }

                    } else {
                        // No card scored above zero, so the same fallback of a random enemy and a
                        // random card is used.
                        List< Combatant > enemies = Game.Instance.GetEnemies( Combatant.Faction );
                        if ( enemies.Count > 0 ) {
                            Combatant.TargetCombatant = enemies[ UnityEngine.Random.Range( 0, enemies.Count ) ];
                        }
                        cardToUse = SelectCard();
                    }
                }
            } else {
                List<Combatant> enemies = Game.Instance.GetEnemies(Combatant.Faction);
                if (enemies.Count > 0) {
                    Combatant.TargetCombatant = enemies[UnityEngine.Random.Range(0, enemies.Count)];
                }

                cardToUse = SelectCard();
            }
            
            if ( cardToUse ) {
                // Drops the played card's cache entry, so its score is rebuilt from scratch the
                // next time the card is inactive.
                CardScores.Remove( cardToUse );

                // Only when no target is set yet, a random candidate from the card's primary
                // targeting effect is used.
                if ( Combatant.TargetCombatant == null ) {
                    Targeting primaryTargeting = cardToUse.GetPrimaryEffect();

                    if ( primaryTargeting ) {
                        List< Combatant > CombatantTargets = primaryTargeting.GetPotentialCombatantTargets( Combatant );
                        if ( CombatantTargets.Count > 0 ) {
                            Combatant.TargetCombatant = CombatantTargets[ UnityEngine.Random.Range( 0, CombatantTargets.Count ) ];
                        }
                    }
                }

                // Unity's SendMessage calls a UseCard method on each component of this GameObject
                // that defines one.
                SendMessage( "UseCard", cardToUse );
            }
        } else {
			ThinkingTime = 0f;
		}
	}

    /// <summary>
    /// Hook applied to scores before they are summed; it returns the score unchanged.
    /// </summary>
    public static float ScaleScore( float score ) {
        return score;
    }

    Card SelectCard( Card c ) {
        List< Card > allCards = Combatant.GetComponentsInChildren< Card >().ToList();
        foreach ( Card card in allCards ) {
            if ( c.Id == card.Id ) {
                return card;
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps CardScores in step with the inactive cards. It first drops entries whose card has left
    /// the inactive state, then creates a CardScore for each newly inactive child card and
    /// recomputes the score of every inactive card. Entries persist across calls for cards that
    /// stay inactive.
    /// </summary>
    public void ComputeCardScores() {
        
        List< Card > scoreCleanup = new List< Card >();
        foreach ( KeyValuePair< Card, CardScore > pair in CardScores ) {
            if ( pair.Key == null ) {
                scoreCleanup.Add( pair.Key );
            }
            if ( pair.Key.CurrentState != Card.ECardState.Inactive ) {
                scoreCleanup.Add( pair.Key );
            }
        }
        foreach ( Card missingCard in scoreCleanup ) {
            CardScores.Remove( missingCard );
        }
        
        var allCards = Combatant.GetComponentsInChildren<Card>().ToList();
        allCards.RemoveAll(x => x.CurrentState != Card.ECardState.Inactive);

        for ( int iCard = 0; iCard < allCards.Count; ++iCard ) {
            Card card = allCards[ iCard ];

            if( !CardScores.ContainsKey( card ) ) {
                CardScore v = new CardScore( this, card );
                
                CardScores.Add( card ,v);
            }

            CardScores[card].ComputeScore();
        }
        
        // Only Tactic cards are normalized. Non-limit-break Tactic best scores are divided by the
        // highest among them, so the top one becomes 1; for example, best scores 4 and 2 become 1
        // and 0.5. Nothing changes if that highest score is not above zero.
        for ( int iCardType = 0; iCardType < ( int )Card.ECardType.NumCardTypes; iCardType++ ) {
            Card.ECardType cardType = ( Card.ECardType )iCardType;
            if ( cardType == Card.ECardType.Tactic ) {
                float fBest = 0f;
                for ( int iCard = 0; iCard < allCards.Count; ++iCard ) {
                    Card card = allCards[ iCard ];
                    if ( card.LimitBreak == false ) {
                        if ( card.CardType == cardType ) {
                            if ( CardScores.ContainsKey( card ) ) {
                                if ( CardScores[ card ].BestScore > fBest ) {
                                    fBest = CardScores[ card ].BestScore;
                                }
                            }
                        }
                    }
                }
                if ( fBest > 0f ) {
                    float fFactor = 1f / fBest;
                    for ( int iCard = 0; iCard < allCards.Count; ++iCard ) {
                        Card card = allCards[ iCard ];
                        if ( card.LimitBreak == false ) {
                            if ( card.CardType == cardType ) {
                                if ( CardScores.ContainsKey( card ) ) {
                                    CardScores[ card ].BestScore *= fFactor;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds one AIAction for each combatant rated by a card's effect score, skipping cards whose
    /// overall Score is not above zero.
    /// </summary>
    public List< AIAction > GatherScores() {
        List< AIAction > actionScores = new List< AIAction >();

        foreach ( CardScore cScore in CardScores.Values ) {
            foreach ( CombatantScore cBScore in cScore.EffectScore.CombatantScores ) {
                if ( cScore.Score > 0f ) {
                    actionScores.Add( new AIAction( cScore.Card, cBScore.Combatant, cScore.Score, cBScore.Score ) );
                }
            }
        }
        
        return actionScores;
    }

    /// <summary>
    /// Picks at random among inactive child cards that are fully charged or have no Charge, and
    /// that carry no DisableCard; returns null when none qualify.
    /// </summary>
    public Card SelectCard() {
        var cards = Combatant.GetComponentsInChildren<Card>().ToList();

        cards = cards.FindAll( x => ( x.GetComponent< Charge >() == null || x.GetComponent< Charge >().Value >= 1f ) && x.GetComponentInChildren<DisableCard>() == null && x.CurrentState == Card.ECardState.Inactive );

        if ( cards.Count > 0 ) {
            // fRand lies between zero and the card count; subtracting one per card stops at the
            // card whose slot contains it. Example: three cards and a random value of 0.5 give
            // 1.5, which falls to 0.5 and then to -0.5, selecting the second card.
            float fRand = UnityEngine.Random.value * cards.Count;

            Card ret = null;
            foreach ( Card c in cards ) {
                fRand--;
                if ( fRand <= 0f ) {
                    ret = c;
                    break;
                }
            }

            return ret;
        }
        
        return null;
    }

    /// <summary>
    /// Joins each card score's info with a blank line between entries, for the debug UI text.
    /// </summary>
    public string GetCardScoreInfo() {
        string ret = string.Empty;
        foreach ( CardScore cardScore in CardScores.Values ) {
            ret += cardScore.GetInfo() + "\n\n";
        }

        return ret;
    }

    /// <summary>
    /// Set in Start from the component on the same GameObject, and looked up again in Update if it
    /// is missing.
    /// </summary>
    public Combatant Combatant { get; private set; }

    /// <summary>The AI's opinion of each card in its hand.</summary>
    private Dictionary< Card, CardScore > CardScores = new Dictionary< Card, CardScore >();

    /// <summary>Seconds spent thinking about the current pick.</summary>
    private float ThinkingTime;
}
