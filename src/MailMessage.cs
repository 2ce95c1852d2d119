/*
 * Describes one mail message: its type, localisation keys and the prerequisites that gate it,
 * saved to and loaded from a MailMessageConfig where referenced objects pass through
 * ConfigBase.Save and Load. ArePrerequisitesMet reads the current player, the open dungeon
 * sequences and the completed quests. It returns true only when the fame level, location, quest
 * and onboarding checks all pass, in that order, stopping at the first that fails.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class MailMessage : MonoBehaviour, IConfigResource
{
    private partial class MailMessageConfig : ConfigBase
    {
        public string messageType;
        public string titleTag;
        public string textTag;
        public string prerequisiteLocation;
        public List<string> prerequisiteQuests;
        public int prerequisiteFameLevel;
        public string prerequisiteOnboardingStep;

        public MailMessageConfig()
        {
        }
    }

    [SerializeField]
    private ConfigId configId;

    /// <summary>The kind of message, as the mailbox names it.</summary>
    public string messageType;

    /// <summary>Localisation keys of the message's title and body.</summary>
    public string titleTag;
    public string textTag;

    // The message is delivered only once every prerequisite set here is met; see ArePrerequisitesMet.
    /// <summary>A location that must be open; null for none.</summary>
    public DungeonSequence prerequisiteLocation;
    /// <summary>Quests that must all be completed.</summary>
    public List<Quest> prerequisiteQuests = new List<Quest>();
    /// <summary>
    /// Minimum fame level the player needs; a player at level 3 fails a requirement of 5 and passes
    /// one of 3.
    /// </summary>
    public int prerequisiteFameLevel;
    /// <summary>An onboarding step that must be completed; null for none.</summary>
    public Onboarding.OnboardingStep prerequisiteOnboardingStep;

    public void GetConfig(ref ConfigBase o)
    {
        o = new MailMessageConfig();
        MailMessageConfig config = o as MailMessageConfig;

        config.messageType = this.messageType;
        config.titleTag = this.titleTag;
        config.textTag = this.textTag;
        config.prerequisiteLocation = ConfigBase.Save(this.prerequisiteLocation);
        config.prerequisiteQuests = ConfigBase.Save<Quest>(this.prerequisiteQuests);
        config.prerequisiteFameLevel = this.prerequisiteFameLevel;
        config.prerequisiteOnboardingStep = ConfigBase.Save(this.prerequisiteOnboardingStep);
    }

    public void LoadConfig(object o)
    {
        // Expects o to be a MailMessageConfig; with any other type the cast yields null and the
        // next line throws.
        MailMessageConfig config = o as MailMessageConfig;
        this.messageType = config.messageType;
        this.titleTag = config.titleTag;
        this.textTag = config.textTag;
        this.prerequisiteLocation = ConfigBase.Load<DungeonSequence>(config.prerequisiteLocation);
        this.prerequisiteQuests = ConfigBase.Load<Quest>(config.prerequisiteQuests);
        this.prerequisiteFameLevel = config.prerequisiteFameLevel;
        this.prerequisiteOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.prerequisiteOnboardingStep);
    }

    public string Id { get { return configId == null ? null : configId.Value; } }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    private void Reset()
    {
        ResetId();
    }

    //////////////////////////////////////////////////////////////////////
    // Computations
    //////////////////////////////////////////////////////////////////////

    public bool ArePrerequisitesMet()
    {
        if(Session.Instance.Player.FameLevel < this.prerequisiteFameLevel)
            return false;

        if(this.prerequisiteLocation != null)
        {
            // Locations are matched by Id rather than by reference, so a loaded object with the
            // same Id still counts as open; the loop scans the whole list even after a match.
            List<DungeonSequence> locations = DungeonManager.Instance.OpenDungeonSequences;
            bool found = false;
            foreach(DungeonSequence dungeonSequence in locations)
            {
                if(dungeonSequence.Id == this.prerequisiteLocation.Id) {
                    found = true;
                }
            }

            if(!found)
                return false;
        }

        // An empty quest list passes; each quest is looked up by Id in the completed set, and one
        // missing quest rejects the message.
        foreach(Quest quest in this.prerequisiteQuests)
        {
            if(!QuestManager.Instance.CompletedQuests.Contains(quest.Id))
            {
                return false;
            }
        }
        // A null step counts as no requirement and skips the player check.
        if(this.prerequisiteOnboardingStep && !Session.Instance.Player.HasCompletedOnboardingStep(this.prerequisiteOnboardingStep))
        {
            return false;
        }

        return true;
    }
}
