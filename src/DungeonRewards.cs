/*
 * A config resource that carries only a ConfigId. Its config type has no fields, so GetConfig only
 * ensures an object exists and LoadConfig reads nothing.
 */
using UnityEngine;

public partial class DungeonRewards : MonoBehaviour, IConfigResource
{
    [SerializeField]
    private ConfigId configId;

    public string Id {
        get {
            return configId != null ? configId.Value : null;
        }
    }
    
    /// <summary>
    /// Gives a new ConfigId with a regenerated value. This class has no Reset or Awake, so the id
    /// is never assigned automatically.
    /// </summary>
    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    public void GetConfig(ref ConfigBase o) {
        if (o == null) {
            o = new DungeonRewardsConfig();
        }

        DungeonRewardsConfig config = o as DungeonRewardsConfig;
    }

    public void LoadConfig(object o) {
        DungeonRewardsConfig config = o as DungeonRewardsConfig;
    }

    protected class DungeonRewardsConfig : ConfigBase {
    }
}
