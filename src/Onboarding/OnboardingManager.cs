/*
 * Runs the onboarding flow. It keeps configured lists of step prefabs, creates them as child
 * objects in Initialise and sends game events to the step instances that are active. The step
 * lists and the rating rule are saved and loaded as IDs through OnboardingManagerConfig in
 * GetConfig and LoadConfig. Initialise must run before the event, query and string methods,
 * because activeSteps and activeStrings are only created there and those methods read them without
 * a null check. CompleteStep marks a step done on the player, unlocks the steps that follow it and
 * gives rewards, partly through a server command whose response grants reward containers.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;

namespace Onboarding
{
	public partial class OnboardingManager : Singleton<OnboardingManager>, IConfigResource
	{
		/// <summary>
		/// Category passed to every GiveReward call made by CompleteStep and the on-demand card
		/// coroutine.
		/// </summary>
		public static string rewardCategory = "onboarding";

		[Serializable]
		public class OnboardingStringDictionary : UDictionary<string,OnboardingString>{}

		[Serializable]
		public class OnboardingString
		{
		}

		[Serializable]
		public class SkipData
		{
			// Steps marked complete and dungeons given full stars when the training ground is
			// skipped.
			public List<OnboardingStep> steps = new List<OnboardingStep>();
			public List<DungeonBase> dungeons = new List<DungeonBase>();
		}

		[SerializeField]
		private ConfigId configId;

		/// <summary>
		/// Prefabs that are created active in Initialise, unless the player has already completed
		/// them.
		/// </summary>
		[SerializeField]
		private List<OnboardingStep> steps = new List<OnboardingStep>();
		/// <summary>
		/// Prefabs that are always created in Initialise, but start inactive unless QuestManager
		/// says they should run. Inactive ones stay as children until UnlockStep turns them on by
		/// name.
		/// </summary>
		[SerializeField]
		private List<OnboardingStep> unlockedSteps = new List<OnboardingStep>();
		/// <summary>
		/// Rating gate used by ShouldAllowRating: this dungeon must be completed and the player
		/// must own at least numArchetypesToAllowRating archetypes.
		/// </summary>
		[SerializeField]
		private DungeonBase dungeonToAllowRating;
		[SerializeField]
		private int numArchetypesToAllowRating;

		/// <summary>
		/// Used by both skip paths in Initialise. SkipDungeons is only read by the SkipOnboarding
		/// path; the training-ground skip uses trainingGroundSkip.dungeons.
		/// </summary>
		public List<Archetype> SkipArchetypes = new List<Archetype>();
		public List<DungeonBase> SkipDungeons = new List<DungeonBase>();
		[SerializeField]
		private SkipData trainingGroundSkip = new SkipData();

		// Narrator presentation, indexed by OnboardingStep.ENarrator.
		public string[] NarratorName;
		public Color[] NarratorTextColor;
		public Color[] NarratorBodyTextColor;
		public Color[] NarratorBubbleTint;
		public Sprite[] NarratorIcon;
		public Sprite[] NarratorIconSmall;
		public Sprite[] NarratorBanner;
		public int[] CharacterHorizontalOffset;

		public GameObject ConversationUIPrefab;
		public GameObject HighlightPrefab;

		public ConversationUI ActiveConversation { get; set; }
		public OnboardingMessageUI ActiveMessage { get; set; }

		private Dictionary<string, GameObject> PooledUIObjects;
		/// <summary>
		/// Step instances that receive events. It stays null until Initialise runs. Update removes
		/// destroyed entries, and OnboardingComplete is true once this list is empty.
		/// </summary>
		private List<OnboardingStep> activeSteps;
		/// <summary>
		/// Keyed onboarding strings. This dictionary is re-created on each Initialise, which drops
		/// any earlier entries.
		/// </summary>
		private Dictionary<string, OnboardingString> activeStrings;

		public OnboardingManager()
		{
		}

		/// <summary>
		/// Returns false, so the skip block in Initialise and the early return in AddStep do not
		/// run.
		/// </summary>
		public bool SkipOnboarding
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Returns false, so the training-ground skip block in Initialise does not run.
		/// </summary>
		public bool SkipTrainingGround
		{
			get
			{
				return false;
			}
		}

	    /// <summary>
	    /// Replaces the caller's object with a new config. Steps are stored as IDs in list order,
	    /// and the dungeon is stored through ConfigBase.Save.
	    /// </summary>
	    public void GetConfig(ref ConfigBase o)
        {
            o = new OnboardingManagerConfig();
            OnboardingManagerConfig oConfig = o as OnboardingManagerConfig;
            foreach (OnboardingStep s in steps)
            {
                oConfig.steps.Add(s.Id);
            }
            foreach (OnboardingStep s in unlockedSteps)
            {
                oConfig.unlockedSteps.Add(s.Id);
            }
            oConfig.dungeonToAllowRatingId = ConfigBase.Save(dungeonToAllowRating);
            oConfig.numArchetypesToAllowRating = numArchetypesToAllowRating;
        }

        /// <summary>
        /// Clears both lists before reading, so loading replaces the lists and does not merge them.
        /// An ID that ConfigResourceManager cannot resolve is logged and dropped, so a loaded list
        /// can be shorter than the saved one.
        /// </summary>
        public void LoadConfig(object o)
        {
            OnboardingManagerConfig oConfig = o as OnboardingManagerConfig;
            steps.Clear();
            foreach (string id in oConfig.steps)
            {
                OnboardingStep step = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(id);
                if(step != null) 
                {
                    steps.Add(step);
                }
                else
                {
                    Debug.LogError("Failed to find OnboardingStep with ID " + id);
                }
            }

            unlockedSteps.Clear();
            foreach (string id in oConfig.unlockedSteps)
            {
                OnboardingStep step = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(id);
                if(step != null) 
                {
                    unlockedSteps.Add(step);
                }
                else
                {
                    Debug.LogError("Failed to find OnboardingStep with ID " + id);
                }
            }

            dungeonToAllowRating = ConfigBase.Load<DungeonBase>(oConfig.dungeonToAllowRatingId);
            numArchetypesToAllowRating = oConfig.numArchetypesToAllowRating;
        }

        public string Id
        {
			// Null when no ConfigId has been assigned.
			get { return (configId != null) ? configId.Value : null; }
        }

        public void ResetId()
        {
            configId = new ConfigId();
            configId.ResetValue();
        }
		 

        /// <summary>
        /// Unity editor callback that runs when the component is added or reset, giving it a fresh
        /// ID.
        /// </summary>
        void Reset()
        {
            ResetId();
        }


		private partial class OnboardingManagerConfig : ConfigBase
        {
			public List<string> steps;
			public List<string> unlockedSteps;
			public string dungeonToAllowRatingId;
			public int numArchetypesToAllowRating;

			public OnboardingManagerConfig()
			{
                steps = new List<string>();
                unlockedSteps = new List<string>();

			}
		}

		/// <summary>
		/// The pool dictionary is made before base.Awake. Config patches are applied after it.
		/// </summary>
		protected override void Awake() 
		{
            PooledUIObjects = new Dictionary<string, GameObject>();
            base.Awake();
            ApplyConfigPatches();

		}

        /// <summary>
        /// Does nothing when no ConfigPatchManager exists.
        /// </summary>
        public void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<OnboardingManagerConfig>(this);
            }
        }

		#region init

		/// <summary>
		/// The order matters. Skip data is applied first, so the steps it marks complete are not
		/// created. Every prefab is then created as a child. Steps that must also be completed, and
		/// steps that follow completed steps, are unlocked last, because UnlockStep only searches
		/// existing children.
		/// </summary>
		public void Initialise()
		{
			if(SkipOnboarding)
			{
				foreach(Archetype archetype in SkipArchetypes)
				{
					if(!Session.Instance.Player.HasArchetype(archetype))
					{
						Session.Instance.Player.AddArchetype(archetype);
					}
				}
				foreach(DungeonBase dungeon in SkipDungeons)
				{
					// Ends as the last sequence that lists the dungeon. A DungeonBase that is not
					// a Dungeon is looked up as null.
					DungeonSequence prevSequence = null;
					foreach(DungeonSequence sequence in DungeonManager.Instance.dungeonSequences)
					{
						if(sequence.dungeons.Contains(dungeon as Dungeon))
						{
							prevSequence = sequence;
						}
					}
					// A dungeon that belongs to no sequence gets no stars and no completion.
					if(prevSequence)
					{
						int numStars = 7;
						Session.Instance.Player.AddDungeonStars(dungeon,numStars);
						QuestManager.Instance.OnCollectStars(dungeon, numStars);
						Session.Instance.Player.OnDungeonComplete(prevSequence,dungeon, true);
						QuestManager.Instance.OnDungeonComplete(dungeon,false);
					}
				}
			}
			activeSteps = new List<OnboardingStep>();
			

			if(SkipTrainingGround)
			{
				foreach(Archetype archetype in SkipArchetypes)
				{
					if(!Session.Instance.Player.HasArchetype(archetype))
					{
						Session.Instance.Player.AddArchetype(archetype);
					}
				}

				// Marking these steps complete here makes AddStep skip them below.
				foreach(OnboardingStep s in trainingGroundSkip.steps)
				{
					Session.Instance.Player.SetOnboardingStepAsComplete(s);
				}

				foreach(DungeonBase dungeon in trainingGroundSkip.dungeons)
				{
					DungeonSequence prevSequence = null;
					foreach(DungeonSequence sequence in DungeonManager.Instance.dungeonSequences)
					{
						if(sequence.dungeons.Contains(dungeon as Dungeon))
						{
							prevSequence = sequence;
						}
					}
					if(prevSequence)
					{
						int numStars = 7;
						Session.Instance.Player.AddDungeonStars(dungeon,numStars);
						QuestManager.Instance.OnCollectStars(dungeon, numStars);
						Session.Instance.Player.OnDungeonComplete(prevSequence,dungeon, true);
						QuestManager.Instance.OnDungeonComplete(dungeon,false);
					}
				}
				
			}

			activeStrings = new Dictionary<string, OnboardingString>();
			foreach(OnboardingStep step in steps)
			{
				AddStep(step, true);
			}

			// Inactive steps are created too, so that UnlockStep can find them later by name.
			foreach(OnboardingStep step in unlockedSteps)
			{
				if(QuestManager.Instance.ShouldOnboardingStepActivate(step))
				{
					AddStep(step, true);
				}
				else
				{
					AddStep(step, false);
				}
			}

			// Runs after every child exists, so that UnlockStep can find the steps it needs.
			foreach(OnboardingStep step in steps)
			{
				CheckForMustAlsoCompleteSteps(step);
			}
			foreach(OnboardingStep step in unlockedSteps)
			{
				CheckForMustAlsoCompleteSteps(step);
			}

			// Steps that follow an already completed step are unlocked on load. A follow-on step
			// that was never created has no child to match, so nothing happens for it.
			foreach(OnboardingStep step in steps)
			{
				if(Session.Instance.Player.HasCompletedOnboardingStep(step) && step.FollowOnSteps != null)
				{
					foreach(OnboardingStep feedbackStep in step.FollowOnSteps)
					{
						UnlockStep(feedbackStep.name);
					}
				}
			}
			foreach(OnboardingStep step in unlockedSteps)
			{
				if(Session.Instance.Player.HasCompletedOnboardingStep(step) && step.FollowOnSteps != null)
				{
					foreach(OnboardingStep feedbackStep in step.FollowOnSteps)
					{
						UnlockStep(feedbackStep.name);
					}
				}
			}
		}

		/// <summary>
		/// Creates nothing for a completed step, or for a step whose requiredActiveStep the player
		/// has already completed. The copy is parented to this manager. Unity names the copy
		/// "&lt;prefab&gt;(Clone)", which is why UnlockStep matches by prefix. Only active copies
		/// go into activeSteps and add their strings.
		/// </summary>
		public void AddStep(OnboardingStep step, bool active)
		{
			if(SkipOnboarding)
			{
				return;
			}

            bool hasCompleted = Session.Instance.Player.HasCompletedOnboardingStep(step);
            if (!hasCompleted)
            {     
				// Example: with requirement R, the step is created while R is incomplete and
				// skipped once R is complete. With no requirement it is always created.
				if(step.requiredActiveStep == null || !Session.Instance.Player.HasCompletedOnboardingStep(step.requiredActiveStep))
				{
                    GameObject go = Instantiate(step.gameObject);
                    go.SetActive(active);
					go.transform.SetParent(transform);

					if(active)
					{
						OnboardingStep oStep = go.GetComponent<OnboardingStep>();
						if(oStep)
						{
							oStep.AddStrings();
							activeSteps.Add(oStep);
						}
					}
				}
			}
		}

		/// <summary>
		/// Only acts when the step itself is completed. Each of its MustAlsoCompleteSteps that is
		/// still incomplete is unlocked and forced to activate. If no child matches, UnlockStep
		/// returns null and no flag is set.
		/// </summary>
		public void CheckForMustAlsoCompleteSteps(OnboardingStep step)
		{
			if (Session.Instance.Player.HasCompletedOnboardingStep(step))
			{
				foreach(OnboardingStep activatedStep in step.MustAlsoCompleteSteps)
				{
					if(!Session.Instance.Player.HasCompletedOnboardingStep(activatedStep))
					{
						OnboardingStep os = UnlockStep(activatedStep.name);
						if(os != null)
						{
							os.ForceActivation = true;
						}	
					}
				}
			}
		}
			
		public void UnlockStep(OnboardingStep step)
		{
			UnlockStep(step.name);
		}

		/// <summary>
		/// Activates the first child, in sibling order, whose name starts with name. "Intro"
		/// matches "Intro(Clone)", and it would also match "Intro2(Clone)" if that came first. The
		/// child is activated and added to activeSteps even if it was already active. The return
		/// value is null when nothing matches or when the child has no OnboardingStep.
		/// </summary>
		public OnboardingStep UnlockStep(string name)
        {
			foreach (Transform child in transform)
			{
				if (child.gameObject.name.StartsWith(name))
				{
					child.gameObject.SetActive(true);

					Debug.Log("Activating step: " + child);
					OnboardingStep step = child.GetComponent<OnboardingStep>();
					if(step)
					{
						step.AddStrings();
						activeSteps.Add(step);
					}
					return step;
				}
			}

			return null;
        }

		/// <summary>
		/// Returns every entry in activeSteps that is a T, in list order. Whether a step's object
		/// is active is not checked.
		/// </summary>
		public List<T> GetSteps<T>()  where T : OnboardingStep
		{
			List<T> outSteps = new List<T>();
			for(int i = 0; i < activeSteps.Count; i++)
			{
				T tStep = activeSteps[i] as T;
				if(tStep != null)
				{
					outSteps.Add(tStep);
				}
			}

			return outSteps;
		}

		/// <summary>
		/// Returns the first entry in activeSteps that is a T, or null.
		/// </summary>
		public T GetStep<T> () where T : OnboardingStep
		{
			for(int i = 0; i < activeSteps.Count; i++)
			{
				T tStep = activeSteps[i] as T;
				if(tStep != null)
				{
					return tStep;
				}
			}

			return null;
		}
			
		/// <summary>
		/// Compares only the interfaces the step implements with t for equality, so passing a class
		/// type never matches. Returns the first match or null.
		/// </summary>
		public UnityEngine.Object GetStep (Type t) 
		{
			for(int i = 0; i < activeSteps.Count; i++)
			{
				OnboardingStep step = activeSteps[i];
				if(step == null)
				{
					continue;
				}
				Type[] types = step.GetType().GetInterfaces();
				foreach(Type type in types)
				{
					if(type == t)
					{
						return step;
					}
				}
			}
			
			return null;
		}
			
		/// <summary>
		/// Only steps whose object is active receive the event. Because of the short-circuit ||,
		/// once one step returns true the later steps in the list do not get the event. The result
		/// is true if any step handled it.
		/// </summary>
		public bool SendEvent(string e)
		{
			bool hasCompleted = false;
			for(int i = 0; i < activeSteps.Count; i++)
			{
				OnboardingStep step = activeSteps[i];

				if (step == null) 
				{
					continue;
				}
				if (step.gameObject == null) 
				{
					continue;
				}
				if(!step.gameObject.activeSelf)
				{
					continue;
				}
				hasCompleted = hasCompleted || step.SendEvent(e);
			}
			return hasCompleted;
		}

		/// <summary>
		/// Unlike SendEvent, delivers the event to every active step and ignores what they return.
		/// </summary>
		public void SendEventToAll(string e)
		{
			for(int i = 0; i < activeSteps.Count; i++)
			{
				OnboardingStep step = activeSteps[i];
				if (step == null) 
				{
					continue;
				}
				if (step.gameObject == null) 
				{
					continue;
				}
				if(!step.gameObject.activeSelf)
				{
					continue;
				}
				step.SendEvent (e);
			}
		}

		/// <summary>
		/// Returns false as soon as any live entry in activeSteps still needs to complete e,
		/// whether or not its object is active. An empty list gives true.
		/// </summary>
		public bool HasCompleted(string e)
		{
			bool hasCompleted = true;
			for(int i = 0, c = activeSteps.Count; i < c; i++)
			{
				OnboardingStep step = activeSteps[i];

				if(step)
				{
					if(step.NeedsToComplete(e))
					{
						return false;
					}
				}				
			}
			return true;
		}

		/// <summary>
		/// True if any active step that implements IDisableMapItems disables location l.
		/// </summary>
		public bool IsMapLocationLocked(FrontEnd.MapLocation l)
		{
			for(int i = 0; i < activeSteps.Count; i++)
			{
				OnboardingStep step = activeSteps[i];
				if (step == null) 
				{
					continue;
				}
				if (step.gameObject == null) 
				{
					continue;
				}
				if(!step.gameObject.activeSelf)
				{
					continue;
				}
				IDisableMapItems disablable = step as IDisableMapItems;
				if(disablable != null && disablable.IsDisabled(l))
				{
					return true;
				}
			}
			return false;
		}

        #endregion

		/// <summary>
		/// Removes destroyed steps from activeSteps; Unity's == null is true for destroyed objects.
		/// Steps that destroy themselves when finished leave the list this way, which lets
		/// OnboardingComplete become true.
		/// </summary>
		void Update()
		{
			int count = 0;
			if(activeSteps != null)
			{
				count = activeSteps.Count;
			}

			int count2 = 0;
			if(activeSteps != null)
			{
				// Walking backwards keeps RemoveAt from shifting entries that have not yet been
				// checked.
				for(int i = activeSteps.Count-1; i >= 0; i--)
				{
					if(activeSteps[i] == null)
					{
						activeSteps.RemoveAt(i);
					}
				}
				count2 = activeSteps.Count;

			}


		}

		/// <summary>
		/// False before Initialise. Inactive unlocked steps were never added to activeSteps, so
		/// they do not hold this false.
		/// </summary>
		public bool OnboardingComplete
		{
			get
			{
				return (activeSteps != null && activeSteps.Count == 0);
			}
		}

        /// <summary>
        /// Clears the cached open dungeon sequences even when the step is already complete, and
        /// only then returns early. A step with RewardContainer components sends those IDs to the
        /// server and gives no local rewards. A step without them gives its Reward,
        /// FeederCardReward and CraftingMaterialReward components locally and sends the Reward IDs.
        /// The action runs only after the server response and any on-demand card loads.
        /// </summary>
        public void CompleteStep(OnboardingStep s, Action action = null)
        {
			Singleton<DungeonManager>.Instance.CachedOpenDungeonSequences = null;

            if (Session.Instance.Player.HasCompletedOnboardingStep(s))
            {
                return;
            }

            if (s.analyticsStep)
            {
                Analytics.OnCompleteOnboardingStep(s);
            }

            // Marked complete before the follow-on steps are unlocked, and before anything else
            // can call CompleteStep again for the same step.
            Session.Instance.Player.SetOnboardingStepAsComplete(s);
            if (s.FollowOnSteps != null)
            {
                foreach (OnboardingStep feedbackStep in s.FollowOnSteps)
                {
                    UnlockStep(feedbackStep.name);
                }
            }

            List<string> rewardContainers = new List<string>();
            foreach (RewardContainer reward in s.GetComponents<RewardContainer>())
            {
                rewardContainers.Add(reward.Id);
            }

            List<string> rewardIds = new List<string>();

            if (rewardContainers.Count == 0)
            {
                foreach (Reward reward in Reward.GetSortedRewards(s.gameObject))
                {
                    reward.GiveReward(rewardCategory, false);
                    rewardIds.Add(reward.Id);
                }

                foreach (FeederCardReward reward in s.GetComponents<FeederCardReward>())
                {
                    reward.GiveReward(rewardCategory);
                }

                foreach (CraftingMaterialReward reward in s.GetComponents<CraftingMaterialReward>())
                {
                    reward.GiveReward(rewardCategory);
                }
            }

            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "complete_onboarding_step";
            command.args.Add("onboarding_step", s.Id);
            command.args.Add("rewards", rewardIds);
			command.args.Add("reward_containers", rewardContainers);
			
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            // Expects a JArray whose first element has a "resp" object with "addedcards" and
            // "completeonboardingrewardcontainers". Each container ID is resolved; a missing one
            // is logged and skipped. A container with an on-demand card that is not yet loaded is
            // granted after its coroutine loads it; every other container is granted at once with
            // the added cards.
            packet.validate = (object response) =>
            {
                JArray responseArray = response as JArray;
                JObject resp = responseArray[0]["resp"] as JObject;
                JArray addedCardArr = resp["addedcards"] as JArray;
                List<Card.CardPersistence> addedCards = new List<Card.CardPersistence>();
                foreach (JToken jToken in addedCardArr)
                {
                    // Converts each token into a card record by serializing it to JSON and
                    // deserializing it again.
                    addedCards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(jToken)));
                }

                List<string> onboardingRewardContainers = JsonConvert.DeserializeObject<List<string>>(resp["completeonboardingrewardcontainers"].ToString());



                List<OnDemandCard> onDemandCards = new List<OnDemandCard>();
                foreach (string id in onboardingRewardContainers)
                {
                    RewardContainer reward = Singleton<ConfigResourceManager>.Instance.GetResource<RewardContainer>(id);
                    if (reward == null)
                    {
                        Debug.LogError("Reward container with id: " + id + " not found");
                        continue;
                    }

                    if (reward.IsOnDemandCard() && !reward.onDemandCard.IsLoaded)
                    {
                        StartCoroutine(RewardOnDemandCard(reward, addedCards));
                        onDemandCards.Add(reward.onDemandCard);
                    }
                    else
                    {
                        reward.GiveReward(rewardCategory, false, addedCards);
                    }
                }

                Debug.Log("Server response: " + response);
                // The action waits until all on-demand cards have loaded. Otherwise it runs at
                // once.
                if (onDemandCards.Count > 0)
                {
                    StartCoroutine(WaitUntilAllCardsLoaded(onDemandCards, action));

                }
                else if (action != null)
                {
                    action();
                }

                return true;
            };
            CommandManager.Instance.AddPacket(packet);
        }

        private IEnumerator RewardOnDemandCard(RewardContainer reward, List<Card.CardPersistence> added_cards)
        {
            yield return reward.onDemandCard.Load(this);
            reward.GiveReward(rewardCategory, false, added_cards);
        }

        /// <summary>
        /// Shows the connecting UI and checks each card once per frame until it reports loaded,
        /// then hides the UI and runs the action. Cards that are already loaded add no wait. Push
        /// and Pop must stay paired.
        /// </summary>
        private IEnumerator WaitUntilAllCardsLoaded(List<OnDemandCard> cards, Action action)
        {
            ConnectingUI.Instance.Push();
            foreach (OnDemandCard card in cards)
            {
                while (!card.IsLoaded)
                {
                    yield return new WaitForEndOfFrame();
                }
            }
            ConnectingUI.Instance.Pop();

            if (action != null)
            {
                action();
            }
        }

        #region Strings

        public bool HasString(string key)
        {
            return activeStrings.ContainsKey(key);
        }

        public OnboardingString GetString(string key)
        {
            if(activeStrings.ContainsKey(key))
            {
                return activeStrings[key];
            }
            return null;
        }

        public void AddString(string key, OnboardingString str)
        {
            // Dictionary.Add throws if the key already exists.
            activeStrings.Add(key, str);
        }

        public void RemoveString(string key)
        {
            // A missing key is ignored.
            if(activeStrings.ContainsKey(key))
            {
                activeStrings.Remove(key);    
            }
        }

        #endregion

        /// <summary>
        /// Scans the direct children rather than activeSteps. Only children whose object is active
        /// are asked.
        /// </summary>
        public bool IsShowingOnboardingMessage()
        {
            for(int i = 0, c = transform.childCount; i < c; i++)
            {
                Transform t = transform.GetChild(i);
                if(t.gameObject.activeSelf)
                {
                    OnboardingStep g = t.GetComponent<OnboardingStep>();
                    if(g && g.IsShowingOnboardingMessage())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void PromptForRatingIfAppropriate(float delay) 
		{
			// Invoke looks the method up by name after delay seconds, so renaming
			// ImmediatePromptForRatingIfAppropriate breaks this call without a compile error.
			Invoke("ImmediatePromptForRatingIfAppropriate", delay);
		}

        public void ImmediatePromptForRatingIfAppropriate() 
		{
			// The prompt is shown only if the player flag is set, no RatingPrompt instance exists
			// and the rating rule passes. Passing false to SetParent keeps the prefab's local
			// layout under the canvas.
			if(Session.Instance.Player.ShowRatingPrompt && RatingPrompt.Instance == null
				&& ShouldAllowRating())
			{
				GameObject go = GameObject.Instantiate(Globals.Instance.ratingPromptPrefab);
				go.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
			}
		}

		/// <summary>
		/// The "AllowRatingPrompt" event goes through SendEvent, so active steps also receive it
		/// and may act on it. If no step accepts it, the dungeon rule applies. Example: with a
		/// threshold of 3, a player who has completed the dungeon and owns 3 archetypes passes, and
		/// one who owns 2 does not. With no dungeon set, the result is false.
		/// </summary>
		public bool ShouldAllowRating()
		{
			if(SendEvent("AllowRatingPrompt"))
			{
				return true;
			}

			if(dungeonToAllowRating && Session.Instance.Player.HasCompletedDungeon(dungeonToAllowRating))
            {
                if(Session.Instance.Player.Archetypes.Count >= numArchetypesToAllowRating)
                {
                    return true;
                }
            }
            return false;
        }

		public GameObject GetPooledUI(GameObject prefab)
		{
			// Makes a new copy on each call. ReturnPooledUI destroys it, so the two calls must be
			// paired.
			GameObject instance = GameObject.Instantiate(prefab);
			return instance;
		}

		public void ReturnPooledUI(GameObject instance)
		{
			Destroy(instance);
		}

		public bool IsStepActive(OnboardingStep step)
		{
			// Matches by Id rather than by instance, so any active copy of the same step counts.
			return activeSteps.FindIndex(x => x.Id == step.Id) > -1;
		}

    }
}
