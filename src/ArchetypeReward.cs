/*
 * Holds one archetype as a reward and saves it through ArchetypeRewardConfig by its Id. GetConfig
 * writes the archetype's Id, and LoadConfig turns that Id back into an Archetype through
 * ConfigBase.Load. GiveReward adds the archetype to the session player. Its follow-up work sits in
 * the callback passed to AddArchetype: it queues and shows a hire-hero progress event, refreshes
 * quest card counts, reports the hire to quests and sends the onboarding "HireHero" event.
 */
using UnityEngine;
using Onboarding;

public partial class ArchetypeReward : MonoBehaviour, IConfigResource {
    [SerializeField] private ConfigId configId;

    public Archetype archetype;

    public void GetConfig(ref ConfigBase o) {
        // Any config the caller passed in is always replaced with a new one here, whether or not o
        // was null.
        o = new ArchetypeRewardConfig();

        ArchetypeRewardConfig config = o as ArchetypeRewardConfig;
        config.archetype = archetype.Id;
    }

    public void LoadConfig(object o) {
        ArchetypeRewardConfig config = o as ArchetypeRewardConfig;

        // The stored Id is resolved back to an Archetype instance, so the config only ever carries
        // the Id string.
        archetype = ConfigBase.Load<Archetype>(config.archetype);
    }

    //-----
    // IConfigResource
    //-----

    public string Id {
        get {
            // Returns null when no ConfigId has been assigned yet.
            return configId != null ? configId.Value : null;
        }
    }

    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so every new component
    /// gets a fresh id.
    /// </summary>
    private void Reset() {
        ResetId();
    }

    private void Awake() {
        ApplyConfigPatches();
    }

    //-----
    // Debug
    //-----

    public void ApplyConfigPatches() {
        if (Singleton<ConfigPatchManager>.Instance != null) {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypeRewardConfig>(this, false);
        }
    }

    public void GiveReward() {
        // The notifications are inside the callback, so they run only when AddArchetype invokes
        // it.
        Singleton<Session>.Instance.Player.AddArchetype(archetype, false, "add_archetype", () => {
            Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventHireHero(archetype));
            Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.HireHero);
            Singleton<QuestManager>.Instance.OnRefreshCardCount();
            Singleton<QuestManager>.Instance.OnHireArchetype(archetype);
            Singleton<OnboardingManager>.Instance.SendEvent("HireHero");
        });
	}

    private partial class ArchetypeRewardConfig : ConfigBase {
        public string archetype;
	}
}
