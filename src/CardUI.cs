/*
 * Slides the card panel on screen while the game manager says cards should be shown and off screen
 * otherwise, and shows one or two hero entries, highlighting the hero whose turn it is. Initialise
 * must run first with the team's combatants: it picks the one- or two-hero layout and binds each
 * HeroEntry. Update then polls the game manager and the player team every frame. While heroes
 * auto-play, SelectedAI chooses which AI the toggle and slider edit. Those edits are saved to
 * PlayerPrefs under a key built from the game mode and the hero's slot, and LoadAISettings reads
 * them back during Initialise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class CardUI : MonoBehaviour
{
	private void Start()
	{
		// Clearing the listeners first means the button runs only SwitchHero, even if listeners
		// were added earlier.
		SwitchHeroButton.onClick.RemoveAllListeners();
		SwitchHeroButton.onClick.AddListener(delegate()
		{
			this.SwitchHero();
		});
		this.SwitchHeroButtonDesaturate = this.SwitchHeroButton.GetComponent<UIDesaturate>();
		// The panel starts off screen, so the first frames slide it in rather than popping it into
		// place.
		base.transform.localPosition = this.OffscreenPos;
		this.AIControls.SetActive(false);
	}

	private void Update()
	{
		Vector3 target = Game.Instance.GameManager.ShouldShowCards() ? Vector3.zero : this.OffscreenPos;
		// This lerp uses unscaled time, so the slide keeps moving while game time is paused. It
		// closes a fixed fraction of the remaining gap each frame: at 60 fps that is 10/60, about
		// a sixth.
		base.transform.localPosition = Vector3.Lerp(base.transform.localPosition, target, Time.unscaledDeltaTime * 10f);

		// The single-hero path returns early. It never touches the board material, and it changes
		// the switch button only when auto-play is on.
		if (this.SinglePlayer)
		{
			this.UpdateHero(this.SingleHeroUI);
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
			{
				this.AIControls.SetActive(true);
				this.SetSwitchButtonEnabled(false);
			}
			return;
		}

		// This picks an AI when auto-play starts after Initialise. The loop does not break, so
		// when both slots have an AI, slot 1 wins.
		if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0 && this.SelectedAI == null && !this.SinglePlayer)
		{
			for (int i = 0; i < this.TwoHeroUI.Length; i++)
			{
				if (this.TwoHeroUI[i].AI != null)
				{
					this.SelectedAI = this.TwoHeroUI[i].AI;
					this.AutoUseTrait.isOn = this.SelectedAI.AutoUseTrait;
					this.AgressionSlider.value = this.SelectedAI.AggressionModifier;
				}
			}
		}

		foreach (HeroEntry hero in this.TwoHeroUI)
		{
			this.UpdateHero(hero);
		}

		// SwitchHero can only swap between two AIs, so the button is enabled only when both slots
		// hold one.
		if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
		{
			this.AIControls.SetActive(true);
			int aiCount = 0;
			if (!this.SinglePlayer)
			{
				for (int i = 0; i < this.TwoHeroUI.Length; i++)
				{
					if (this.TwoHeroUI[i].AI != null)
					{
						aiCount++;
					}
				}
			}
			this.SetSwitchButtonEnabled(aiCount > 1);
		}
		else
		{
			// The shader check instantiates the desaturating copy once, instead of creating a new
			// material every frame.
			if (Game.Instance.GameManager.IsFactionReadyToPlayCard(0))
			{
				this.BoardContainer.material = null;
			}
			else if (this.BoardContainer.material.shader != Globals.UIDesaturationMaterial.shader)
			{
				this.BoardContainer.material = UnityEngine.Object.Instantiate<Material>(Globals.UIDesaturationMaterial);
			}
			this.SetSwitchButtonEnabled(Game.Instance.GameManager.GetNumberOfCombatantsReadyToPlayCards(0) > 1);
		}
	}

	/// <summary>
	/// The button is greyed out as well as disabled, so its look matches whether it responds.
	/// </summary>
	private void SetSwitchButtonEnabled(bool enabled)
	{
		this.SwitchHeroButton.interactable = enabled;
		this.SwitchHeroButtonDesaturate.SetDesaturation(enabled ? 0f : 1f);
	}

	/// <summary>
	/// In auto-play the active hero is the one whose AI is selected; otherwise it is whichever hero
	/// the game manager reports ready. The active hero's archetype board is also shown on the
	/// panel.
	/// </summary>
	private void UpdateHero(HeroEntry hero)
	{
		bool isActive = false;
		if (hero.Combatant)
		{
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
			{
				isActive = this.SelectedAI != null && this.SelectedAI == hero.AI;
			}
			else
			{
				isActive = Game.Instance.GameManager.IsCombatantReadyToPlayCard(hero.Combatant, false);
			}
			if (isActive)
			{
				this.BoardContainer.sprite = hero.Combatant.Archetype.archetypeBoard;
			}
		}
		hero.Update(isActive);
		// An ActivationAmount of 0 gives full grey, and 1 gives full colour.
		hero.Saturation.SetDesaturation(Mathf.Lerp(1f, 0f, hero.ActivationAmount));
		float eased = UIPop.BackEaseInOut(hero.ActivationAmount);
		// Back easing overshoots past 0..1, and the unclamped lerp lets the scale briefly pass 1
		// or drop under 0.8 for a springy pop.
		hero.Container.localScale = UIPop.LerpWithoutClamp(Vector3.one * 0.8f, Vector3.one, eased);
		Transform parent = hero.Container.transform.parent;
		// Past halfway, the entry moves to the last sibling so it draws on top. Checking the last
		// child first avoids reordering the hierarchy every frame.
		if (hero.ActivationAmount > 0.5f && parent.GetChild(parent.childCount - 1) != hero.Container)
		{
			hero.Container.SetAsLastSibling();
		}
	}

	/// <summary>
	/// Only one or two combatants are supported; any other count just logs an error and leaves the
	/// state as it was. Each slot with an AI loads its saved settings using its slot index, the
	/// same index GetPrefsKey later uses to save them.
	/// </summary>
	public void Initialise(List<Combatant> combatants)
	{
		if (combatants.Count == 1)
		{
			this.SinglePlayer = true;
			this.SingleHeroElemets.SetActive(true);
			this.TwoHeroElemets.SetActive(false);
			this.SingleHeroUI.Init(combatants[0]);
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0 && this.SingleHeroUI.AI != null)
			{
				this.SelectedAI = this.SingleHeroUI.AI;
				this.LoadAISettings(this.SelectedAI, 0);
				this.AutoUseTrait.isOn = this.SelectedAI.AutoUseTrait;
				this.AgressionSlider.value = this.SelectedAI.AggressionModifier;
			}
		}
		else if (combatants.Count == 2)
		{
			this.SinglePlayer = false;
			this.SingleHeroElemets.SetActive(false);
			this.TwoHeroElemets.SetActive(true);
			this.TwoHeroUI[0].Init(combatants[0]);
			this.TwoHeroUI[1].Init(combatants[1]);
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
			{
				this.SelectedAI = null;
				for (int i = 0; i < this.TwoHeroUI.Length; i++)
				{
					if (this.SelectedAI == null && this.TwoHeroUI[i].AI != null)
					{
						this.SelectedAI = this.TwoHeroUI[i].AI;
					}
					if (this.TwoHeroUI[i].AI)
					{
						this.LoadAISettings(this.TwoHeroUI[i].AI, i);
					}
				}
				if (this.SelectedAI != null)
				{
					this.AutoUseTrait.isOn = this.SelectedAI.AutoUseTrait;
					this.AgressionSlider.value = this.SelectedAI.AggressionModifier;
				}
			}
		}
		else
		{
			Debug.LogError("Initialising card UI with unsupported number of combatants: " + combatants.Count);
		}
	}

	private void LoadAISettings(CombatantAI ai, int index)
	{
		// The key is the game mode's name followed by the slot index. If a key is missing, the AI
		// keeps its current value.
		string key = string.Format("{0}{1}", Singleton<DungeonFlow>.Instance.GameMode.ToString(), index);
		if (PlayerPrefs.HasKey("AutoUseTrait" + key))
		{
			ai.AutoUseTrait = PlayerPrefs.GetInt("AutoUseTrait" + key) != 0;
		}
		if (PlayerPrefs.HasKey("AggressionModifier" + key))
		{
			ai.AggressionModifier = PlayerPrefs.GetFloat("AggressionModifier" + key);
		}
	}

	/// <summary>
	/// The key uses the slot holding this AI. It falls back to 0 in single mode or when the AI is
	/// in no slot, which matches the index LoadAISettings used.
	/// </summary>
	private string GetPrefsKey(CombatantAI ai)
	{
		int index = 0;
		if (!this.SinglePlayer)
		{
			for (int i = 0; i < this.TwoHeroUI.Length; i++)
			{
				if (this.TwoHeroUI[i].AI == ai)
				{
					index = i;
					break;
				}
			}
		}
		return string.Format("{0}{1}", Singleton<DungeonFlow>.Instance.GameMode.ToString(), index);
	}

	public void OnTogggleAutoUseTrait()
	{
		if (this.SelectedAI != null)
		{
			this.SelectedAI.AutoUseTrait = this.AutoUseTrait.isOn;
			// Each change is written and saved at once, so it survives until the next Initialise
			// loads it.
			PlayerPrefs.SetInt("AutoUseTrait" + this.GetPrefsKey(this.SelectedAI), this.AutoUseTrait.isOn ? 1 : 0);
			PlayerPrefs.Save();
		}
	}

	public void OnChangeAgression()
	{
		if (this.SelectedAI != null)
		{
			this.SelectedAI.AggressionModifier = this.AgressionSlider.value;
			PlayerPrefs.SetFloat("AggressionModifier" + this.GetPrefsKey(this.SelectedAI), this.AgressionSlider.value);
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// In auto-play with two slots, this swaps SelectedAI to the other slot. If that slot has no
	/// AI, SelectedAI becomes null and the controls stop editing anything. Single-hero auto-play
	/// does nothing. Without auto-play, it asks the team to cycle its active member order, but only
	/// when more than one combatant of faction 0 is ready.
	/// </summary>
	public void SwitchHero()
	{
		if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
		{
			if (!this.SinglePlayer && this.SelectedAI != null)
			{
				if (this.SelectedAI == this.TwoHeroUI[0].AI)
				{
					this.SelectedAI = this.TwoHeroUI[1].AI;
				}
				else if (this.SelectedAI == this.TwoHeroUI[1].AI)
				{
					this.SelectedAI = this.TwoHeroUI[0].AI;
				}
				else
				{
					this.SelectedAI = null;
				}
				if (this.SelectedAI != null)
				{
					this.AutoUseTrait.isOn = this.SelectedAI.AutoUseTrait;
					this.AgressionSlider.value = this.SelectedAI.AggressionModifier;
				}
			}
		}
		else if (Game.Instance.GameManager.GetNumberOfCombatantsReadyToPlayCards(0) > 1 && Singleton<DungeonFlow>.Instance)
		{
			Singleton<DungeonFlow>.Instance.PlayerTeam.CycleActiveMemberOrder();
		}
	}

	private void blo()
	{
		this.SwitchHero();
	}

	[Serializable]
	public partial class HeroEntry
	{
		/// <summary>
		/// The AI is looked up on the combatant's own GameObject and may be null. Archetype visuals
		/// are set only when an archetype exists. A UIDesaturate is added if missing, and the
		/// activation amount is reset so a re-bound entry starts inactive.
		/// </summary>
		public void Init(Combatant c)
		{
			this.Combatant = c;
			this.AI = c.GetComponent<CombatantAI>();
			if (c.Archetype)
			{
				this.Icon.sprite = c.Archetype.archetypeIcon;
				this.Banner.sprite = c.Archetype.achetypeBanner;
				this.Title.text = c.Archetype.archetypeName.Localise();
				this.Title.color = c.Archetype.textColor;
			}
			this.Saturation = this.Container.gameObject.GetComponent<UIDesaturate>();
			if (this.Saturation == null)
			{
				this.Saturation = this.Container.gameObject.AddComponent<UIDesaturate>();
			}
			this.ActivationAmount = 0f;
		}

		/// <summary>
		/// This moves the activation amount at 5 units per second of scaled time, clamped to 0..1.
		/// A full change takes 0.2 s, about 12 frames at 60 fps.
		/// </summary>
		public void Update(bool is_active)
		{
			if (is_active)
			{
				this.ActivationAmount += Time.deltaTime / 0.2f;
			}
			else
			{
				this.ActivationAmount -= Time.deltaTime / 0.2f;
			}
			this.ActivationAmount = Mathf.Clamp01(this.ActivationAmount);
		}

		public Transform Container;

		public Image Icon;

		public Image Banner;

		public Text Title;

		public Combatant Combatant { get; private set; }

		public CombatantAI AI { get; private set; }

		public UIDesaturate Saturation { get; private set; }

		/// <summary>0 while the hero waits, 1 while it is the one to play.</summary>
		public float ActivationAmount { get; private set; }
	}

	/// <summary>Where the panel slides to while no cards are shown.</summary>
	public Vector3 OffscreenPos = new Vector3(0f, -600f, 0f);

	public Image BoardContainer;

	public GameObject SingleHeroElemets;

	public GameObject TwoHeroElemets;

	public HeroEntry SingleHeroUI;

	/// <summary>
	/// SwitchHero reads slots 0 and 1 directly, so this array must hold exactly two entries.
	/// </summary>
	public HeroEntry[] TwoHeroUI = new HeroEntry[2];

	/// <summary>Switches which hero plays (or which AI the controls show).</summary>
	public Button SwitchHeroButton;

	/// <summary>Shown while heroes auto-play: the AI's settings.</summary>
	public GameObject AIControls;

	public Toggle AutoUseTrait;

	public Slider AgressionSlider;

	private UIDesaturate SwitchHeroButtonDesaturate;

	private bool SinglePlayer;

	/// <summary>The auto-playing hero whose settings the AI controls show.</summary>
	private CombatantAI SelectedAI;
}
