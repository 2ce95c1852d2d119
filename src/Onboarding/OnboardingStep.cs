/*
 * Base for scripted onboarding steps. Each step is a component driven by a StateMachine on the
 * same object: subclasses pass events into it through SendEvent and react in
 * OnStateMachineStateChange. The base keeps cursors into its Messages and Converstations lists and
 * builds one message prefab at a time under the game's or front end's onboarding layer. It
 * registers that message with OnboardingManager and hides it while the shop is open or the
 * letterbox is still moving. Step links and settings round-trip through OnboardingStepConfig,
 * where other steps are stored as ids and resolved back through ConfigResourceManager, and helpers
 * desaturate, pulse or highlight other UI objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

namespace Onboarding
{
	[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
	public abstract partial class OnboardingStep : MonoBehaviour, IConfigResource
	{
		// The order is a guess: the narrator value only indexes the OnboardingManager's (and
		// ConversationUI's) parallel narrator arrays, which are filled in the same order.
		public enum ENarrator
		{
			Amethyst,
			Bree,
			Brom,
			Monty
		}

		[Serializable]
		public class SubStepAnalytics
		{
			// The state whose entry completes this sub-step.
			public string stateName;
			/// <summary>
			/// Passed to Analytics as the name of the completed sub-step, together with its index
			/// in subSteps.
			/// </summary>
			public string eventName;
		}

		[Serializable]
		public class OnboardingMessage
		{
			public OnboardingMessageUI UIPrefab;
			public ENarrator Narrator;
			public string BodyText;
			public bool LetterBox;
			/// <summary>
			/// With this off, CreateMessage removes the message's tap-anywhere object and OK button
			/// input, so the player can't dismiss it by tapping.
			/// </summary>
			public bool OkButton = true;
			public bool UseDimmer = true;
			/// <summary>
			/// When set, the OK button opens the next message instead of running the caller's
			/// callback, which is handed on down the chain.
			/// </summary>
			public bool ChainNextMessage;
			public List<GameObject> ExtraUIElements = new List<GameObject>();
			// Zero keeps the prefab's width and position.
			public float OverrideWidth;
			public Vector2 OverridePos;
		}

		[Serializable]
		public class ConversationList
		{
			public List<ConversationUI.Item> Items = new List<ConversationUI.Item>();
			public bool ExplicitClose;
		}

		[SerializeField]
		private ConfigId configId;

		/// <summary>
		/// These three links are written out as ids by GetConfig and rebuilt from ids by
		/// LoadConfig.
		/// </summary>
		public List<OnboardingStep> FollowOnSteps = new List<OnboardingStep>();
		public List<OnboardingStep> MustAlsoCompleteSteps = new List<OnboardingStep>();
		public OnboardingStep requiredActiveStep;
		public bool analyticsStep;
		public string tutorialType;
		public string tutorialDescription;
		public bool isFinal;

		public List<SubStepAnalytics> subSteps = new List<SubStepAnalytics>();
		public List<OnboardingMessage> Messages = new List<OnboardingMessage>();
		public List<ConversationList> Converstations = new List<ConversationList>();
		public OnboardingManager.OnboardingStringDictionary Strings;

		protected StateMachine SM;
		/// <summary>
		/// Index of the next message CreateNextMessageUI will open, so it also counts the messages
		/// already opened that way.
		/// </summary>
		protected int CurrentMessage;
		protected int CurrentConversation;
		/// <summary>
		/// Root of the message on screen, or null when none; only one exists at a time because
		/// CreateMessageUI destroys the old one first.
		/// </summary>
		protected GameObject UIElementInstance;
		protected OnboardingMessageUI OnboardingMessageUIInstance;
		/// <summary>
		/// Only the latest highlight is kept here, so DestroyHighlight removes just that one.
		/// </summary>
		protected GameObject Highlighter;

		/// <summary>
		/// Passes an onboarding event to this step; true when the step handled it.
		/// </summary>
		public abstract bool SendEvent(string e);

		public bool IsShowingOnboardingMessage()
		{
			// True while a message exists even if UpdateUIActivation has deactivated it for the
			// shop or letterbox.
			if (UIElementInstance != null)
                return true;
			return false;
		}

		public bool ForceActivation { get; set; }

        /// <summary>
        /// o must be null or an OnboardingStepConfig. Ids are appended to the config's lists
        /// without clearing them first.
        /// </summary>
        public virtual void GetConfig(ref ConfigBase o)
        {
            if (o == null)
            {
                o = new OnboardingStepConfig();
            }
            OnboardingStepConfig c = o as OnboardingStepConfig;
            foreach(OnboardingStep s in FollowOnSteps)
            {
                c.followOnSteps.Add(s.Id);
            }
            foreach(OnboardingStep s in MustAlsoCompleteSteps)
            {
                c.mustAlsoCompleteSteps.Add(s.Id);
            }
            if (requiredActiveStep != null)
            {
                c.requiredActiveStep = requiredActiveStep.Id;
            }
            else
            {
                // An empty string stands for "no required step"; LoadConfig reads it back as null.
                c.requiredActiveStep = string.Empty;
            }
            c.analyticsStep = analyticsStep;
            c.tutorialType = tutorialType;
            c.tutorialDescription = tutorialDescription;
            c.isFinal = isFinal;
        }

        /// <summary>
        /// Replaces the step lists with the resources named by the config's ids. An id that can't
        /// be resolved is logged and skipped, so the rebuilt list can be shorter than the id list.
        /// </summary>
        public virtual void LoadConfig(object o)
        {
            OnboardingStepConfig c = o as OnboardingStepConfig;
            FollowOnSteps.Clear();
            foreach(string s in c.followOnSteps)
            {
                OnboardingStep resource = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(s);
                if (resource != null)
                {
                    FollowOnSteps.Add(resource);
                }
                else
                {
                    Debug.LogError($"Failed to find OnboardingStep with ID {s}");
                }
            }
            MustAlsoCompleteSteps.Clear();
            foreach(string s in c.mustAlsoCompleteSteps)
            {
                OnboardingStep resource = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(s);
                if (resource != null)
                {
                    MustAlsoCompleteSteps.Add(resource);
                }
                else
                {
                    Debug.LogError($"Failed to find OnboardingStep with ID {s}");
                }
            }
            if (c.requiredActiveStep == string.Empty)
            {
                requiredActiveStep = null;
            }
            else
            {
                requiredActiveStep = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(c.requiredActiveStep);
                // An unknown id leaves requiredActiveStep null, the same as having no required
                // step, apart from the logged error.
                if (requiredActiveStep == null)
                {
                    Debug.LogError($"Failed to find OnboardingStep with ID {c.requiredActiveStep}");
                }
            }
            analyticsStep = c.analyticsStep;
            tutorialType = c.tutorialType;
            tutorialDescription = c.tutorialDescription;
            isFinal = c.isFinal;
        }

        // Steps turn the ids in their configs back into resources with these, as ConfigBase.Load
        // does.
        protected static T Load<T>(string id) where T : class
        {
            return ConfigBase.Load<T>(id);
        }

        protected static List<T> Load<T>(List<string> ids) where T : class
        {
            return ConfigBase.Load<T>(ids);
        }

        public string Id
        {
            get
            {
                // Null until ResetId has given the component a ConfigId.
                return configId != null ? configId.Value : null;
            }
        }
        public void ResetId()
        {
            configId = new ConfigId();
            configId.ResetValue();
        }
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so each new step
        /// gets a fresh id.
        /// </summary>
        private void Reset()
        {
            ResetId();
        }

		protected virtual void Awake()
		{
			// Patches are applied before the StateMachine is looked up; subclasses send events
			// through SM, so it must be on the same GameObject.
			ApplyConfigPatches();
			SM = GetComponent<StateMachine>();
		}

		/// <summary>
		/// By default a step's message is hidden while the shop UI exists; steps that override this
		/// stay visible.
		/// </summary>
		public virtual bool AllowUIDuringShop{
			get{ return false; }
		}

		protected virtual void LateUpdate()
		{
			// The same check runs in both Update and LateUpdate, so it is evaluated twice per
			// frame.
			UpdateUIActivation();
		}

		protected virtual void Update()
		{
			UpdateUIActivation();
		}

		/// <summary>
		/// A message that wants the letterbox stays hidden until the letterbox is fully on, and one
		/// that doesn't stays hidden until it is fully off. Messages[CurrentMessage-1] is the shown
		/// message when it was opened through CreateNextMessageUI, which increments the cursor
		/// after use. For example, after opening message 0 with LetterBox set, CurrentMessage is 1
		/// and the UI reappears once IsFullyOn returns true.
		/// </summary>
		private void UpdateUIActivation()
		{
			if (UIElementInstance) {
				if (Singleton<ShopUI>.Instance && !AllowUIDuringShop) {
					UIElementInstance.SetActive (false);
				}
                else if (Singleton<LetterBox>.Instance && OnboardingMessageUIInstance && CurrentMessage > 0)
                {
                    if (Messages[CurrentMessage-1].LetterBox && !Singleton<LetterBox>.Instance.IsFullyOn())
                    {
                        UIElementInstance.SetActive(false);
                    }
                    else if (!Messages[CurrentMessage-1].LetterBox && !Singleton<LetterBox>.Instance.IsFullyOff())
                    {
                        UIElementInstance.SetActive(false);
                    }
                    else
                    {
                        UIElementInstance.SetActive(true);
                    }
                }
                else {
					UIElementInstance.SetActive (true);
				}
			}

        }

        public virtual void ApplyConfigPatches()
        {
            if (Singleton<ConfigPatchManager>.Instance != null)
            {
                Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<OnboardingStepConfig>(this, false);
            }
        }

		/// <summary>
		/// Default for steps that claim no events; subclasses list the event names they need to
		/// handle.
		/// </summary>
		public virtual bool NeedsToComplete(string e)
		{
			return false;
		}

		protected GameObject CreateUI(GameObject prefab, Transform container)
		{
			GameObject ui = GameObject.Instantiate (prefab);
			// worldPositionStays false keeps the prefab's own local layout inside the container.
			ui.transform.SetParent (container, false);
			return ui;
		}

		public virtual void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			// Find returns the first sub-step whose stateName matches the new state. IndexOf gives
			// that entry's position, which is reported to Analytics.
			SubStepAnalytics a = subSteps.Find (x => x.stateName == change.To);
			if (a != null) {
				Analytics.OnCompleteOnboardingSubStep(this, subSteps.IndexOf(a), a.eventName);
			}
		}

		protected void DestroyUIElement()
		{
			if (UIElementInstance != null) {
				GameObject.Destroy (UIElementInstance);
				UIElementInstance = null;
			}

			// The manager's active message is cleared even when no element existed.
			Singleton<OnboardingManager>.Instance.ActiveMessage = null;
            OnboardingMessageUIInstance = null;
        }

		/// <summary>
		/// Indexes outside Messages return null without creating anything. The letterbox is
		/// switched on or off to suit the message before the UI is set up.
		/// </summary>
		protected OnboardingMessageUI CreateMessage(int message_i, Transform container)
		{
			if (Messages.Count > 0 && message_i < Messages.Count)
            {
				UIElementInstance = CreateUI (Messages[message_i].UIPrefab.gameObject, container);

                if (Singleton<LetterBox>.Instance)
                {
                    if (Messages[message_i].LetterBox)
                    {
                        Singleton<LetterBox>.Instance.TurnOn(false);
                    }
                    else
                    {
                        Singleton<LetterBox>.Instance.TurnOff(false);
                    }
                }


                OnboardingMessageUI message_ui = UIElementInstance.GetComponent<OnboardingMessageUI>();
                OnboardingMessageUIInstance = message_ui;

                // Filled below with this message's extra elements, which Show/HideExtraUIElements
                // later toggle.
                message_ui.ExtraUIElementInstances = new List<GameObject>();

                Singleton<OnboardingManager>.Instance.ActiveMessage = message_ui;

                UIShowHide[] uis = UIElementInstance.GetComponentsInChildren<UIShowHide>();

                for (int ui_i = 0; ui_i < uis.Length; ui_i++)
                {
                    UIShowHide ui = uis[ui_i];

                    //default initialstate as hiding and only override if not using a new narrator (so show everything if its the same actor)
                    bool show_ui = false;         
                    if (message_i > 0 && Messages[message_i].Narrator == Messages[message_i-1].Narrator)
                    {
                        show_ui = true;
                    }

                    // Only the narrator icon gets the Showing start state, so a repeated
                    // narrator's icon is already visible. For example, if messages 0 and 1 are
                    // both Bree, message 1 starts with its icon shown, while every other
                    // UIShowHide still plays its Show.
                    if (ui.gameObject == message_ui.NarratorIcon.gameObject)
                    {
                        if (show_ui)
                        {
                            ui.InitialState = UIShowHide.EState.Showing;
                        }
                    }

                    ui.Initialise();
                    ui.Show();

                }


                // The element is deactivated at once if the letterbox hasn't reached the state
                // this message wants; UpdateUIActivation turns it back on once it has.
                if (Singleton<LetterBox>.Instance && OnboardingMessageUIInstance && CurrentMessage > 0)
                {
                    if (Messages[message_i].LetterBox && !Singleton<LetterBox>.Instance.IsFullyOn())
                    {
                        UIElementInstance.SetActive(false);
                    }
                    else if (!Messages[message_i].LetterBox && !Singleton<LetterBox>.Instance.IsFullyOff())
                    {
                        UIElementInstance.SetActive(false);
                    }
                }


                if (message_ui)
				{
					// Extra elements are instantiated under the message itself, so they are
					// destroyed along with it.
					foreach(GameObject eui_g in Messages[message_i].ExtraUIElements)
					{
						GameObject eui = null;
						eui = GameObject.Instantiate (eui_g);
						eui.transform.SetParent (message_ui.transform, false);
						message_ui.ExtraUIElementInstances.Add (eui);
					}
					
					// Without an OK button, the tap target and the Button input are removed and
					// the button is deactivated. If there is also no dimmer, its Image and
					// CanvasRenderer are removed as well.
					if (!Messages[message_i].OkButton) {
						if (!Messages[message_i].UseDimmer) {
							GameObject.Destroy (message_ui.OkButton.GetComponent<UnityEngine.UI.Image> ());
							GameObject.Destroy (message_ui.OkButton.GetComponent<CanvasRenderer>());
                        }
                        GameObject.Destroy (message_ui.TapAnywhere);
						GameObject.Destroy (message_ui.OkButton.GetComponent<UnityEngine.UI.Button> ());
						message_ui.OkButton.gameObject.SetActive (false);
					}

                    Color c = message_ui.Dimmer.color;
                    // The dimmer stays in place either way; without UseDimmer it is made fully
                    // transparent.
                    c.a = Messages[message_i].UseDimmer ? 0.75f : 0.0f;
                    message_ui.Dimmer.color = c;

                    message_ui.MessageBody.text = Messages[message_i].BodyText.Localise ();

					// The narrator enum value is used as an index into OnboardingManager's
					// parallel NarratorName, NarratorTextColor, NarratorIconSmall and
					// NarratorBanner arrays.
					message_ui.NarratorName.text = Singleton<OnboardingManager>.Instance.NarratorName[(int)Messages[message_i].Narrator].Localise();
					message_ui.NarratorName.color = Singleton<OnboardingManager>.Instance.NarratorTextColor[(int)Messages[message_i].Narrator];

                    message_ui.NarratorIcon.sprite = Singleton<OnboardingManager>.Instance.NarratorIconSmall[(int)Messages[message_i].Narrator];

                    // The banner sprite is set only when both the prefab has a banner image and
                    // the manager has a sprite for this narrator.
                    if (message_ui.NarratorBanner && Singleton<OnboardingManager>.Instance.NarratorBanner[(int)Messages[message_i].Narrator])
                    {
                        message_ui.NarratorBanner.sprite = Singleton<OnboardingManager>.Instance.NarratorBanner[(int)Messages[message_i].Narrator];
                    }

                    UnityEngine.UI.LayoutElement ly = message_ui.MessageBody.GetComponent<UnityEngine.UI.LayoutElement>();

                    if (ly && Messages[message_i].OverrideWidth > message_i)
					{
						ly.preferredWidth = Messages[message_i].OverrideWidth;
					}

                    if (Messages[message_i].OverridePos != Vector2.zero)
                    {
                        RectTransform tr = message_ui.Container.transform as RectTransform;
                        tr.anchoredPosition = Messages[message_i].OverridePos;
                    }

					return message_ui;
				}
			}

			return null;
		}

		protected bool HasNextMessage()
		{
			// Equivalent to CurrentMessage < Messages.Count. For example, with 3 messages it is
			// true at CurrentMessage 2 and false at 3.
			return Messages.Count > 0 && !(CurrentMessage+1 > Messages.Count);
		}

		protected OnboardingMessageUI CreateNextMessageUI()
		{
			return CreateNextMessageUI(null);
		}

		protected OnboardingMessageUI CreateNextMessageUI(Action on_click_ok)
		{
			// Post-increment: the current index is opened and the cursor advances even if creation
			// fails.
			return CreateMessageUI (CurrentMessage++, on_click_ok);
		}

		protected OnboardingMessageUI CreateMessageUI(int message_i, Action on_click_ok)
		{

            // The previous message is destroyed before the new one is built, so at most one
            // message is on screen.
            DestroyUIElement();

            Transform container = null;

			// The in-game onboarding layer is preferred; the front end's is used only when no Game
			// exists.
			if (Game.Instance) {
				container = Game.Instance.OnboardingUILayer;
			} else if (Singleton<FrontEnd>.Instance) {
				container = Singleton<FrontEnd>.Instance.OnboardingUILayer;
			}

			if (container) {
				OnboardingMessageUI message_ui = CreateMessage (message_i, container);

				if (message_ui) {
					if (message_ui.OkButton) {
						// With chaining, the OK button opens the message at CurrentMessage and
						// passes on_click_ok along. For example, if message 2 chains and message 3
						// doesn't, OK on 2 shows 3, and only OK on 3 runs the callback.
						if (Messages [message_i].ChainNextMessage) {
							//if this message chains the next message from the ok button being pressed
							message_ui.OkButton.onClick.AddListener (() => {
								CreateNextMessageUI (on_click_ok);
							});
						} else {
							//otherwise add custom on click (to wherever the on click is passed through to)
							message_ui.OkButton.onClick.AddListener (() => {
								if (on_click_ok != null) {
									on_click_ok ();
								}
							});
						}
					}
				} else {
					Debug.LogError ("Trying to create next message (" + message_i + ") but there isnt one...");
				}

				return message_ui;
			}

			Debug.LogError ("Unable to find canvas to create onbording ui...");
			return null;
		}

		//conversation
		protected bool HasNextConversation()
		{
			// Equivalent to CurrentConversation < Converstations.Count.
			return Converstations.Count > 0 && !(CurrentConversation+1 > Converstations.Count);
		}

		/// <summary>
		/// Conversation UIs come from OnboardingManager's pool rather than being instantiated, and
		/// any open message is not destroyed.
		/// </summary>
		protected ConversationUI CreateConversationUI(int conversation_i, Action on_click_ok, Action<int> onAdvance = null)
		{
			Transform container = null;

            if (Game.Instance) {
				container = Game.Instance.OnboardingUILayer;
			} else if (Singleton<FrontEnd>.Instance) {
				container = Singleton<FrontEnd>.Instance.OnboardingUILayer;
			}

			if (container) {

				GameObject go = Singleton<OnboardingManager>.Instance.GetPooledUI(Singleton<OnboardingManager>.Instance.ConversationUIPrefab);
				go.transform.SetParent(container, false);
				ConversationUI convo_ui = go.GetComponent<ConversationUI>();

				if (convo_ui) {

                    Singleton<OnboardingManager>.Instance.ActiveConversation = convo_ui;

                    // The close callback returns the object to the pool and clears
                    // ActiveConversation before running on_click_ok.
                    convo_ui.Init(Converstations[conversation_i].Items, Converstations[conversation_i].ExplicitClose, () => {

                        Singleton<OnboardingManager>.Instance.ReturnPooledUI(go);
                        Singleton<OnboardingManager>.Instance.ActiveConversation = null;

						if (on_click_ok != null) {
							on_click_ok ();
						}
					}, onAdvance);

					return convo_ui;
				}
			}

			return null;
		}

		protected ConversationUI CreateNextConversation()
		{
			return CreateNextConversation(null);
		}

		protected ConversationUI CreateNextConversation(Action on_click_ok, Action<int> onAdvance = null)
		{
			// Post-increments the conversation cursor, as CreateNextMessageUI does for messages.
			return CreateConversationUI (CurrentConversation++, on_click_ok, onAdvance);
		}

		public void ShowExtraUIElements()
		{

			// Does nothing when no message is on screen.
			if (OnboardingMessageUIInstance) {
				foreach (GameObject go in OnboardingMessageUIInstance.ExtraUIElementInstances) {
					go.SetActive (true);
				}
			}

		}

		public void HideExtraUIElements()
		{

			if (OnboardingMessageUIInstance) {
				foreach (GameObject go in OnboardingMessageUIInstance.ExtraUIElementInstances) {
					go.SetActive (false);		
				}
			}

		}

		public void AddStrings()
		{
			if (Strings != null) {
				foreach (string k in Strings.Keys) {
					// Each key and value of this step's Strings is handed to
					// OnboardingManager.AddString.
					Singleton<OnboardingManager>.Instance.AddString (k, Strings [k]);
				}

			}
		}

		/// <summary>
		/// A UIDesaturate is added if missing and set to full desaturation. Only the first Button
		/// found in the children, inactive ones included, is made non-interactable.
		/// </summary>
		protected void DisableButton(GameObject go)
		{
			//remove input but set to desaturated version
			UIDesaturate d = go.GetComponent<UIDesaturate> ();
			if (d == null) {
				d = go.AddComponent<UIDesaturate> ();
			}
			d.SetDesaturation (1.0f);

			UnityEngine.UI.Button[] bs = go.GetComponentsInChildren<UnityEngine.UI.Button> (true);

			if (bs.Length > 0) {
				bs [0].interactable = false;
			}
		}

		protected void EnableButton(GameObject go)
		{
			//remove desaturation and enable input
			UIDesaturate d = go.GetComponent<UIDesaturate> ();
			// Unlike DisableButton, no UIDesaturate is added here; an object without one only gets
			// its Button re-enabled.
			if (d) {
				d.SetDesaturation (0.0f);
			}

			UnityEngine.UI.Button[] bs = go.GetComponentsInChildren<UnityEngine.UI.Button> (true);
			if (bs.Length > 0) {
				bs [0].interactable = true;
			}
		}

		protected void AddPulse(GameObject go)
		{
			// FrontEnd's card shop and missions side buttons use FrontEnd's own side-button
			// highlight. Any other object gets a UIPulse, added only if none is there.
			if (Singleton<FrontEnd>.Instance && go == Singleton<FrontEnd>.Instance.cardShopSideButton) {
				Singleton<FrontEnd>.Instance.CreateSideButtonHightlight (Singleton<FrontEnd>.Instance.cardShopSideButton);
			} else if (Singleton<FrontEnd>.Instance && go == Singleton<FrontEnd>.Instance.missionsSideButton) {
				Singleton<FrontEnd>.Instance.CreateSideButtonHightlight (Singleton<FrontEnd>.Instance.missionsSideButton);
			} else {
				UIPulse p = go.GetComponent<UIPulse> ();
				if (p == null) {
					p = go.AddComponent<UIPulse> ();
				}
			}
		}

		protected void RemovePulse(GameObject go)
		{
			// Mirrors AddPulse, removing whichever kind of highlight it would have added.
			if (Singleton<FrontEnd>.Instance && go == Singleton<FrontEnd>.Instance.cardShopSideButton) {
				Singleton<FrontEnd>.Instance.DestroySideButtonHightlight (Singleton<FrontEnd>.Instance.cardShopSideButton);
			} else if (Singleton<FrontEnd>.Instance && go == Singleton<FrontEnd>.Instance.missionsSideButton) {
				Singleton<FrontEnd>.Instance.DestroySideButtonHightlight (Singleton<FrontEnd>.Instance.missionsSideButton);
			} else {
				UIPulse p = go.GetComponent<UIPulse> ();

				if (p != null) {
					p.Remove ();
				}
			}
		}

		protected void HighlightUIItem(GameObject go, float time)
		{
			
			Transform container = null;

			if (Game.Instance) {
				container = Game.Instance.OnboardingUILayer;
			} else if (Singleton<FrontEnd>.Instance) {
				container = Singleton<FrontEnd>.Instance.OnboardingUILayer;
			}

			Vector3 start_scale = Vector3.one * 12.0f;
			Vector3 end_scale = Vector3.one * 1.5f;

			// The highlighter is first parented to the target with a zero anchored position so it
			// is centred on it. It is then moved to the onboarding layer keeping its world
			// position, so it draws above the target without being a child of it.
			Highlighter = GameObject.Instantiate(Singleton<OnboardingManager>.Instance.HighlightPrefab);
			Highlighter.transform.SetParent (go.transform, false);
            (Highlighter.transform as RectTransform).anchoredPosition = Vector3.zero;
			Highlighter.transform.localScale = start_scale;
			Highlighter.transform.SetParent (container, true);

			// iTween tweens the scale from 12 to 1.5 over the given time, calling
			// UpdateHighlightScale on this GameObject by name each update.
			iTween.ValueTo (gameObject, iTween.Hash(
				"from", start_scale,
				"to",  end_scale,
				"time", time,
				"easetype", iTween.EaseType.easeOutCubic,
				"onupdate",  "UpdateHighlightScale"));
		}

		protected void DestroyHighlight()
		{
			GameObject.Destroy (Highlighter);
		}

		private void UpdateHighlightScale(Vector3 scale)
		{
			// The guard keeps a tween that outlives DestroyHighlight from touching a destroyed
			// object.
			if (Highlighter) {
				Highlighter.transform.localScale = scale;
			}
		}

        protected partial class OnboardingStepConfig: ConfigBase
		{
            public List<string> followOnSteps;
            public List<string> mustAlsoCompleteSteps;
            public string requiredActiveStep;
            public bool analyticsStep;
            public string tutorialType;
            public string tutorialDescription;
            public bool isFinal;

            /// <summary>
            /// The lists start empty so GetConfig can append ids straight away.
            /// </summary>
            public OnboardingStepConfig()
            {
                followOnSteps = new List<string>();
                mustAlsoCompleteSteps = new List<string>();
            }
		}
    }
}
