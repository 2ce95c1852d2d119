/*
 * Runs the tavern screen through a StateMachine whose states include "Inactive", "HireScreen" and
 * "UpgradeScreen". The Open methods set ShowParty, pick an archetype (unless an onboarding
 * restriction forces one or leaves the tavern empty) and hand it to SelectArchetype, which sends
 * the state event. OnStateMachineStateChange rebuilds the hero board only when entering from
 * "Inactive", but rebuilds the hire or train dialog and its ability list on every entry into
 * either screen. Each frame the ActivationController shows or hides content and ui from the
 * current state, and Refresh re-reads the spawned items whenever the gold conversion panel closes.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

// Manages the tavern: the UI for training new heroes and upgrading ones already trained
public partial class TavernUI : Singleton<TavernUI>
{
	/// <summary>
	/// Fetched in Awake from the same GameObject; the activation callbacks and every Open method
	/// depend on it.
	/// </summary>
	public StateMachine SM { get; private set; }

	/// <summary>
	/// Built in the constructor so that it already exists when Start registers its callbacks.
	/// </summary>
	private ActivationController activation;

	/// <summary>
	/// The hero chosen on the board; ShowParty is set when the board lists the player's own
	/// heroes rather than the ones for hire.
	/// </summary>
	private Archetype Archetype { get; set; }
	private bool ShowParty { get; set; }
	/// <summary>
	/// The GoldConversion open state seen on the previous frame; Update compares against it to find
	/// the frame the panel closes.
	/// </summary>
	private bool goldConversionWasOpen;

	public GameObject ui;
	public GameObject heroBoard;
	public GameObject archetypesList;
	public GameObject archetypeItemPrefab;
	/// <summary>
	/// Holds the hire or train dialog of the chosen hero and its abilities.
	/// </summary>
	public RectTransform content;
	public GameObject hireHeroPrefab;
	public GameObject trainHeroPrefab;
	public GameObject abilityElementPrefab;
	public TextMeshProUGUI title;
	public TextMeshProUGUI statusText;
	public Button backButton;
	public Button dimmerButton;

	public TavernUI()
	{
		activation = new ActivationController();
	}

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
	}
	
	override protected bool Persistent
	{
		get
		{
			return false;
		}
	}
	
	private void Start()
	{
		// Add the activation callbacks
		activation.Add(content.gameObject, () =>
		{
			// The dialog area is visible only while one of the two tavern screens is current.
			return SM.CurrentState == "HireScreen" || SM.CurrentState == "UpgradeScreen";
		}, false);
		activation.Add(ui, () =>
		{
			// The whole tavern UI stays visible in any state except "Inactive", but gives way
			// while the card opening UI is active.
			return SM.CurrentState != "Inactive" && !CardOpeningUI.IsActive();
		}, true);
	}

	private void Update()
	{
		// Re-evaluates the registered callbacks every frame, so visibility follows state changes
		// and CardOpeningUI.
		activation.Update();
		
		bool is_gold_conversion_open = Singleton<GoldConversion>.Instance.IsOpen();
		// Edge detection: open last frame and closed now triggers a single Refresh, for example
		// after currency was converted.
		if (goldConversionWasOpen && !is_gold_conversion_open) {
			Refresh();
		}
		goldConversionWasOpen = is_gold_conversion_open;
	}

	/// <summary>
	/// Updates only the board items; Refresh also updates the dialog and ability elements in
	/// content.
	/// </summary>
	public void RefreshHeroes()
	{
		foreach (Transform child in archetypesList.transform) {
			HeroCollectionItem hero_item = child.GetComponentInChildren<HeroCollectionItem>();
			if (hero_item) {
				hero_item.Refresh();
			}
		}
	}
	
	// Refreshes the UI
	public void Refresh()
	{
		foreach (Transform child in archetypesList.transform) {
			HeroCollectionItem hero_item = child.GetComponentInChildren<HeroCollectionItem>();
			if (hero_item) {
				hero_item.Refresh();
			}
		}
		
		// Content holds the train or hire dialog plus one AbilityUIElement per ability, so each
		// child is checked for both.
		foreach (Transform child in content.transform) {
			TrainArchetypeDialog trainer = child.GetComponentInChildren<TrainArchetypeDialog>();
			if (trainer) {
				trainer.Refresh();
			}
			AbilityUIElement ability = child.GetComponentInChildren<AbilityUIElement>();
			if (ability) {
				ability.Refresh();
			}
		}
	}
	
	public void SelectArchetype(Archetype a)
	{
		// If the player already owns the archetype, upgrade it instead
		Archetype pa = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
		// An owned hero opens the upgrade screen with the player's own instance; otherwise the
		// catalogue archetype opens the hire screen.
		if (pa) {
			Archetype = pa;
			SM.SendEvent("UpgradeScreen");
		} else {
			Archetype = a;
			SM.SendEvent("HireScreen");
		}
	}

	public void OpenUpgradeScreen()
	{
		OpenUpgradeScreen(null);
		
	}

	/// <summary>
	/// ShowParty is set before SelectArchetype so that the state change lists the party rather than
	/// the heroes for hire.
	/// </summary>
	public void OpenUpgradeScreen(Archetype a)
	{
		// Open the UI
		ShowParty = true;
		
		//check if the tavern is restricted and set the approved archetype, then select it
		Onboarding.IOverrideTavernHeroes restriction = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
		if(restriction != null && restriction.RestrictTavernHeroes(false)) {
			Archetype forced_archetype = restriction.GetAllowedArchetype(false);
			if(forced_archetype) {
				// A forced archetype is used only if it also exists in the ArchetypeManager
				// catalogue; otherwise the normal choice applies.
				Archetype pa = Singleton<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == forced_archetype.Id);
				if(pa) {
					SelectArchetype(forced_archetype);
					return;
				}
			}
		}

		// Default to selecting the base archetype if we don't have one specified
		SelectArchetype(a != null ? a : Singleton<Session>.Instance.Player.Archetypes[0]);
	}
	
	public void OpenHireScreen(Archetype a = null)
	{
		// Open the UI
		ShowParty = false;
		
		Onboarding.IOverrideTavernHeroes restriction = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
		if(restriction != null && restriction.RestrictTavernHeroes(true)) {
			//check if the tavern is restricted and set a new hire
			Archetype forced_archetype = restriction.GetAllowedArchetype(true);
			if(forced_archetype) {
				Archetype pa = Singleton<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == forced_archetype.Id);
				if(pa) {
					SelectArchetype(forced_archetype);
					return;
				}
			}
			
			// A restricted tavern with no usable forced hero still opens the hire screen, but with
			// a null Archetype, which shows the empty-tavern text.
			Archetype = null;
			SM.SendEvent("HireScreen");
		} else {
			// Set to the current archetype if there is one, or another un-owned archetype 
			Archetype t = a != null ? a : Singleton<ArchetypeManager>.Instance.GetAvailableArchetypes().Find(x => {
				return Singleton<Session>.Instance.Player.Archetypes.Find(y => x.Id == y.Id) == null;
			});
			// If a is null and every available archetype is already owned, t is null and no state
			// event is sent.
			if (t != null) {
				SelectArchetype(t);
			}
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Runs first so that visibility matches the new state within the same frame.
		activation.Update();
		if (change.To == "UpgradeScreen" || change.To == "HireScreen") {
			// The board is rebuilt only when the tavern opens from "Inactive"; switching between
			// hire and upgrade keeps the existing board.
			if (change.From == "Inactive") {
				// Fill in data
				if (change.To == "UpgradeScreen") {
					Analytics.OnNavAction("heroes", "main_area", "enter");
				} else if (change.To == "HireScreen") {
					Analytics.OnNavAction("hero_tavern", "main_area", "enter");
				}
				foreach (Transform child in content.transform) {
					// Destroy takes effect at the end of the frame, so removing children inside
					// this loop does not disturb the iteration, and the old items linger until
					// then.
					Destroy(child.gameObject);
				}
				foreach (Transform child in archetypesList.transform) {
					Destroy(child.gameObject);
				}

				Onboarding.IOverrideTavernHeroes restriction = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
				if (change.To == "HireScreen" && restriction != null && restriction.RestrictTavernHeroes(true) && Archetype == null) {
					statusText.gameObject.SetActive(true);
					statusText.text = "TAVERN_EMPTY".Localise();
					heroBoard.SetActive(false);
					content.gameObject.SetActive(false);
					return;
				} 

				List<Archetype> nonPartyArchetypes = new List<Archetype>();
				// Get the list of heroes
				foreach (Archetype a in Singleton<ArchetypeManager>.Instance.archetypes) {
					Archetype pa;
					bool opt;
					// In party mode owned heroes are listed now and unowned ones are collected for
					// a greyed section appended later; in hire mode only unowned, available heroes
					// are listed, using the catalogue entry.
					if (ShowParty) {
						pa = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
						opt = (pa != null);
						title.text = "FE_HEROES".Localise();
						if(!opt) {
							nonPartyArchetypes.Add(a);
						}
					} else {
						pa = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
						opt = (pa == null && Singleton<ArchetypeManager>.Instance.IsArchetypeAvailable(a.Id));
						pa = a;
						title.text = "TAVERN_TITLE".Localise();
					}
					
					if (opt) {
						GameObject go = Instantiate(archetypeItemPrefab);
						HeroCollectionItem item = go.GetComponent<HeroCollectionItem>();
						// The badge lights up if any ability is locked (Level -1), has an unlock
						// level within the hero's level and is affordable, or is below its cap
						// with an affordable upgrade; for example Level 2 with LevelCap 3 and
						// enough material returns true.
						item.alertActivator = () => {
								bool result = false;
								foreach(ArchetypeAbility arche_ability in pa.Abilities) {
									if (arche_ability.Level == -1 && arche_ability.unlockLevel <= arche_ability.Archetype.Level && 
											Singleton<Session>.Instance.Player.GetCraftingMaterial(arche_ability.craftingMaterial) >= arche_ability.unlockMaterialCost) {
										return true;
									}
									if (arche_ability.Level < arche_ability.LevelCap && 
											Singleton<Session>.Instance.Player.GetCraftingMaterial(arche_ability.craftingMaterial) >= arche_ability.GetUpgradeMaterialCost()) {
										return true;
									}
								}
								return result;
							};
						// Setting Archetype runs Refresh, which calls alertActivator, so the
						// activator has to be assigned first.
						item.Archetype = pa;
						go.transform.SetParent(archetypesList.transform, false);
						// Assign the click listener
						Button btn = go.GetComponentInChildren<Button>();
						if (btn) {
							Archetype copy_a = a;
							btn.onClick.AddListener(() => {
								// The catalogue archetype is passed; SelectArchetype resolves the
								// owned copy itself.
								SelectArchetype(copy_a);
							});
						}

						//hide level group if not in the party
						if(!ShowParty)
						{
							// Heroes for hire are not owned, so their level display is hidden.
							item.levelGroup.SetActive(false);
						}
					}
				}

				//show all the archetypes that are not in our party
				if(ShowParty) {
					foreach (Archetype a in nonPartyArchetypes) {
						if(Singleton<ArchetypeManager>.Instance.IsArchetypeAvailable(a.Id)) {
							GameObject go = Instantiate(archetypeItemPrefab);
							HeroCollectionItem item = go.GetComponent<HeroCollectionItem>();
							item.Archetype = a;
							go.transform.SetParent(archetypesList.transform, false);
							// Unowned heroes in the party view are greyed through a UIDesaturate
							// expected on the prefab root.
							go.GetComponent<UIDesaturate> ().SetDesaturation (1.0f);


							item.levelGroup.SetActive(false);


							// Assign the click listener
							Button btn = go.GetComponentInChildren<Button>();
							if (btn) {
								Archetype copy_a = a;
								btn.onClick.AddListener(() => {
									// Clicking a greyed hero shows a message naming it instead of
									// opening a screen.
									MessageBoxManager.Instance.Enqueue(string.Format("TAVERN_HERO_NOT_IN_PARTY".Localise(), copy_a.archetypeName.Localise()), true, new List<MessageBox.ButtonData>()
									{
										new MessageBox.ButtonData(
											"FE_OK".Localise(),
											MessageBox.ButtonData.ButtonType.Generic
										)
									});
								});
							}
						}
					}
				}

				bool hide = false;

				if(restriction != null) {
					// While onboarding restricts the matching screen, the board is hidden so only
					// the forced hero's dialog is shown.
					if(change.To == "HireScreen" && restriction.RestrictTavernHeroes(true)) {
						hide = true;
					} else if(change.To == "UpgradeScreen" && restriction.RestrictTavernHeroes(false)) {
						hide = true;
					}
				}

				if(hide) {
					statusText.gameObject.SetActive(false);
					heroBoard.SetActive(false);
				} else {
					heroBoard.SetActive(true);
					content.gameObject.SetActive(true);
					statusText.gameObject.SetActive(false);	
				}
			}
						

			// Destroy all of the abilities
			foreach (Transform child in content.transform) {
				Destroy(child.gameObject);
			}

			// A hire screen with no archetype shows the empty-tavern text instead of the dialog.
			if (change.To == "HireScreen" && Archetype == null) {
				statusText.gameObject.SetActive(true);
				statusText.text = "TAVERN_EMPTY".Localise();
				heroBoard.SetActive(false);
				content.gameObject.SetActive(false);
				return;
			}

			// Create the train / hire archetype UI element
			GameObject opt_go = null;
			if (change.To == "HireScreen") {
				opt_go = Instantiate(hireHeroPrefab);
				// The requirement list is indexed by the number of owned heroes: a player with 2
				// heroes is checked against entry [2]. When that fame level exceeds the player's,
				// the dialog is greyed out; when the list has no such entry, there is no gate.
				if(Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count
					&& Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel) {

					foreach(UIDesaturate item in opt_go.GetComponentsInChildren<UIDesaturate>()) {
						item.SetDesaturation (1.0f);
					}
				}


			} else {
				opt_go = Instantiate(trainHeroPrefab);
			}
			opt_go.transform.SetParent(content.transform, false);
			bool is_hire = change.To == "HireScreen";
			// Tells the dialog whether it is hiring or training the chosen hero.
			opt_go.GetComponent<TrainArchetypeDialog>().SetArchetype(Archetype, is_hire);
			
			// Fill in the abilities
			List<ArchetypeAbility> abs = is_hire ? Archetype.abilities : Archetype.Abilities;
			foreach (ArchetypeAbility ability in abs) {
				GameObject go = Instantiate(abilityElementPrefab);
				AbilityUIElement aui = go.GetComponent<AbilityUIElement>();
				aui.NoUpgrade = is_hire;
				aui.Ability = ability;
				// Choose a colour for the border based on the archetype element
				aui.BG.color = Singleton<CardManager>.Instance.ElementSprites[(int)Archetype.elements[0]].dungeonInfoColor;
				
				UIDesaturate BGDesat = aui.BG.GetComponent<UIDesaturate>();
				BGDesat.SetDefaultColor(aui.BG, aui.BG.color);
				
				// Applies the same fame gate as the hire dialog, but only outside party mode.
				if (!ShowParty && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count
					&& Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel) {

					foreach(UIDesaturate item in go.GetComponentsInChildren<UIDesaturate>()) {
						item.SetDesaturation (1.0f);
					}
				}


				go.transform.SetParent(content.transform, false);
			}
			if (change.To == "UpgradeScreen") {
				// Notifies onboarding which screen opened, so tutorial steps can advance.
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenPartyScreen");
			} else if (change.To == "HireScreen") {
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenHeroHireScreen");
			}
		}

		if (change.From == "HireScreen" && change.To == "Inactive") {
			// Only leaving the hire screen for "Inactive" notifies the world map; closing the
			// upgrade screen does not.
			Singleton<WorldMap>.Instance.OnTavernTapped();
		}
	}
}
