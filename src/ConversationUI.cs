/*
 * Plays a list of conversation items through two actor panels, left (index 0) and right (index 1),
 * using a per-frame state machine in Update. Init copies the items and sets WaitingToStart, and
 * the next Update calls Begin. Begin sets up each side from its first item, shows the portraits
 * that take part, turns on the letterbox and enters Intro. From then on, Update moves to the next
 * state whenever the UIShowHide animations reach the states it waits for. ShowNextItem advances
 * one item per call, and Close starts the outro, after which OnFinished runs. The speaking side is
 * kept at full colour and full scale, while the other side is desaturated and eased toward
 * InactiveScale.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;

// conversations are items in a list messages spoken out of 1 of 2 speech bubbles
// only the active speaker is white, the other is greyed out

public partial class ConversationUI : MonoBehaviour
{
	/// <summary>
	/// Left and Right are cast to int to index ActorUI and match the loops over 0 and 1, so their
	/// order matters; None (2) means no speaker and is only passed to SetActiveSide.
	/// </summary>
	public enum ESide
	{
		Left,	// ActorUI[0]
		Right,	// ActorUI[1]
		None
	}

	/// <summary>
	/// The usual flow is Inactive, then WaitingToStart (set by Init), then Intro (set by Begin),
	/// then a loop through ReadyForNext, ShowingNewItem and WaitingForMovement, then Outro (set by
	/// Close), and back to Inactive.
	/// </summary>
	public enum EState
	{
		Inactive,
		WaitingToStart,
		Intro,
		WaitingForMovement,
		ShowingNewItem,
		ReadyForNext,
		Outro
	}

	[System.Serializable]
	public partial class Item
	{
		/// <summary>
		/// Dialogue shows the side's bubble with BodyText and plays the speech sound, Enter shows
		/// the side's portrait, and Leave hides that side's bubble and portrait.
		/// </summary>
		public enum EType
		{
			Dialogue,
			Enter,
			Leave
		}

		public EType Type;
		public ESide Side;
		public Onboarding.OnboardingStep.ENarrator Narrator;
		public string BodyText;
		/// <summary>
		/// YPos is the Container's anchored y; BubbleYPos is an offset added to the bubble position
		/// captured in Awake.
		/// </summary>
		public int YPos;
		public int BubbleYPos;

		private bool IsDialogue()
		{
			return Type == EType.Dialogue;
		}

	}

	[System.Serializable]
	public partial class Actor
	{
		public RectTransform Container;
		public Image NarratorIcon;
		public Image NarratorBanner;
		public Text NarratorName;
		public Text MessageBody;
		public UIShowHide Bubble;

		// Looked up and captured in ConversationUI.Awake.
		public Image BubbleImage {get;set;}
		public UIDesaturate CharacterDesaturate {get;set;}
		public HorizontalLayoutGroup CharacterLayout {get;set;}
		public UIShowHide CharacterShowHide {get;set;}
		public Vector3 DefaultScale {get;set;}
		public Vector2 BubbleDefaultPos {get;set;}

		public ConversationUI Conversation {get;set;}

		/// <summary>
		/// Called in Begin for each side's first item, and again in ShowNextItem for every item
		/// shown.
		/// </summary>
		public void Set(Item item)
		{
			SetYPos(item.YPos);
			SetBubbleYPos(item.BubbleYPos);
			SetNarrator(item.Narrator);
		}

		public void SetYPos(int y)
		{
			Container.anchoredPosition = new Vector2(0, y);
		}

		/// <summary>
		/// The offset is applied to the captured default, so repeated calls do not add up: a
		/// default of (0, 40) with y 15 gives (0, 55) every time.
		/// </summary>
		public void SetBubbleYPos(int y)
		{
			(Bubble.transform as RectTransform).anchoredPosition = BubbleDefaultPos + new Vector2(0, y);
		}
		
		/// <summary>
		/// The narrator value indexes each parallel array, so every array in the chosen source
		/// needs an entry at that index. When an OnboardingManager instance exists, its arrays are
		/// used instead of this component's.
		/// </summary>
		public void SetNarrator(Onboarding.OnboardingStep.ENarrator narrator)
		{
			int characterHorizontalOffset = 0;

			// if we arent running onboarding we want to use the conversation config variables as they are defined for other uses (not just onboarding)
			if (Onboarding.OnboardingManager.Instance == null)
			{
				NarratorName.text = Conversation.NarratorName[(int)narrator].Localise();
				NarratorName.color = Conversation.NarratorTextColor[(int)narrator];
				NarratorBanner.sprite = Conversation.NarratorBanner[(int)narrator];
				MessageBody.color = Conversation.NarratorBodyTextColor[(int)narrator];
				BubbleImage.color = Conversation.NarratorBubbleTint[(int)narrator];
				NarratorIcon.sprite = Conversation.NarratorIcon[(int)narrator];		
				characterHorizontalOffset = Conversation.CharacterHorizontalOffset[(int)narrator];
			}
			else
		{
				NarratorName.text = Onboarding.OnboardingManager.Instance.NarratorName[(int)narrator].Localise();
				NarratorName.color = Onboarding.OnboardingManager.Instance.NarratorTextColor[(int)narrator];
				NarratorBanner.sprite = Onboarding.OnboardingManager.Instance.NarratorBanner[(int)narrator];
				MessageBody.color = Onboarding.OnboardingManager.Instance.NarratorBodyTextColor[(int)narrator];
				BubbleImage.color = Onboarding.OnboardingManager.Instance.NarratorBubbleTint[(int)narrator];
				NarratorIcon.sprite = Onboarding.OnboardingManager.Instance.NarratorIcon[(int)narrator];	
				characterHorizontalOffset = Onboarding.OnboardingManager.Instance.CharacterHorizontalOffset[(int)narrator];
			}
			// CharacterLayout comes from GetComponent in Awake and can be missing; in that case
			// the horizontal offset is simply not applied.
			if (CharacterLayout)
			{
				CharacterLayout.padding.left = characterHorizontalOffset;
			}
		}		
	}
	
	/// <summary>
	/// Awake, Begin and the loops index elements 0 and 1 directly, so at least two entries are
	/// required.
	/// </summary>
	public Actor[] ActorUI;
	public GameObject NextButton;
	// Portrait scale of the side that is not speaking, and how fast portraits ease to it.
	public float InactiveScale = 0.8f;
	public float ActiveScaleSpeed = 5f;

	// Narrator presentation used outside onboarding, indexed by OnboardingStep.ENarrator.
	public string[] NarratorName;
	public Color[] NarratorTextColor;
	public Color[] NarratorBodyTextColor;
	public Color[] NarratorBubbleTint;
	public Sprite[] NarratorIcon;
	public Sprite[] NarratorBanner;
	public int[] CharacterHorizontalOffset;

	/// <summary>
	/// A private copy, so later changes to the caller's list do not affect a running conversation.
	/// </summary>
	private List<Item> Items;
	/// <summary>
	/// Stays -1 until the first item is shown; Close checks this before hiding a bubble.
	/// </summary>
	private int CurrentItem;
	private EState CurrentState = EState.Inactive;
	private ESide ActiveSide = ESide.None;
	private System.Action OnFinished;
	private System.Action<int> OnAdvance;

	public bool LeaveLetterboxed {get;set;}
	
	/// <summary>
	/// Gives every actor a back-reference and caches components from the icon and its parent. It
	/// also records the default scale and bubble position, which later scaling and offsets are
	/// relative to.
	/// </summary>
	private void Awake()
	{
		for (int i=0; i<ActorUI.Length; ++i)
		{
			ActorUI[i].Conversation = this;
		}

		for(int i = 0; i < 2; ++i)
		{
			ActorUI[i].CharacterDesaturate = ActorUI[i].NarratorIcon.gameObject.GetComponent<UIDesaturate>();
			ActorUI[i].CharacterLayout = ActorUI[i].NarratorIcon.transform.parent.gameObject.GetComponent<HorizontalLayoutGroup>();
			ActorUI[i].CharacterShowHide = ActorUI[i].NarratorIcon.transform.parent.gameObject.GetComponent<UIShowHide>();
			ActorUI[i].BubbleImage = ActorUI[i].Bubble.gameObject.GetComponentInChildren<Image>();
			ActorUI[i].DefaultScale = ActorUI[i].NarratorIcon.transform.localScale;
			ActorUI[i].BubbleDefaultPos = (ActorUI[i].Bubble.transform as RectTransform).anchoredPosition;		
		}


		// When there is no Game instance and the session flags iPhoneX, the panel is inset by
		// iPhoneXSpacer on both the left and the right.
		if (Game.Instance == null && Session.Instance.iPhoneX)
		{
			GetComponent<RectTransform>().offsetMin = new Vector2(Session.Instance.iPhoneXSpacer, 0);
			GetComponent<RectTransform>().offsetMax = new Vector2(-Session.Instance.iPhoneXSpacer, 0);	
		}
	}
		
	// explicit_close means every item is waited on before being destroyed, so you need to close the conversation manually
	// call this before turning off the game object
	public void Init(List<Item> items, bool explicit_close, System.Action on_finished, System.Action<int> onAdvance = null)
	{	
		// NextButton is shown only when explicit_close is true. In that case ShowNextItem stops at
		// the last item and never calls Close itself, so the caller must close the conversation.
		OnFinished = on_finished;
		OnAdvance = onAdvance;
		Items = new List<Item>(items);
		
		for(int i = 0; i < 2; ++i)
		{
			ActorUI[i].Container.gameObject.SetActive(false);
		}
		
		CurrentState = EState.WaitingToStart;
		
		if (NextButton)
		{
			NextButton.SetActive(explicit_close);
		}
		// Reset on every Init, so it has to be set after Init to take effect.
		LeaveLetterboxed = false;
	}
	
	/// <summary>
	/// Runs on the first Update after Init. If the list is empty, no container is active, so Intro
	/// passes at once and ShowNextItem finds item 0 past the end; without a next button, that
	/// closes the conversation.
	/// </summary>
	[Inspect]
	public void Begin()
	{
		CurrentItem = -1;
		if (Items.Count > 0)
		{
			// Clearing to None first makes sure SetActiveSide sees a change and applies the
			// desaturation for the first speaker.
			ActiveSide = ESide.None;
			SetActiveSide(Items[0].Side);
			
			bool left = false;
			bool right = false;
			// Each side is set from its own first item, and the flags record whether that side
			// appears at all. For example, with Left, Right, Left, ActorUI[0] uses item 0,
			// ActorUI[1] uses item 1, and both containers are shown.
			for (int i=0; i<Items.Count; ++i)
			{
				if (Items[i].Side == ESide.Left)
				{
					if (!left)
					{
						ActorUI[0].Set(Items[i]);
					}
					left = true;
				}
				if (Items[i].Side == ESide.Right)
				{
					if (!right)
					{
						ActorUI[1].Set(Items[i]);
					}
					right = true;
				}
			}
			
			ActorUI[0].Container.gameObject.SetActive(left);
			ActorUI[1].Container.gameObject.SetActive(right);
			if (left)
			{
				// Portrait and bubble are forced to Hidden before Show, so the portrait animates
				// in from hidden and the bubble starts closed.
				ActorUI[0].CharacterShowHide.Initialise();
				ActorUI[0].CharacterShowHide.SetState(UIShowHide.EState.Hidden);
				ActorUI[0].Bubble.Initialise();
				ActorUI[0].Bubble.SetState(UIShowHide.EState.Hidden);
				ActorUI[0].CharacterShowHide.Show();
			}
			if (right)
			{
				ActorUI[1].CharacterShowHide.Initialise();
				ActorUI[1].CharacterShowHide.SetState(UIShowHide.EState.Hidden);
				ActorUI[1].Bubble.Initialise();
				ActorUI[1].Bubble.SetState(UIShowHide.EState.Hidden);
				ActorUI[1].CharacterShowHide.Show();
			}

			// Scales are set immediately here; later changes are eased in Update.
			for (int i=0; i<2; ++i)
			{
				float scale = ((int)ActiveSide == i) ? 1 : InactiveScale;
				ActorUI[i].NarratorIcon.transform.localScale = ActorUI[i].DefaultScale * scale;
			}
		}		
		CurrentState = EState.Intro;

		if (LetterBox.Instance)
		{
			LetterBox.Instance.TurnOn(false);
		}

	}
	
	void Update()
	{
		switch (CurrentState)
		{
			case EState.WaitingToStart:
			{
				Begin();
			}
			break;
			case EState.Intro:
			{
				// Intro ends once every active container's portrait reports Showing; sides that
				// are not in the conversation are ignored.
				bool go = true;
				for (int i=0; i<2; ++i)
				{
					if (ActorUI[i].Container.gameObject.activeSelf && ActorUI[i].CharacterShowHide.GetState() != UIShowHide.EState.Showing)
					{
						go = false;
					}
				}
				if (go)
				{
					CurrentState = EState.ReadyForNext;
					ShowNextItem();
				}
			}
			break;
			case EState.WaitingForMovement:
			{
				// Enter and Leave items advance by themselves. This happens once both portraits
				// report either Hidden or Showing, with no tap needed.
				if (ActorUI[0].CharacterShowHide.GetState() == UIShowHide.EState.Hidden || ActorUI[0].CharacterShowHide.GetState() == UIShowHide.EState.Showing)
				{
					if (ActorUI[1].CharacterShowHide.GetState() == UIShowHide.EState.Hidden || ActorUI[1].CharacterShowHide.GetState() == UIShowHide.EState.Showing)
					{
						CurrentState = EState.ReadyForNext;
						ShowNextItem();
					}
				}
				break;
			}
			case EState.ShowingNewItem:
			{
				// A dialogue item becomes ReadyForNext once its bubble reports Showing. It then
				// waits for an outside call to ShowNextItem.
				if (ActorUI[(int)ActiveSide].Bubble.GetState() == UIShowHide.EState.Showing)
				{
					CurrentState = EState.ReadyForNext;
				}
				break;
			}
			case EState.Outro:
			{
				bool go = true;
				for (int i=0; i<2; ++i)
				{
					// The outro finishes only when all active portraits are Hidden and, unless
					// LeaveLetterboxed is set, the letterbox is fully off. OnFinished is then
					// called once, as the state returns to Inactive.
					if (ActorUI[i].Container.gameObject.activeSelf && ActorUI[i].CharacterShowHide.GetState() != UIShowHide.EState.Hidden)
					{
						go = false;
					}
				}

				if (LetterBox.Instance && !LeaveLetterboxed)
				{
					if (!LetterBox.Instance.IsFullyOff())
					{
						go = false;
					}
				}

				if (go)
				{
					CurrentState = EState.Inactive;
					if (OnFinished != null)
					{
						OnFinished();
					}
				}
				break;
			}
		}
			
		// Lerp closes a fraction of the remaining gap each frame. At 60 fps with a speed of 5,
		// that is about 8% per frame, so the scale approaches its target smoothly.
		if (CurrentState == EState.ShowingNewItem || CurrentState == EState.ReadyForNext)
		{
			// update the scale of the portraits for the active/inactive sides
			for (int i=0; i<2; ++i)
			{
				float scale = ((int)ActiveSide == i) ? 1 : InactiveScale;
				ActorUI[i].NarratorIcon.transform.localScale = Vector3.Lerp(ActorUI[i].NarratorIcon.transform.localScale, ActorUI[i].DefaultScale * scale, Time.deltaTime * ActiveScaleSpeed);
			}					
		}		
	}
	
	/// <summary>
	/// Does nothing if the side has not changed. The speaking side gets desaturation 0 and the
	/// other side 1; None greys both.
	/// </summary>
	private void SetActiveSide(ESide active_side)
	{
		if (ActiveSide != active_side)
		{
			switch (active_side)
			{
				case ESide.Left:
				{
					ActorUI[1].CharacterDesaturate.SetDesaturation(1);
					ActorUI[0].CharacterDesaturate.SetDesaturation(0);
				}
				break;
				case ESide.Right:
				{
					ActorUI[0].CharacterDesaturate.SetDesaturation(1);
					ActorUI[1].CharacterDesaturate.SetDesaturation(0);				
				}
				break;
				case ESide.None:
				{
					ActorUI[0].CharacterDesaturate.SetDesaturation(1);
					ActorUI[1].CharacterDesaturate.SetDesaturation(1);
				}
				break;
			}
			ActiveSide = active_side;
		}
	}
	
	/// <summary>
	/// Hides the current bubble and any visible portraits, enters Outro, turns the letterbox off
	/// unless LeaveLetterboxed is set, and hides the next button.
	/// </summary>
	[Inspect]
	public void Close()
	{
		// The bubble is hidden only when an item has been shown.
		if (CurrentItem >= 0 && CurrentItem < Items.Count)
		{
			ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
		}
		for (int i=0; i<2; ++i)
		{
			if (ActorUI[i].Container.gameObject.activeSelf)
			{
				ActorUI[i].CharacterShowHide.Hide();
			}
		}
		CurrentState = EState.Outro;

		if (LetterBox.Instance && !LeaveLetterboxed)
		{
			LetterBox.Instance.TurnOff(false);
		}

		if (NextButton)
		{
			NextButton.SetActive(false);
		}
	}
	
	/// <summary>
	/// Calls are ignored unless the state is ReadyForNext, so taps made during an animation are
	/// dropped.
	/// </summary>
	[Inspect]
	public void ShowNextItem()
	{
		if (CurrentState == EState.ReadyForNext)
		{
			// With explicit close, the conversation stays on the last item here, and OnAdvance is
			// not called.
			if (NextButton.activeSelf && CurrentItem == Items.Count-1)
			{
				return;
			}
			
			int next_item = CurrentItem + 1;
			// OnAdvance is skipped for item 0. With three items and no next button, it receives 1,
			// 2, then 3, where 3 means the list is finished.
			if (OnAdvance != null && next_item != 0)
			{
				OnAdvance(next_item);
			}

			if (SoundManager.Instance != null && next_item < Items.Count && Items[next_item].Type == Item.EType.Dialogue)
			{
				SoundManager.Instance.PlaySound(SoundManager.ESound.SPEECH_BUBBLE);
			}

			// The previous bubble animates out if the list ends, the speaker changes, or the same
			// speaker leaves. If the same speaker keeps talking, the bubble is set straight to
			// Hidden so that Show can animate it back in with the new text.
			if (CurrentItem >= 0)
			{
				if (next_item >= Items.Count)
				{
					ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
				}
				else if (Items[CurrentItem].Side != Items[next_item].Side)
			   	{
					ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
				}
				else if (Items[CurrentItem].Side == Items[next_item].Side && Items[next_item].Type == Item.EType.Leave)
				{
					ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
				}
				else
				{
					ActorUI[(int)Items[CurrentItem].Side].Bubble.SetState(UIShowHide.EState.Hidden);
				}
			}
			
			if (next_item < Items.Count)
			{
				Item item = Items[next_item];
				
				CurrentItem = next_item;
				
				ActorUI[(int)item.Side].Set(item);
				// Enter makes the side active and shows its portrait; WaitingForMovement then
				// advances on its own.
				if (item.Type == Item.EType.Enter)
				{
					SetActiveSide(item.Side);
					ActorUI[(int)item.Side].CharacterShowHide.Show();
					CurrentState = EState.WaitingForMovement;
				}
				else if (item.Type == Item.EType.Leave)
				{
					// Leave clears the active side and hides both the bubble and the portrait of
					// the leaving side.
					SetActiveSide(ESide.None);
					ActorUI[(int)item.Side].Bubble.Hide();
					ActorUI[(int)item.Side].CharacterShowHide.Hide();
					CurrentState = EState.WaitingForMovement;
				}
				else
				{
					SetActiveSide(item.Side);
					ActorUI[(int)item.Side].Bubble.Show();
					ActorUI[(int)item.Side].MessageBody.text = item.BodyText.Localise();
					
					CurrentState = EState.ShowingNewItem;
				}
				
				// if this is the last then show the NEXT button (if it is hidden)
				if (NextButton.activeSelf && CurrentItem == Items.Count-1)
				{
					NextButton.GetComponent<UIShowHide>().Show();
				}
			}
			else if (!NextButton.activeSelf)
			{
				// Passing the end with no next button closes the conversation. With a next button,
				// the early return above stops this from being reached.
				Close();
			}
		}
	}
}
