/*
 * Shows one bounty as a UI card and keeps a private cloned Bounty in Info that it edits and
 * displays. Initialise builds Info, draws every part at once, and calls SetDirty so Update redraws
 * again next frame. The setters change Info and raise one dirty flag each, and Update redraws only
 * the flagged parts before clearing them. SetActive switches the card to its sent state, showing
 * the chosen hero portraits and a bonus-loot subtitle. It then either shows the collect button at
 * once or attaches a RealtimeManager whose callback counts the time down and switches to the
 * completed look at zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class BountyButton : MonoBehaviour
{
  //Inspector references
  public Text                 Title;
  public Text                 Subtitle;
  public GameObject           Rarity;
  public Image                RewardImage;
  public Text                 RewardAmount;
  public Text                 TimeRemaining;
  public GameObject           FillBar;
  public GameObject           Alert;
  public Button               CollectButton;
  public GameObject           CompletedBar;
  public GameObject           CompletedTick;
  public List<GameObject>     Elements              = new List<GameObject>();
  public List<GameObject>     HeroesRequired        = new List<GameObject>();

  //State
  private static int          MaximumAllowedHeroes;
  private Button              SelfButton;
  private RealtimeManager     TimeManager;
  private bool                IsActiveBounty;
  /// <summary>
  /// Seconds left. It starts from Info's duration, is replaced by SetActive or SetDuration, and
  /// UpdateRemainingDuration counts it down and clamps it to zero.
  /// </summary>
  private long                RemainingDuration;
  /// <summary>
  /// Each dirty flag asks Update to redraw one part of the card on the next frame. SetDirty raises
  /// all of them except BarFillIsDirty, which only the countdown raises.
  /// </summary>
  private bool                ElementsAreDirty;
  private bool                RarityIsDirty;
  private bool                NumberOfHeroesIsDirty;
  private bool                TitleIsDirty;
  private bool                RewardAmountIsDirty;
  private bool                SubtitleIsDirty;
  private bool                DurationIsDirty;
  private bool                BarFillIsDirty;

  //Properties
  public bool         IsInitialised         { get; private set; }
  /// <summary>
  /// Null until an Initialise overload has set Info.
  /// </summary>
  public string       BountyId              { get { return Info != null ? Info.Id : null; } }
  public Bounty       Info                  { get; private set; }

  static BountyButton()
  {
    MaximumAllowedHeroes = 3;
  }

  //Member Methods
  #region Unity
  void Start()
  {
    IsInitialised = false;
  }

  void Update()
  {
    // Until Info exists, nothing is drawn and any raised flags stay set.
    if (Info == null)
      return;

    //Update per frame
    if (ElementsAreDirty)
    {
      UpdateElements();
      ElementsAreDirty = false;
    }
    
    if (RarityIsDirty)
    {
      UpdateRarity();
      RarityIsDirty = false;
    }

    if (NumberOfHeroesIsDirty)
    {
      UpdateHeroPortraits();
      NumberOfHeroesIsDirty = false;
    }

    if (TitleIsDirty)
    {
      UpdateTitle();
      TitleIsDirty = false;
    }

    if (RewardAmountIsDirty)
    {
      UpdateReward();
      RewardAmountIsDirty = false;
    }

    if (SubtitleIsDirty)
    {
      UpdateSubtitle();
      SubtitleIsDirty = false;
    }

    if (DurationIsDirty)
    {
      UpdateDuration();
      DurationIsDirty = false;
    }

    if(BarFillIsDirty)
    {
      UpdateBarFill();
      BarFillIsDirty = false;
    }
  }
  #endregion

  #region Updates
  void UpdateUI()
  {
    UpdateReward();
    UpdateTitle();
    UpdateRarity();
    UpdateHeroPortraits();
    UpdateSubtitle();
    UpdateElements();
    UpdateDuration();
    UpdateBarFill();
  }

  void UpdateReward()
  {
    //Update the reward image
    RewardImage.sprite  = Globals.Instance.rewardSmallIcons[(int)Info.GuaranteedReward.basicReward.rewardType];

    //Update the reward text
    RewardAmount.text   = Info.GuaranteedReward.basicReward.baseAmountOffset.ToString();
  }

  void UpdateTitle()
  {
    //Update the title text
    Title.text        = Info.Title.Localise();
  }

  /// <summary>
  /// SetRarity keeps the rarity in 1..5, so this reads indexes 0..4 and the array needs at least
  /// five icons.
  /// </summary>
  void UpdateRarity()
  {
    //Update the rarity value
    Image RarityImage = Rarity.GetComponent<Image>();
    if(RarityImage)
    {
      RarityImage.sprite = Globals.Instance.rewardRarityIcons[Info.Rarity - 1]; //Minus one because the array is 0-based and the rarity value is 1-based
    }
  }

  void UpdateHeroPortraits()
  {
    //Default to showing all heroes
    for(int h = 0 ; h < HeroesRequired.Count ; ++h)
    {
      HeroesRequired[h].SetActive(true);
    }

    // Only counts 1 to 3 move portraits. With 2, the first sits up-left at (-76,19) and the second
    // down-right at (76,-19). With 3, the third goes up-left, the second to the centre and the
    // first down-right. Each zero assignment is overwritten at once.
    switch (Info.NumberOfHeroesRequired)
    {
      case 1:
        RectTransform Hero1 = HeroesRequired[0].transform as RectTransform;
        Hero1.anchoredPosition = Vector2.zero;
        break;
      case 2:
        RectTransform Hero1b = HeroesRequired[0].transform as RectTransform;
        Hero1b.anchoredPosition = Vector2.zero;
        Hero1b.anchoredPosition = new Vector2(-76f, 19f);

        RectTransform Hero2 = HeroesRequired[1].transform as RectTransform;
        Hero2.anchoredPosition = Vector2.zero;
        Hero2.anchoredPosition = new Vector2(76f, -19f);
        break;
      case 3:
        RectTransform Hero1c = HeroesRequired[2].transform as RectTransform;
        Hero1c.anchoredPosition = Vector2.zero;
        Hero1c.anchoredPosition = new Vector2(-76f, 19f);

        RectTransform Hero2b = HeroesRequired[1].transform as RectTransform;
        Hero2b.anchoredPosition = Vector2.zero;

        RectTransform Hero3 = HeroesRequired[0].transform as RectTransform;
        Hero3.anchoredPosition = Vector2.zero;
        Hero3.anchoredPosition = new Vector2(76f, -19f);
        break;
    }

    //Disable the portraits not in use
    for (int h = Info.NumberOfHeroesRequired ; h < HeroesRequired.Count ; ++h)
    {
      HeroesRequired[h].SetActive(false);
    }
  }

  void UpdateSubtitle()
  {
    // Before the bounty is sent, the text comes from a localised format chosen by hero count,
    // singular for 1 or less. Once the bounty is active, it shows Info.Subtitle, which SetActive
    // fills with the bonus-loot text.
    if (IsActiveBounty == false)
    {
      //Update the subtitle text
      string Subtitle = string.Format(Info.NumberOfHeroesRequired <= 1 ? "DAILY_LOGIN_BOUNTIES_HERO_WANTED".Localise() : "DAILY_LOGIN_BOUNTIES_HEROES_WANTED".Localise(), Info.NumberOfHeroesRequired);
      this.Subtitle.text = Subtitle;
    }
    else
    {
      this.Subtitle.text = Info.Subtitle;
    }
  }

  void UpdateElements()
  {
    for (int e = 0 ; e < Elements.Count ; ++e)
    {
      Elements[e].SetActive(true);
    }

    // Icons are set only where both lists have an entry. With two bounty elements and three slots,
    // the third slot is hidden by the next loop.
    for (int e = 0 ; e < Info.Elements.Count && e < Elements.Count ; ++e)
    {
      Sprite ElementIcon = CardManager.Instance.GetElementIcon(Info.Elements[e]);

      Elements[e].GetComponent<Image>().sprite = ElementIcon;
    }

    //Disable the elements that are unused
    for (int e = Info.Elements.Count ; e < Elements.Count ; ++e)
    {
      Elements[e].SetActive(false);
    }
  }

  void UpdateDuration()
  {
    //Update the duration text
    TimeSpan Span = new TimeSpan(0, 0, (int)RemainingDuration);
    TimeRemaining.text = string.Format("{0:c}", Span);
  }

  void UpdateBarFill()
  {
    if (FillBar)
    {
      Image img = FillBar.GetComponent<Image>();

      if(img)
      {
        // The bar fills as time passes. With a 3600-second total and 900 seconds left, the fill is
        // 0.75, and at zero it is full.
        img.fillAmount = 1.0f - (float)RemainingDuration / Info.Duration.TimeInSeconds;
      }
    }
  }
  #endregion

  #region Button Methods
  void RegisterButton()
  {
    // The card itself is the button. Listeners are cleared first, so repeated initialisation does
    // not stack HandleClicked.
    SelfButton  = gameObject.GetComponent<Button>();
    if(SelfButton)
    {
      SelfButton.onClick.RemoveAllListeners();
      SelfButton.onClick.AddListener(HandleClicked);
    }
  }
  #endregion

  //Building / Initialisation
  public void Initialise()
  {
    // Reuses an existing Info when there is one. Otherwise it clones the Bounty on the BountiesUI
    // prefab and parents it under this card.
    IsActiveBounty = false;

    //Mark as initialised
    IsInitialised = true;

    //Add the bounty component from the prefab in the BountiesUI singleton
    if (Info == null)
    {
      GameObject BountyPrefab = BountiesUI.Instance.BountyPrefab;
      Info = Instantiate(BountyPrefab.GetComponent<Bounty>());
      Info.transform.SetParent(this.transform);
    }

    //In this case just give dummy values, due to this change coming at the last minute.
    Info.Title = "I NEED A TITLE!";
    Info.NumberOfHeroesRequired = 3;
    Info.Subtitle = "3 Heroes Wanted!";
    Info.Rarity = 3;
    Info.Elements = new List<Card.ECardElement>() { Card.ECardElement.Air, Card.ECardElement.Fire, Card.ECardElement.Spirit };
    Info.Duration.Timeframe = TimeSpan.FromSeconds(356400); // 99 hours is the max but the card only contains 2 chars - will get updated when the bounty is started

    //Mark everything as dirty
    SetDirty();

    //Setup the button
    RegisterButton();

    Alert.SetActive(true);

    if (CompletedBar)
    {
      CompletedBar.SetActive(false);
    }
    if (CompletedTick)
    {
      CompletedTick.SetActive(false);
    }

    //Track the remaining duration
    RemainingDuration = Info.Duration.TimeInSeconds;
    
    //Perform Updates as soon as possible
    UpdateReward();
    // Drawing at once makes the card correct this frame, before Update runs. The fill bar is not
    // redrawn here.
    UpdateTitle();
    UpdateRarity();
    UpdateHeroPortraits();
    UpdateSubtitle();
    UpdateElements();
    UpdateDuration();
  }

  /// <summary>
  /// Always clones the given bounty, or the prefab's when it is null, so later setters never change
  /// the caller's Bounty.
  /// </summary>
  public void Initialise(Bounty info, bool isButton = true)
  {
    IsActiveBounty = false;

    //Mark as initialised
    IsInitialised = true;

    //Add the bounty component from copy passed in
    if (info == null)
    {
      GameObject BountyPrefab = BountiesUI.Instance.BountyPrefab;
      Info = Instantiate(BountyPrefab.GetComponent<Bounty>());
      Info.transform.SetParent(this.transform);
    }
    else
    {
      Info = Instantiate(info);
      Info.transform.SetParent(this.transform);
    }

    //Mark everything as dirty
    SetDirty();

    // In display-only mode, the Button component is disabled and the alert hidden instead of
    // wiring up clicks.
    if(isButton)
    {
      //Setup the button
      RegisterButton();
    }
    else
    {
      Button Btn = GetComponent<Button>();
      if(Btn)
      {
        Btn.enabled = false;
      }

      //Disable the alert
      Alert.SetActive(false);
    }

    // The collect button stays hidden until SetActive or the countdown finishes the bounty.
    if (CollectButton)
    {
      CollectButton.gameObject.SetActive(false);
    }

    if (CompletedBar)
    {
      CompletedBar.SetActive(false);
    }
    if (CompletedTick)
    {
      CompletedTick.SetActive(false);
    }

    //Track the remaining duration
    RemainingDuration = Info.Duration.TimeInSeconds;

    //Perform Updates as soon as possible
    UpdateReward();
    UpdateTitle();
    UpdateRarity();
    UpdateHeroPortraits();
    UpdateSubtitle();
    UpdateElements();
    UpdateDuration();
  }

  //Event Handling
  void HandleClicked()
  {
    BountiesUI.Instance.OpenBountyPanel(Info);
  }

  //Dirtying
  void                    SetDirty()                            { ElementsAreDirty = true; NumberOfHeroesIsDirty = true; RarityIsDirty = true; TitleIsDirty = true; SubtitleIsDirty = true; RewardAmountIsDirty = true; DurationIsDirty = true; }
  
  /// <summary>
  /// The setters need Info, so they must follow an Initialise call.
  /// </summary>
  public void             SetTitle(string title)                { Info.Title = title; TitleIsDirty = true; }
  public void             SetElements(List<Card.ECardElement> elements) { Info.Elements = elements; ElementsAreDirty = true; }
  /// <summary>
  /// Out-of-range values are clamped, so 7 becomes 5 and 0 becomes 1.
  /// </summary>
  public void             SetRarity(int rarity)                 { Info.Rarity = Mathf.Clamp(rarity, 1, 5); RarityIsDirty = true; }
  /// <summary>
  /// Clamped to 1..MaximumAllowedHeroes, so 0 becomes 1 and 4 becomes 3.
  /// </summary>
  public void             SetNumberOfHeroesRequired(int count)  { Info.NumberOfHeroesRequired = Mathf.Clamp(count, 1, MaximumAllowedHeroes); NumberOfHeroesIsDirty = true; }
  public void             SetSubtitle(string text)              { Info.Subtitle = text; SubtitleIsDirty = true; }
  /// <summary>
  /// Changes only the remaining time; the bar still measures against Info's original total
  /// duration.
  /// </summary>
  public void             SetDuration(long time)                { RemainingDuration = time; DurationIsDirty = true; }

  //Active State
  public void             SetActive(List<string> archetypeIds, long remainingTime, int bonusLootPercentage)
  {
    IsActiveBounty     = true;

    // A remaining time of zero or less means the bounty has already finished. It is clamped to 0
    // and the card goes straight to its completed look.
    bool EndNow = remainingTime <= 0;
    if (EndNow)
    {
      remainingTime = 0;
    }

    //Track the remaining duration
    RemainingDuration = remainingTime;

    //Update the positivity chance of the loot being better
    Info.Subtitle = "DAILY_LOGIN_BOUNTIES_CHANCE_OF_LOOT".Localise() + " " + bonusLootPercentage + "%";

    //Update the heroes that were just sent
    for(int aid = 0 ; aid < archetypeIds.Count && aid < HeroesRequired.Count ; ++aid)
    {
      // Portraits are filled in the order of the ids, up to the number of portrait slots. Any
      // extra ids are ignored.
      Archetype HeroesArchetype = ConfigResourceManager.Instance.GetResource<Archetype>(archetypeIds[aid]);
      Image PortraitImage = HeroesRequired[aid].GetComponent<Image>();
      if(PortraitImage)
        PortraitImage.sprite = HeroesArchetype.archetypeIcon;
    }

    //Disable the alert
    Alert.SetActive(false);

    // The collect button is visible only when the bounty has finished.
    CollectButton.gameObject.SetActive(EndNow);
    if (EndNow == true)
    { 
      CollectButton.onClick.RemoveAllListeners();
      CollectButton.onClick.AddListener(HandleCollectClicked);

      TimeRemaining.gameObject.SetActive(false);

      if(CompletedBar)
      {
        CompletedBar.SetActive(true);
      }
      if(CompletedTick)
      {
        CompletedTick.SetActive(true);
      }
    }
    else
    {
      //Update the fill bar
      UpdateBarFill();

      //Update the duration in case it was changed
      UpdateDuration();

      //Add realtime manager to my gameobject
      TimeManager = gameObject.AddComponent<RealtimeManager>();
      // The callback receives the seconds elapsed since the last tick.
      TimeManager.Add(UpdateRemainingDuration);
    }

    // Makes Update redraw the new subtitle and the portrait layout next frame. The portrait redraw
    // resets visibility and position but not the sprites set above.
    SetDirty();
  }

  private void UpdateRemainingDuration(int elapsedSeconds)
  {
    // With 5 seconds left and a tick of 8, this gives -3, which is clamped to 0 below.
    RemainingDuration -= elapsedSeconds;
    DurationIsDirty = true;
    BarFillIsDirty = true;

    //Perform actions when duration reaches 0
    if (RemainingDuration <= 0)
    {
      // Matches the finished branch of SetActive, and also removes desaturation and draws the full
      // bar.
      RemainingDuration = 0;

      //Disable its desaturation
      UIDesaturate Desat = GetComponentInChildren<UIDesaturate>();
      if(Desat)
      {
        Desat.SetDesaturation(0.0f);
      }

      CollectButton.gameObject.SetActive(true);
      CollectButton.onClick.RemoveAllListeners();
      CollectButton.onClick.AddListener(HandleCollectClicked);

      TimeRemaining.gameObject.SetActive(false);

      if(CompletedBar)
      {
        CompletedBar.SetActive(true);
      }
      if(CompletedTick)
      {
        CompletedTick.SetActive(true);
      }

      UpdateBarFill();

      //Cleanup realtime before we need to for the users sake
      RealtimeManager Manager = gameObject.GetComponent<RealtimeManager>();
      if(Manager)
        Destroy(Manager);

      SetDirty();
    }
  }

  //Collect Button
  void HandleCollectClicked()
  {
    // Disabled so the same bounty cannot be asked for again while BountyManager handles this
    // request.
    CollectButton.interactable = false;

    BountyManager.Instance.CollectBounty(BountyId);
  }
}
