using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using System;

// Represents a single hero in the hero collection tray
public partial class HeroCollectionItem : MonoBehaviour
{
	private Archetype _Archetype;

	public Image Icon;
	/// <summary>
	/// A greyed copy of the icon, filled over it to show how long the hero is still away.
	/// </summary>
	public Image IconDesat;
	public Image ElementIcon;
	public TextMeshProUGUI HeroLevel;
	public Image LevelBar;
	public GameObject levelGroup;
	public GameObject levelBarParent;
	public GameObject healthBarParent;
	public Image healthBar;
	/// <summary>
	/// Shows "level/cap" rather than the level alone.
	/// </summary>
	public bool showMaxLevel;
	public UIShowHide LevelUp;
	public GameObject alertBadge;
	public Image rating;
	public Sprite ratingHigh;
	public Sprite ratingLow;
	public GameObject CooldownObjects;
	public TextMeshProUGUI CooldownLabel;
	public UIDesaturate Desaturate;

	private float PreviousLevel;

	/// <summary>
	/// Assigning null leaves the icons unchanged and skips Refresh.
	/// </summary>
	public Archetype Archetype
	{
		get { return _Archetype; }
		set
		{
			// Store the archetype
			_Archetype = value;

			// Assign the archetype icon
			if (_Archetype) {
				Icon.sprite = _Archetype.archetypeIcon;
				if (IconDesat) {
					IconDesat.sprite = _Archetype.archetypeIcon;
				}

				if (_Archetype.elements.Count > 0) {
					Card.ECardElement element = _Archetype.elements[0];
					// For None the element icon keeps the sprite it already had.
					if (element != Card.ECardElement.None) {
						ElementIcon.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
					}
				}

				// Assign the archetype level indicator
				Refresh();
			}
		}
	}
	
	public void Refresh()
	{
		// Assign the archetype level indicator
		if (HeroLevel && LevelBar) {

			if(showMaxLevel) {
				// Levels are shown one higher than stored. Level 4 with a cap of 9 reads "5/10".
				HeroLevel.text = string.Format("{0} {1}/{2}", "CM_LEVEL".Localise(), _Archetype.Level + 1, Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1);
			} else {
				HeroLevel.text = (_Archetype.Level + 1).ToString();
			}

			// Progress towards the next level. For example, 30 of 120 experience fills a quarter
			// of the bar.
			float frac = (float)_Archetype.Experience / (float)_Archetype.GetExperienceToNextLevel(_Archetype.Level);
			LevelBar.fillAmount = frac;
			if (alertBadge) {
				// Items given no activator, such as heroes outside the party, never show the
				// alert.
				if (alertActivator != null) {
					alertBadge.SetActive(alertActivator());
				} else {
					alertBadge.SetActive(false);
				}
			}
		}		
	}
	
	public void RateAgainstElements(List<Card.ECardElement> elements)
	{
		int r = 0;
		if (Archetype) {
			r = Archetype.RateAgainstElements(elements);
		}
		
		// Reveal the rating
		rating.gameObject.SetActive(true);
		// Positive shows the high icon and negative the low one. Zero, or no archetype, hides the
		// rating.
		if (r > 0)
			rating.sprite = ratingHigh;
		else if (r < 0)
			rating.sprite = ratingLow;
		else
			rating.gameObject.SetActive(false);
	}
	
	public void AnimateLevelUp(float from, float to, float time, float delay)
	{
		// Set before the first update so the starting value is not counted as a level-up.
		PreviousLevel = from;
		// Set to the starting state
		UpdateLevel(from);
		// Animate the level number
		iTween.ValueTo (
			gameObject,
			iTween.Hash(
				"from", from,
				"to", to,
				"easetype", iTween.EaseType.easeOutQuad,
				"time", time,
				"delay", delay,
				"onupdate", "UpdateLevel"
			)
		);
	}
	
	private void UpdateLevel(float new_level)
	{
		// Get integer and fractional parts
		int integer = (int)Mathf.Floor(new_level);
		float fraction = new_level - integer;


		// Values past the cap plus one are held at that level with a full bar. With a cap of 9,
		// 10.7 shows 10. The capped message is queued only while the level-up banner is hidden.
		if (integer > Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1) {
			fraction = 1.0f;
			integer = Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1;
			if (LevelUp.GetState() == UIShowHide.EState.Hidden) {
					this.Invoke("DisplayLevelCapped", 0.1f);
			}
		}

		// Set labels accordingly
		HeroLevel.text = integer.ToString();
		LevelBar.fillAmount = fraction;
		
		// Check if the level has increased
		if (integer > (int)Mathf.Floor(PreviousLevel)) {
			LevelUp.GetComponentInChildren<TextMeshProUGUI>().text = "LEVEL_UP".Localise();
			LevelUp.Show();
			this.Invoke("HideLevelUp", 2f);
		}
		PreviousLevel = new_level;
	}

	private void DisplayLevelCapped() {
		TextMeshProUGUI text = LevelUp.GetComponentInChildren<TextMeshProUGUI>();
		if (text) {
			text.text = "LEVEL_CAPPED".Localise();
		}
		LevelUp.Show();
		this.Invoke("HideLevelUp", 2f);
	}
	
	private void HideLevelUp()
	{
		LevelUp.Hide();
	}

	public void HideLevelBar() {
		if(levelBarParent != null) {
			levelBarParent.SetActive (false);
		} else if(LevelBar != null) {
			// Without an assigned parent, the bar's own parent object is hidden.
			LevelBar.transform.parent.gameObject.SetActive (false);
		}
	}

	public void HideLevelBarAndLevelAndDesaturate() {
		if(levelGroup != null) {
			levelGroup.SetActive(false);
		}
		if(Desaturate == null) {
			// A desaturator is added on first use if the item has none.
			Desaturate = gameObject.AddComponent<UIDesaturate>();
		}
		Desaturate.SetDesaturation (1.0f);
	}

	// Utility function to hide all elements of the panel that might look ugly
	public void HideEverything() {
		// Only the children are hidden; the item itself stays active.
		for(int i = 0; i < transform.childCount; ++i) {
			Transform child = transform.GetChild(i);
			child.gameObject.SetActive(false);
		}
	}
	
	void Start()
	{
	}
	
	void Update()
	{
	}

	public System.Func<bool> alertActivator;
}
