using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The AI's opinion of one card in its hand: whether it can be played, how useful its effects
/// are and at whom it is best aimed. The AI plays the card with the best score.
/// </summary>
public class CardScore
{
	public Card Card { get; private set; }

	/// <summary>The card's score against each of its possible targets.</summary>
	public EffectScore EffectScore { get; private set; }

	/// <summary>The card's raw score: 0 when it can't be played now.</summary>
	public float Score { get; private set; }

	/// <summary>The score used to choose between cards; the AI may scale it among cards of a type.</summary>
	public float BestScore { get; set; }

	private readonly CombatantAI ai;

	public CardScore(CombatantAI ai, Card card)
	{
		this.ai = ai;
		Card = card;
	}

	public void ComputeScore()
	{
		Score = 0f;
		EffectScore = new EffectScore(Card, ai.Combatant);

		if (CanBePlayed())
		{
			Score = EffectScore.BestScore;
		}

		BestScore = Score;
	}

	private bool CanBePlayed()
	{
		if (Card == null || Card.CurrentState != Card.ECardState.Inactive || Card.IsDisabled())
		{
			return false;
		}

		Charge charge = Card.GetComponent<Charge>();
		if (charge && charge.Value < 1f)
		{
			return false;
		}

		// The limit break is only played by the AI when it may use the hero's trait.
		if (Card.LimitBreak && !ai.AutoUseTrait)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// BestScore shifted by the AI's aggression: a positive aggression favours attacks, a negative
	/// one everything else. Never below 0.
	/// </summary>
	public float GetModifiedBestScore()
	{
		float aggression = Mathf.Clamp(ai.AggressionModifier, -1f, 1f);
		float factor = Card && Card.CardType == Card.ECardType.Attack ? 1f + aggression : 1f - aggression;
		return Mathf.Max(0f, BestScore * factor);
	}

	/// <summary>
	/// A target picked at random in proportion to how good the card is against each; null when the
	/// card has nobody to be played at.
	/// </summary>
	public AIAction GetWeightedBestAction()
	{
		if (EffectScore == null || EffectScore.CombatantScores.Count == 0)
		{
			return null;
		}

		float total = 0f;
		foreach (CombatantScore score in EffectScore.CombatantScores)
		{
			total += Mathf.Max(0f, score.Score);
		}

		CombatantScore chosen = EffectScore.CombatantScores[0];
		if (total > 0f)
		{
			float roll = Random.value * total;
			foreach (CombatantScore score in EffectScore.CombatantScores)
			{
				roll -= Mathf.Max(0f, score.Score);
				if (roll <= 0.00001f)
				{
					chosen = score;
					break;
				}
			}
		}

		return new AIAction(Card, chosen.Combatant, Score, chosen.Score);
	}

	/// <summary>The scores as text, for the AI debug display.</summary>
	public string GetInfo()
	{
		string info = string.Format("{0}: {1:0.00} (best {2:0.00}, modified {3:0.00})", Card ? Card.Title : "(none)", Score, BestScore, GetModifiedBestScore());
		if (EffectScore != null)
		{
			foreach (CombatantScore score in EffectScore.CombatantScores)
			{
				info += string.Format("\n  {0}: {1:0.00}", score.Combatant ? score.Combatant.name : "(none)", score.Score);
			}
		}
		return info;
	}
}
