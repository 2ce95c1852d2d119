/*
 * Shows one hero archetype in a tavern dialog, either as a hire offer or as a training upgrade for
 * an owned hero. SetArchetype stores the archetype and the mode, then Refresh rebuilds the banner,
 * colours, class images, health, cost and button label. Refresh also rewires the button to Hire or
 * Train. Hire checks a fame requirement for the next hire, then spends gold and hires, either at
 * once during certain onboarding steps or after a yes/no confirmation. Train checks the level cap,
 * spends gold and sends a "train_archetype" command whose response updates this dialog and other
 * UI.
 */
using System;
using System.Collections.Generic;
using Onboarding;
using UnityEngine;
using UnityEngine.UI;

public partial class TrainArchetypeDialog : MonoBehaviour
{
	private Archetype Archetype { get; set; }

	/// <summary>
	/// Set when the dialog offers the hero for hire rather than training an owned hero.
	/// </summary>
	private bool Hiring { get; set; }

	public Image BG;
	public Image TitleBanner;
	public TMPro.TextMeshProUGUI TitleText;
	public List<Image> classImages = new List<Image>();
	public TMPro.TextMeshProUGUI cardClass;
	public Image element;
	public TMPro.TextMeshProUGUI elementName;
	public TMPro.TextMeshProUGUI health;
	public TMPro.TextMeshProUGUI gold;
	public Color costDefaultColor = Color.white;
	public Color costNotEnoughColor = Color.red;
	public Button trainButton;

	private void Start() { }

	/// <summary>
	/// Both values are stored before Refresh runs, because Refresh reads them to choose the mode
	/// and fill every field.
	/// </summary>
	public void SetArchetype(Archetype a, bool hiring)
	{
		Hiring = hiring;
		Archetype = a;
		Refresh();
	}

