/*
 * Renders one combatant as a clickable list row: SetCombatant binds the combatant, its index and
 * the owning ActionDebuggerCharacter, and every frame the row hides itself unless it matches the
 * owner's filter text.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public partial class ActionDebuggerCharacterListItem : MonoBehaviour {

	public int combatantIndex {get; set;}
	public Combatant combatant {get; set;}
	public ActionDebuggerCharacter character { get; set; }

	void Awake() {
		layout = GetComponent<LayoutElement>();
		canvas = GetComponent<CanvasGroup>();
		// Read before any filtering runs, so the shown height survives later collapses to zero.
		DefaultHeight = layout.preferredHeight;
		bg.color = unselectedColor;
	}

	void Update() {
		if ( character ) {
			// Case-insensitive match against the row label or the localised title, and an empty
			// filter shows every row. Hiding sets height and alpha to zero instead of deactivating
			// the object, so Update keeps running and the row can reappear.
			if ( character.CombatantFilterText.text == string.Empty ||
				title.text.ToLower().Contains(character.CombatantFilterText.text.ToLower()) ||
				combatant.Title.Localise().ToLower().Contains(character.CombatantFilterText.text.ToLower()) ) {
				layout.preferredHeight = DefaultHeight;
				canvas.alpha = 1.0f;
			} else {
				layout.preferredHeight = 0;
				canvas.alpha = 0.0f;
			}
		}
	}

	public void SetCombatant(int i, Combatant c, ActionDebuggerCharacter adc) {
		combatantIndex = i;
		combatant = c;
		character = adc;
		title.text = c.Title.Localise();
		title.text = c.name;
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener( delegate {
			character.SelectCharacter(combatantIndex);
		});
	}


	void baz() {
		character.SelectCharacter(combatantIndex);
	}


	public Text title;

	public Button button;

	/// <summary>The row's background, tinted unselectedColor.</summary>
	public Image bg;

	public Color unselectedColor = Color.white;

	private LayoutElement layout;

	private CanvasGroup canvas;

	/// <summary>The row's preferred height when shown.</summary>
	private float DefaultHeight;
}
