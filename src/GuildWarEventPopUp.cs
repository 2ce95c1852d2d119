/*
 * Runs a guild war event pop-up whose panels follow the current state of a StateMachine on the
 * same GameObject. Awake registers each panel with an ActivationController together with a show
 * condition over that state and a few other singletons. OnStateMachineStateChange and every Update
 * call activation.Update so the panels follow the current state. Entering a state fills its panel:
 * the main screen (building the featured card and best reward once per opening), the end-of-event
 * text, or the top-winners list. Crest icons load on demand while the pop-up is open and unload
 * when it closes. Update refreshes the countdowns each frame and fetches winners once the icons
 * have loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class GuildWarEventPopUp : MonoBehaviour
{
	/// <summary>
	/// Root of the whole pop-up; Awake shows it in any state except Inactive, and hides it while
	/// the shop is in ShopOpen or card management is open.
	/// </summary>
	public GameObject ui;

	// Main screen
	public GameObject mainScreen;
	public Button backButton;
	public Button infoButton;
	public Button rewardsButton;
	public Button helpButton;
	public Button warButton;
	public Button joinGuildButton;
	public Button signUpButton;
	public Button goToGuildButton;
	public Text eventNameText;
	public Text countdownText;
	public Text eventStartedText;
	public GameObject startBox;
	public Text startText;
	public GameObject endBox;
	public Text endText;
	public GameObject importantInfoContainer;
	public Text importantInfoText;
	public Text extraInfoText;
	public Text noteDescriptionText;
	public Text bragObjectiveText;
	public Text battlegroundEffectText;
	public Image battlegroundEffectIcon;
	public GameObject helpCardPosition;
	public GameObject bestRewardPosition;

	// Info box
	public GameObject infoPopUp;
	public Text infoBragText;
	public Text infoSpecialCardText;
	public Button infoCloseButton;

	// Not enough members
	public GameObject warningPopUp;
	public Text warningMinPlayersText;
	public Button warningCloseButton;
	public Button recruitButton;

	// Guild declared
	public GameObject declaredPopUp;
	public Text guildmasterText;
	public Text pointsMultiplierText;
	public GameObject bragCardPosition;
	public Text eventStartCountdownText;
	public Button declaredCloseButton;
	public Button tellGuildButton;
	public Button warBoxButton;

	// End of event
	public GameObject endOfEventPopUp;
	public Text endGuildmasterText;
	public Button endCloseButton;
	public Button endRewardsButton;

	// Winners announced
	public GameObject winnersAnnouncedPopUp;
	public Text winnersCongratsText;
	public GameObject topWinnersEntries;
	public GameObject topWinnersPrefab;
	public Button winnersCloseButton;
	public Button winnersRewardsButton;

	/// <summary>
	/// Cached in Awake; every show condition reads it and every button sends events through it, so
	/// nothing here works before Awake has run.
	/// </summary>
	private StateMachine _SM;
	/// <summary>
	/// Holds the panel/condition pairs registered in Awake; each Update call re-checks all of them.
	/// </summary>
	private ActivationController activation = new ActivationController();
	// Loads the crest icons while the pop-up is open; null once loaded
	private OnDemandReferenceLoader onDemandReferenceLoader;
	// The featured card and best reward are built
	private bool Ready;
	// The winners panel has been filled
	private bool AlreadySet;

	public StateMachine SM
	{
		get
		{
			return this._SM;
		}
	}

	/// <summary>
	/// Registers every panel's show condition; these lambdas are re-evaluated on each
	/// activation.Update, so they must stay cheap and free of side effects.
	/// </summary>
	private void Awake()
	{
		this._SM = base.GetComponent<StateMachine>();
		this.activation.Add(this.ui, delegate()
		{
			// Opening the shop from a war box button does not change this state machine's state,
			// so this condition is what hides the pop-up behind the shop and brings it back once
			// the shop leaves ShopOpen.
			return this._SM.CurrentState != "Inactive" && (Singleton<ShopUI>.Instance == null || Singleton<Shop>.Instance.SM.CurrentState != "ShopOpen") && (Singleton<CardManagement>.Instance == null || !Singleton<CardManagement>.Instance.IsOpen());
		}, false);
		// InfoPopUp, WarningPopUp and DeclaredPopUp are not excluded, so the main screen stays
		// behind those boxes; the Ready check keeps it hidden until SetUpCards has built the
		// cards.
		this.activation.Add(this.mainScreen, () => this.Ready && this._SM.CurrentState != "Inactive" && this._SM.CurrentState != "EndOfEvent" && this._SM.CurrentState != "WinnersAnnounced", false);
		this.activation.Add(this.infoPopUp, () => this._SM.CurrentState == "InfoPopUp", false);
		this.activation.Add(this.warningPopUp, () => this._SM.CurrentState == "WarningPopUp", false);
		this.activation.Add(this.declaredPopUp, () => this._SM.CurrentState == "DeclaredPopUp", false);
		this.activation.Add(this.endOfEventPopUp, () => this._SM.CurrentState == "EndOfEvent", false);
		// Waits for AlreadySet so the panel only appears once SetupWinnersAnnounced has filled it,
		// and stays hidden while the daily login UI is active.
		this.activation.Add(this.winnersAnnouncedPopUp, delegate()
		{
			return this._SM.CurrentState == "WinnersAnnounced" && this.AlreadySet && (Singleton<DailyLoginUI>.Instance == null || !Singleton<DailyLoginUI>.Instance.IsActive());
		}, false);
	}

	/// <summary>
	/// True in every state but Inactive, including EndOfEvent and WinnersAnnounced.
	/// </summary>
	public bool Active
	{
		get
		{
			return this.SM.CurrentState != "Inactive";
		}
	}

	/// <summary>
	/// Sends the same Back event as the close buttons; where that leads depends on the state
	/// machine's transitions from the current state.
	/// </summary>
	public void Deactivate()
	{
		this.SM.SendEvent("Back");
	}

	/// <summary>
	/// Runs on each state change; panels are re-checked first, then the entered state's content is
	/// filled in.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		this.activation.Update();
		// Because activation.Update ran while Ready was still false, the first entry to MainScreen
		// builds the cards but leaves the screen hidden until the next Update re-checks the
		// conditions one frame later.
		if (change.To == "MainScreen")
		{
			// Ready is cleared only when returning to Inactive, so cards are built once per
			// opening and not rebuilt on each return from a child pop-up.
			if (!this.Ready)
			{
				this.SetUpCards();
			}
			this.SetUpMainScreen();
		}
		if (change.To == "EndOfEvent")
		{
			this.SetupEndOfEvent();
		}
		// Starts crest icon loading on each opening; AlreadySet is cleared here so the winners
		// list is filled again for every opening.
		if (change.From == "Inactive" && change.To != "Inactive")
		{
			this.onDemandReferenceLoader = new OnDemandReferenceLoader();
			foreach (OnDemandSprite onDemandSprite in Singleton<GuildUI>.Instance.crestIcons)
			{
				this.onDemandReferenceLoader.AddReference(onDemandSprite, null);
			}
			this.onDemandReferenceLoader.Load();
			this.AlreadySet = false;
		}
		// Entering WinnersAnnounced straight from Inactive leaves the just-created loader
		// non-null, so the fetch is skipped here and made by Update once the icons have loaded.
		if (change.To == "WinnersAnnounced" && this.onDemandReferenceLoader == null)
		{
			Singleton<GuildWarController>.Instance.GetEventWinners(delegate()
			{
				this.SetupWinnersAnnounced();
			});
		}
		// A change with an empty From, or from Inactive to Inactive, is skipped, so icons are
		// unloaded only when closing after having been open.
		if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive")
		{
			foreach (OnDemandSprite crestIcon in Singleton<GuildUI>.Instance.crestIcons)
			{
				crestIcon.Unload(true);
			}
			this.Ready = false;
		}
	}

	/// <summary>
	/// Pumps the crest loader until HasLoaded, then drops it to null; a null loader is the signal
	/// that winners can be fetched and shown.
	/// </summary>
	private void Update()
	{
		if (this.onDemandReferenceLoader != null && !this.onDemandReferenceLoader.HasLoaded)
		{
			this.onDemandReferenceLoader.Update();
		}
		else
		{
			this.onDemandReferenceLoader = null;
		}
		this.activation.Update();
		TimeSpan t;
		if (Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
		{
			// Seconds are turned into a TimeSpan for formatting; for example 3725 seconds prints
			// as 01:02:05, and 90061 as 1.01:01:01.
			t = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEventEnd);
			if (this._SM.CurrentState == "MainScreen")
			{
				this.countdownText.text = string.Format("GW_ENDS_IN".Localise(), new object[]
				{
					t
				});
			}
		}
		else
		{
			// Before the event starts, the same start countdown feeds both the main screen and the
			// declared box; after it starts the declared box is no longer updated.
			t = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEventStart);
			if (this._SM.CurrentState == "MainScreen")
			{
				this.countdownText.text = string.Format("GW_ALERT_BEGINS".Localise(), new object[]
				{
					t
				});
			}
			if (this._SM.CurrentState == "DeclaredPopUp")
			{
				this.eventStartCountdownText.text = string.Format("GW_EVENT_BEGINS_IN".Localise(), new object[]
				{
					t
				});
			}
		}
		// Until the callback has run SetupWinnersAnnounced and set AlreadySet, this condition
		// stays true, so the request is made again on each frame in between.
		if (this.SM.CurrentState == "WinnersAnnounced" && this.onDemandReferenceLoader == null && !this.AlreadySet)
		{
			Singleton<GuildWarController>.Instance.GetEventWinners(delegate()
			{
				this.SetupWinnersAnnounced();
			});
		}
	}

	/// <summary>
	/// Rewires every main screen button and sets texts for the four cases of guild membership,
	/// role, sign-up and whether the event is running.
	/// </summary>
	private void SetUpMainScreen()
	{
		// Null when the player has no guild or is not found among its members; both cases count as
		// neither leader nor co-leader.
		GuildMember guildMember = (Singleton<GuildController>.Instance.PlayerGuild == null) ? null : Singleton<GuildController>.Instance.PlayerGuild.GetMember(Singleton<Session>.Instance.PlayerId);
		bool isLeaderOrCoLeader = guildMember != null && (guildMember.position == EGuildPosition.Leader || guildMember.position == EGuildPosition.CoLeader);
		if (this.backButton != null)
		{
			this.backButton.onClick.RemoveAllListeners();
			this.backButton.onClick.AddListener(delegate()
			{
				this._SM.SendEvent("Back");
			});
		}
		if (this.infoButton != null)
		{
			this.infoButton.onClick.RemoveAllListeners();
			this.infoButton.onClick.AddListener(delegate()
			{
				this.ShowInfoBox();
			});
		}
		if (this.rewardsButton != null)
		{
			this.rewardsButton.onClick.RemoveAllListeners();
			this.rewardsButton.onClick.AddListener(delegate()
			{
				Singleton<GuildWarController>.Instance.InstantiateRewardsUI();
			});
		}
		if (this.helpButton != null)
		{
			this.helpButton.onClick.RemoveAllListeners();
			this.helpButton.onClick.AddListener(delegate()
			{
				this.OpenGuildWarGachaBox();
			});
			UIDesaturate helpDesaturate = this.helpButton.GetComponent<UIDesaturate>();
			// The help button stays clickable below the fame level and is only greyed out;
			// OpenGuildWarGachaBox then shows a message instead of the shop.
			if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Shop>.Instance.requiredFameLevelForCardsDownload)
			{
				helpDesaturate.SetDesaturation(0f);
			}
			else
			{
				helpDesaturate.SetDesaturation(1f);
			}
		}
		if (this.warButton != null)
		{
			// War is shown only when the player is in a guild that has signed up and the event is
			// running.
			this.warButton.gameObject.SetActive(Singleton<GuildController>.Instance.PlayerGuild != null && Singleton<GuildWarController>.Instance.SignedUp && Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent());
			this.warButton.onClick.RemoveAllListeners();
			this.warButton.onClick.AddListener(delegate()
			{
				Singleton<GuildWarController>.Instance.ShowBattlelog();
				this._SM.SendEvent("Back");
			});
		}
		if (this.joinGuildButton != null)
		{
			this.joinGuildButton.gameObject.SetActive(Singleton<GuildController>.Instance.PlayerGuild == null);
			this.joinGuildButton.onClick.RemoveAllListeners();
			this.joinGuildButton.onClick.AddListener(delegate()
			{
				Singleton<GuildController>.Instance.ShowUI();
				this._SM.SendEvent("Back");
			});
		}
		if (this.signUpButton != null)
		{
			// Sign Up is shown only to a leader or co-leader of a guild that has not signed up
			// yet.
			this.signUpButton.gameObject.SetActive(Singleton<GuildController>.Instance.PlayerGuild != null && !Singleton<GuildWarController>.Instance.SignedUp && isLeaderOrCoLeader);
			this.signUpButton.onClick.RemoveAllListeners();
			this.signUpButton.onClick.AddListener(delegate()
			{
				// With too few members the recruit box opens and no sign-up is sent; during a
				// running event the battle log opens after sign-up and the pop-up closes; before
				// the event the declared box is shown.
				if (Singleton<GuildWarController>.Instance.GuildHasNumberOfPlayersRequired())
				{
					if (Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
					{
						Singleton<GuildWarController>.Instance.EventSignUp(new Action(Singleton<GuildWarController>.Instance.ShowBattlelog));
						this._SM.SendEvent("Back");
					}
					else
					{
						Singleton<GuildWarController>.Instance.EventSignUp(null);
						this.ShowDeclaredBox();
					}
				}
				else
				{
					this.ShowRecruitPlayersBox();
				}
			});
		}
		bool showGoToGuild;
		// Go To Guild is shown only in a guild: during the event to members who cannot sign up a
		// guild that has not signed up, before it to anyone once signed up or to non-leaders; a
		// leader of an unsigned guild before the event sees Sign Up instead.
		if (this.goToGuildButton != null)
		{
			showGoToGuild = false;
			if (Singleton<GuildController>.Instance.PlayerGuild != null)
			{
				if (Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
				{
					if (!Singleton<GuildWarController>.Instance.SignedUp && !isLeaderOrCoLeader)
					{
						showGoToGuild = true;
					}
				}
				else if (Singleton<GuildWarController>.Instance.SignedUp || !isLeaderOrCoLeader)
				{
					showGoToGuild = true;
				}
			}
			this.goToGuildButton.gameObject.SetActive(showGoToGuild);
			this.goToGuildButton.onClick.RemoveAllListeners();
			this.goToGuildButton.onClick.AddListener(delegate()
			{
				Singleton<GuildController>.Instance.ShowUI();
				this._SM.SendEvent("Back");
			});
		}
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		// Joins the leaving notice with the guild size notice, formatted with the event's minimum
		// guild size.
		this.noteDescriptionText.text = "GW_LEAVING_NOTIFY".Localise() + " " + string.Format("GW_GUILD_SIZE_NOTIFY".Localise(), relevantEvent.GetMinPlayersGuild());
		// A running event hides the start and end date boxes and shows a status line; before the
		// event the dates are shown instead.
		if (Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
		{
			this.eventStartedText.gameObject.SetActive(true);
			this.startBox.SetActive(false);
			this.endBox.SetActive(false);
			if (Singleton<GuildWarController>.Instance.SignedUp)
			{
				this.eventStartedText.text = "GW_EVENT_STARTED".Localise();
				this.importantInfoContainer.SetActive(false);
			}
			else
			{
				// A late player sees why they cannot join: no guild, or no right to declare; a
				// leader or co-leader gets no warning because the Sign Up button is there.
				this.eventStartedText.text = "GW_LATE_TO_PARTY".Localise();
				if (Singleton<GuildController>.Instance.PlayerGuild == null)
				{
					this.extraInfoText.gameObject.SetActive(false);
					this.importantInfoContainer.SetActive(true);
					this.importantInfoText.text = "GW_BE_IN_GUILD".Localise();
				}
				else if (!isLeaderOrCoLeader)
				{
					this.extraInfoText.gameObject.SetActive(true);
					this.extraInfoText.text = "GW_TELL_TO_DECLARE".Localise();
					this.importantInfoContainer.SetActive(true);
					this.importantInfoText.text = "GW_CANNOT_DECLARE".Localise();
				}
				else
				{
					this.importantInfoContainer.SetActive(false);
					this.extraInfoText.gameObject.SetActive(false);
				}
			}
		}
		else
		{
			this.eventStartedText.gameObject.SetActive(false);
			this.startBox.SetActive(true);
			this.endBox.SetActive(true);
			// Dates are converted to local time and printed as day/month/two-digit year and a
			// 24-hour clock with no leading zero on the hour, such as 7:05:00.
			this.startText.text = string.Format("GW_START_TIME".Localise(), relevantEvent.startDate.ToLocalTime().ToString("dd/MM/yy"), relevantEvent.startDate.ToLocalTime().ToString("H:mm:ss"));
			this.endText.text = string.Format("GW_ENDS_TIME".Localise(), relevantEvent.endDate.ToLocalTime().ToString("dd/MM/yy"), relevantEvent.endDate.ToLocalTime().ToString("H:mm:ss"));
			if (Singleton<GuildWarController>.Instance.SignedUp)
			{
				this.extraInfoText.gameObject.SetActive(false);
				this.importantInfoContainer.SetActive(true);
				this.importantInfoText.text = "GW_GUILD_DECLARED".Localise();
			}
			else if (Singleton<GuildController>.Instance.PlayerGuild == null)
			{
				this.extraInfoText.gameObject.SetActive(false);
				this.importantInfoContainer.SetActive(true);
				this.importantInfoText.text = "GW_BE_IN_GUILD".Localise();
			}
			else if (!isLeaderOrCoLeader)
			{
				this.extraInfoText.gameObject.SetActive(true);
				this.extraInfoText.text = "GW_TELL_TO_DECLARE".Localise();
				this.importantInfoContainer.SetActive(true);
				this.importantInfoText.text = "GW_CANNOT_DECLARE".Localise();
			}
			else
			{
				this.importantInfoContainer.SetActive(false);
				this.extraInfoText.gameObject.SetActive(false);
			}
		}
		this.eventNameText.text = relevantEvent.eventName.Localise();
		// With no brag set, the objective text keeps whatever it showed before.
		if (relevantEvent.eventBrag != null)
		{
			this.bragObjectiveText.text = relevantEvent.eventBrag.Description;
		}
		// The localisation key is built from the element name in upper case; an element that
		// prints as Water would give GW_BATTLEGROUND_WATER, formatted with the element buff value.
		this.battlegroundEffectText.text = string.Format(("GW_BATTLEGROUND_" + relevantEvent.eventElement.ToString().ToUpper()).Localise(), relevantEvent.elementBuff.ToString());
		this.battlegroundEffectIcon.sprite = Singleton<CardManager>.Instance.GetElementIcon(relevantEvent.eventElement);
	}

	/// <summary>
	/// Rebuilds the featured brag card and best reward under their anchors, showing the connecting
	/// indicator between Push and Pop, and sets Ready at the end.
	/// </summary>
	private void SetUpCards()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		Singleton<ConnectingUI>.Instance.Push();
		// Object.Destroy takes effect at the end of the frame, so the old children stay until then
		// alongside the new ones.
		foreach (object childObj in this.helpCardPosition.transform)
		{
			Transform child = (Transform)childObj;
			UnityEngine.Object.Destroy(child.gameObject);
		}
		GameObject cardObject = RewardCollection.CreateCardGO(relevantEvent.bragCard, relevantEvent.bragCard.CardRarity, true, true, 1);
		if (cardObject)
		{
			cardObject.transform.SetParent(this.helpCardPosition.transform, false);
			cardObject.transform.localPosition = Vector3.zero;
			// The card's EventTrigger is destroyed and its Button rewired so that a click opens
			// the war box.
			UnityEngine.Object.Destroy(cardObject.GetComponent<EventTrigger>());
			Button button = cardObject.GetComponentInChildren<Button>();
			if (button)
			{
				button.onClick.RemoveAllListeners();
				button.onClick.AddListener(delegate()
				{
					this.OpenGuildWarGachaBox();
				});
			}
			CardButton cardButton = cardObject.GetComponentInChildren<CardButton>();
			if (cardButton)
			{
				// The card is greyed out below the same fame level that gates
				// OpenGuildWarGachaBox.
				if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Shop>.Instance.requiredFameLevelForCardsDownload)
				{
					cardButton.Desaturate = false;
				}
				else
				{
					cardButton.Desaturate = true;
				}
			}
		}
		foreach (object rewardChildObj in this.bestRewardPosition.transform)
		{
			Transform rewardChild = (Transform)rewardChildObj;
			UnityEngine.Object.Destroy(rewardChild.gameObject);
		}
		RewardContainer bestReward = relevantEvent.GetBestReward();
		GameObject bestRewardObject = bestReward.CreateRewardGO(false, true);
		bestRewardObject.transform.SetParent(this.bestRewardPosition.transform, false);
		bestRewardObject.transform.localPosition = Vector3.zero;
		// Pop balances the Push above; Ready is set only after both objects exist so the main
		// screen condition can show them.
		Singleton<ConnectingUI>.Instance.Pop();
		this.Ready = true;
	}

	/// <summary>
	/// Wires the end-of-event buttons and joins three messages: the named event has ended, winners
	/// come soon, and peacetime.
	/// </summary>
	private void SetupEndOfEvent()
	{
		if (this.endCloseButton != null)
		{
			this.endCloseButton.onClick.RemoveAllListeners();
			this.endCloseButton.onClick.AddListener(delegate()
			{
				this._SM.SendEvent("Back");
			});
		}
		if (this.endRewardsButton != null)
		{
			this.endRewardsButton.onClick.RemoveAllListeners();
			this.endRewardsButton.onClick.AddListener(delegate()
			{
				Singleton<GuildWarController>.Instance.InstantiateRewardsUI();
			});
		}
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		string eventEndedText = string.Format("GW_EVENT_ENDED".Localise(), relevantEvent.eventName.Localise());
		string winnerSoonText = "GW_WINNER_ANNOUNCED_SOON".Localise();
		this.endGuildmasterText.text = string.Concat(new string[]
		{
			eventEndedText,
			" ",
			winnerSoonText,
			" ",
			"GW_PEACETIME".Localise()
		});
	}

	/// <summary>
	/// Builds the congratulation text, enables or greys out the rewards button, and lists the top
	/// guilds; it is reached only through the GetEventWinners callback.
	/// </summary>
	private void SetupWinnersAnnounced()
	{
		if (this.winnersCloseButton != null)
		{
			this.winnersCloseButton.onClick.RemoveAllListeners();
			this.winnersCloseButton.onClick.AddListener(delegate()
			{
				this._SM.SendEvent("Back");
			});
		}
		if (this.winnersRewardsButton != null)
		{
			this.winnersRewardsButton.onClick.RemoveAllListeners();
			this.winnersRewardsButton.onClick.AddListener(delegate()
			{
				this.ShowRewardsWheel();
			});
		}
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		string congratsText = string.Format("GW_WINNERS_ANNOUNCED".Localise(), relevantEvent.eventName.Localise()) + "\n";
		// A rank of -1, overall or within the guild, means the player gets no reward: the button
		// is greyed out and its Button component disabled so it cannot be clicked.
		if (Singleton<GuildWarController>.Instance.Rank == -1L || Singleton<GuildWarController>.Instance.RankWithinGuild == -1)
		{
			congratsText += "GW_NOT_IN_GUILD_REWARD".Localise();
			UIDesaturate rewardsDesaturate = this.winnersRewardsButton.GetComponent<UIDesaturate>();
			float desaturation = 1f;
			rewardsDesaturate.SetDesaturation(desaturation);
			this.winnersRewardsButton.enabled = false;
		}
		else
		{
			// With no tier the text gets no tier line, yet the rewards button is still enabled
			// below.
			GuildWarEventRewardsTier guildRewardsTier = Singleton<GuildWarController>.Instance.GetGuildRewardsTier();
			if (guildRewardsTier != null)
			{
				if (guildRewardsTier.isPercentage)
				{
					congratsText += string.Format("GW_ACHIEVED_REWARD_TIER".Localise(), guildRewardsTier.maxPercentage, guildRewardsTier.GetTierTitle());
				}
				else
				{
					// Rank is shown one higher; a Rank of 0 is printed as 1.
					congratsText += string.Format("GW_ACHIEVED_RANKED_TIER".Localise(), Singleton<GuildWarController>.Instance.Rank + 1L, guildRewardsTier.GetTierTitle());
				}
			}
			UIDesaturate rewardsDesaturate = this.winnersRewardsButton.GetComponent<UIDesaturate>();
			float desaturation = 0f;
			rewardsDesaturate.SetDesaturation(desaturation);
			this.winnersRewardsButton.enabled = true;
		}
		this.winnersCongratsText.text = congratsText;
		// Earlier entries are destroyed first so repeat calls do not pile up rows.
		foreach (object childObj in this.topWinnersEntries.transform)
		{
			Transform child = (Transform)childObj;
			UnityEngine.Object.Destroy(child.gameObject);
		}
		// At most three entries are made: the count reaches 3 on the third and the loop stops;
		// fewer winners give fewer rows and none give an empty list.
		int shownCount = 0;
		foreach (GuildWarController.LeaderboardEntry leaderboardEntry in Singleton<GuildWarController>.Instance.EventWinners)
		{
			GameObject entryObject = UnityEngine.Object.Instantiate<GameObject>(this.topWinnersPrefab);
			entryObject.transform.SetParent(this.topWinnersEntries.transform, false);
			GuildWarTopGuild topGuild = entryObject.GetComponent<GuildWarTopGuild>();
			topGuild.LeaderboardEntry = leaderboardEntry;
			shownCount++;
			if (shownCount >= 3)
			{
				break;
			}
		}
		// Setting this makes the winners panel visible and stops Update from fetching again.
		this.AlreadySet = true;
	}

	/// <summary>
	/// Texts and the close button are set before the state event so the box is complete when its
	/// condition shows it.
	/// </summary>
	private void ShowInfoBox()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		this.infoBragText.text = string.Format("GW_INFO_DETAIL_BRAG".Localise(), relevantEvent.maximumBragBattleKeysAwardable);
		this.infoSpecialCardText.text = string.Format("GW_INFO_DETAIL_BRAG_CARD".Localise(), relevantEvent.bragCardBonusPointsPercentage);
		this.infoCloseButton.onClick.RemoveAllListeners();
		this.infoCloseButton.onClick.AddListener(delegate()
		{
			this._SM.SendEvent("Back");
		});
		this._SM.SendEvent("ShowInfoPopUp");
	}

	/// <summary>
	/// Reached only from Sign Up, which needs a guild, so PlayerGuild is not null here.
	/// </summary>
	private void ShowDeclaredBox()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		this.guildmasterText.text = string.Format("GW_PARTICIPATING".Localise(), Singleton<GuildController>.Instance.PlayerGuild.name, relevantEvent.eventName.Localise());
		this.pointsMultiplierText.text = string.Format("GW_BRAG_CARD_QUICK_SELL".Localise(), relevantEvent.bragCardBonusPointsPercentage);
		GameObject cardObject = RewardCollection.CreateCardGO(relevantEvent.bragCard, relevantEvent.bragCard.CardRarity, true, true, 1);
		if (cardObject)
		{
			cardObject.transform.SetParent(this.bragCardPosition.transform, false);
			cardObject.transform.localPosition = Vector3.zero;
		}
		TimeSpan t = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEventStart);
		// Sets the first countdown value; Update keeps it ticking while the state is DeclaredPopUp
		// and the event has not started.
		this.eventStartCountdownText.text = string.Format("GW_EVENT_BEGINS_IN".Localise(), t);
		this.declaredCloseButton.onClick.RemoveAllListeners();
		this.declaredCloseButton.onClick.AddListener(delegate()
		{
			this._SM.SendEvent("Back");
		});
		this.tellGuildButton.gameObject.SetActive(true);
		this.tellGuildButton.onClick.RemoveAllListeners();
		this.tellGuildButton.onClick.AddListener(delegate()
		{
			Singleton<GuildController>.Instance.ShowUI();
			// Inactivate is sent instead of Back so the whole pop-up closes while the guild UI
			// opens.
			this._SM.SendEvent("Inactivate");
		});
		this.warBoxButton.onClick.RemoveAllListeners();
		this.warBoxButton.onClick.AddListener(delegate()
		{
			this.OpenGuildWarGachaBox();
		});
		// Same fame gate and grey-out as the help button.
		UIDesaturate warBoxDesaturate = this.warBoxButton.GetComponent<UIDesaturate>();
		if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Shop>.Instance.requiredFameLevelForCardsDownload)
		{
			warBoxDesaturate.SetDesaturation(0f);
		}
		else
		{
			warBoxDesaturate.SetDesaturation(1f);
		}
		this._SM.SendEvent("ShowDeclaredPopUp");
	}

	private void ShowRecruitPlayersBox()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		// Formatted with the event's minimum guild size and the current member count, such as 10
		// and 7.
		this.warningMinPlayersText.text = string.Format("GW_MINIMUM_REQUIREMENTS_NOT_MET".Localise(), relevantEvent.GetMinPlayersGuild(), Singleton<GuildController>.Instance.PlayerGuild.members.Count);
		this.warningCloseButton.onClick.RemoveAllListeners();
		this.warningCloseButton.onClick.AddListener(delegate()
		{
			this._SM.SendEvent("Back");
		});
		this.recruitButton.gameObject.SetActive(true);
		this.recruitButton.onClick.RemoveAllListeners();
		this.recruitButton.onClick.AddListener(delegate()
		{
			Singleton<GuildController>.Instance.ShowUI();
			// The invite screen is opened only if the guild UI and its info panel exist after
			// ShowUI.
			if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo)
			{
				Singleton<GuildUI>.Instance.guildInfo.SM.SendEvent("InvitePlayers");
			}
			// The pop-up closes fully so the guild UI is not behind it.
			this._SM.SendEvent("Inactivate");
		});
		this._SM.SendEvent("ShowWarningPopUp");
	}

	private void ShowRewardsWheel()
	{
		// The wheel is filled only when instantiation returned an object; it gets the same tier
		// used for the congratulation text.
		GameObject wheelObject = Singleton<GuildWarController>.Instance.InstantiateRewardWheelUI();
		if (wheelObject)
		{
			GuildWarRewardWheelUI wheelUI = wheelObject.GetComponent<GuildWarRewardWheelUI>();
			wheelUI.RewardsTier = Singleton<GuildWarController>.Instance.GetGuildRewardsTier();
			wheelUI.Populate();
		}
	}

	/// <summary>
	/// Players at or above the fame level get the shop filtered to war boxes; others get a
	/// one-button message built with the required level plus one.
	/// </summary>
	public void OpenGuildWarGachaBox()
	{
		if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Shop>.Instance.requiredFameLevelForCardsDownload)
		{
			Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.WarBox, "guild_war");
			return;
		}
		string captionText = string.Format(StringExtension.Localise("BOUNTY_UNLOCK_FAME_LEVEL"), Singleton<Shop>.Instance.requiredFameLevelForCardsDownload + 1);
		Singleton<MessageBoxManager>.Instance.Enqueue(captionText, true, new List<MessageBox.ButtonData>
		{
			new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
		}, null, null, null);
	}
}