	public void Refresh()
	{
		// Listeners are cleared first so repeated Refresh calls, such as the one after training,
		// don't stack several Hire or Train handlers on the button.
		trainButton.onClick.RemoveAllListeners();

		TitleBanner.sprite = Archetype.achetypeBanner;
		TitleText.text = Archetype.archetypeName.Localise();
		TitleText.color = Archetype.textColor;

		// The background colour comes from the archetype's first element, so elements needs at
		// least one entry.
		BG.color = Singleton<CardManager>.Instance.ElementSprites[(int) Archetype.elements[0]].dungeonInfoColor;

		GetComponentInChildren<HeroCollectionItem>().Archetype = Archetype;
		GetComponentInChildren<HeroCollectionItem>().Refresh();

		foreach (var ci in classImages)
		{
			ci.sprite = Singleton<ArchetypeManager>.Instance.classImages[(int) Archetype.archetypeClass];
		}

		if (Hiring)
		{
			// The hire cost is based on how many archetypes the player already owns, so a player
			// owning 3 pays the level-3 value. Hire recomputes the same value when it spends the
			// gold.
			var cost = Singleton<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count);
			gold.text = string.Format("{0}", cost);
			gold.color = Singleton<Session>.Instance.Player.Gold < cost ? costNotEnoughColor : costDefaultColor;
			// The class label is only written in hire mode.
			switch (Archetype.archetypeClass)
			{
					case Archetype.Class.Melee:
						cardClass.text = "TAVERN_MIGHT".Localise();
						break;
					case Archetype.Class.Ranged:
						cardClass.text = "TAVERN_SKILL".Localise();
						break;
					case Archetype.Class.Magic:
						cardClass.text = "TAVERN_MAGIC".Localise();
						break;
			}

			// Hire mode shows level-0 health, since the hero is not owned yet.
			health.text = string.Format("{0}", Archetype.GetHealth(0));

			trainButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "TAVERN_HIRE_HERO".Localise();
			trainButton.onClick.AddListener(Hire);

			elementName.text = string.Format("ELEMENT_{0}", Archetype.elements[0].ToString().ToUpper()).Localise();
			element.sprite = Singleton<CardManager>.Instance.ElementSprites[(int) Archetype.elements[0]].ElementIcon;
		}
		else
		{
			// Index 2 puts the localised label first, then current-level health, the inline
			// sprite, and next-level health, for example "HP: 40 <sprite=6> 45".
			health.text = string.Format("{2}: {0} <sprite=6> {1}", Archetype.GetHealth(Archetype.Level),
				Archetype.GetHealth(Archetype.Level + 1), "TAVERN_HP2".Localise());
			gold.text = string.Format("{0}", Archetype.TrainCost);
			gold.color = Singleton<Session>.Instance.Player.Gold < Archetype.TrainCost ? costNotEnoughColor : costDefaultColor;

			trainButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "TAVERN_TRAIN_HERO".Localise();
			trainButton.onClick.AddListener(Train);

			// Until the "AllowTrainHeroes" onboarding step is done, the Train listener is removed
			// again and the button is fully desaturated.
			if (!Singleton<OnboardingManager>.Instance.HasCompleted("AllowTrainHeroes"))
			{
				trainButton.onClick.RemoveAllListeners();
				var uiDesaturate = trainButton.gameObject.AddComponent<UIDesaturate>();
				uiDesaturate.SetDesaturation(1f);
			}
		}
	}

	private void Hire()
	{
		// The requirement list is indexed by owned-archetype count and is only checked while that
		// index is in range. For example, with 2 heroes owned, a requirement of 4 and fame level
		// 3, hiring is blocked and the message shows 5.
		if (Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count >
		    Singleton<Session>.Instance.Player.Archetypes.Count &&
		    Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[
			    Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(
				"TAVERN_INCREASE_FAME".Localise(),
				1 + Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[
					Singleton<Session>.Instance.Player.Archetypes.Count]), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise()),
			});
			return;
		}

		var overrideTavernHeroes =
			Singleton<OnboardingManager>.Instance.GetStep(typeof(IOverrideTavernHeroes)) as IOverrideTavernHeroes;
		var hireBree = Singleton<OnboardingManager>.Instance.GetStep<HireBree>();
		// The && binds before ||. During these onboarding steps there is no confirmation, and the
		// tavern state machine gets "HireHero" instead of "Back".
		if (overrideTavernHeroes != null && overrideTavernHeroes.RestrictTavernHeroes(true) || hireBree != null)
		{
			// The hire and every follow-up only run inside the SpendGold and HireArchetype
			// callbacks.
			Singleton<Session>.Instance.Player.SpendGold(Singleton<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count), () =>
			{
				Singleton<Session>.Instance.Player.HireArchetype(Archetype, () =>
				{
					Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventHireHero(Archetype));
					Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.HireHero);
					Singleton<QuestManager>.Instance.OnRefreshCardCount();
					Singleton<QuestManager>.Instance.OnHireArchetype(Archetype);
					Singleton<TavernUI>.Instance.GetComponent<StateMachine>().SendEvent("HireHero");
					Singleton<OnboardingManager>.Instance.SendEvent("HireHero");
				});
			});
			return;
		}

		// On the normal path the same spend-and-hire chain only runs when the player presses Yes.
		// No does nothing.
		Singleton<MessageBoxManager>.Instance.Enqueue("FE_CONFIRM_HIRE_HERO".Localise(), false, new List<MessageBox.ButtonData>
		{
			new MessageBox.ButtonDataAction("FE_YES".Localise(), o =>
			{
				Singleton<Session>.Instance.Player.SpendGold(Singleton<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count), () =>
				{
					Singleton<Session>.Instance.Player.HireArchetype(Archetype, () =>
					{
						Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventHireHero(Archetype));
						Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.HireHero);
						Singleton<QuestManager>.Instance.OnRefreshCardCount();
						Singleton<QuestManager>.Instance.OnHireArchetype(Archetype);
						Singleton<TavernUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
						Singleton<OnboardingManager>.Instance.SendEvent("HireHero");
					});
				});
			}),
			new MessageBox.ButtonDataAction("FE_NO".Localise(), o => { }, MessageBox.ButtonData.ButtonType.Cancel)
		});
		return;
	}

	private void Train()
	{
		// Training is refused once the hero's level has reached the player's cap.
		if (Singleton<Session>.Instance.Player.ArchetypeLevelCap <= Archetype.Level)
		{
			Singleton<MessageBoxManager>.Instance
				.Enqueue("TAVERN_MORE_FAME_TO_TRAIN".Localise(), true, new List<MessageBox.ButtonData>
				{
					new MessageBox.ButtonData("FE_OK".Localise())
				});

			return;
		}

		// The cost is read once, so the same value is spent and then passed to analytics.
		var cost = Archetype.TrainCost;
		Singleton<Session>.Instance.Player.SpendGold(cost, () =>
		{
			// The connecting overlay stays up until the packet's validate callback pops it.
			Singleton<ConnectingUI>.Instance.Push();
			var c = new CommandManager.Command();
			c.cmd = "train_archetype";
			c.args.Add("archetype", Archetype.Id);
			Singleton<CommandManager>.Instance.AddPacket(new CommandManager.Packet()
			{
				commands = {c},
				validate = response =>
				{
					Singleton<ConnectingUI>.Instance.Pop();
					// The level-up is applied locally by filling experience to the threshold, and
					// the Refresh calls that follow redraw from the new values.
					Archetype.Experience = Archetype.ExperienceToNextLevel;
					Refresh();
					Singleton<TavernUI>.Instance.Refresh();
					Singleton<QuestManager>.Instance.OnTrainArchetype(Archetype);
					Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.ArchetypeLevel);
					if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
					{
						Singleton<FrontEnd>.Instance.teamOrderWindow.Refresh();
					}

					Analytics.OnArchetypeTrain(Archetype, cost);
					return true;
				}
			});
		});
	}
}
