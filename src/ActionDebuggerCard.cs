using UnityEngine;
using UnityEngine.UI;

/// <summary>One card in an action debugger panel's card list; clicking it picks the card to play and selects the panel's combatant.</summary>
public class ActionDebuggerCard : MonoBehaviour
{
	public Text Title;

	public Button Button;

	public Card Card { get; private set; }

	public void SetCard(Card card, ActionDebuggerCharacter owner)
	{
		Card = card;
		if (Title && card)
		{
			Title.text = card.Title.Localise();
		}

		Button button = Button ? Button : GetComponent<Button>();
		if (button)
		{
			button.onClick.RemoveAllListeners();
			// Picking a card selects its panel's combatant, whose picked card the debugger's buttons play.
			button.onClick.AddListener(() => { ActionDebugger.SelectedCombatant = owner.MyCombatant; owner.SetSelectedCard(card); });
		}
	}
}
