/*
 * A config resource with no settings of its own. It carries only a ConfigId, creates an empty
 * config when none is supplied, ignores loaded data and applies config patches on Awake.
 */
using UnityEngine;

public partial class CatacombsFailureReward : MonoBehaviour, IConfigResource {
    public void GetConfig(ref ConfigBase o)
    {
        // A config supplied by the caller is kept as it is, and a new one is made only when o is
        // null.
        if (o == null) {
            o = new CatacombsFailureRewardConfig();
        }
    }

    /// <summary>
    /// Nothing is restored, because the config type has no fields.
    /// </summary>
    public void LoadConfig(object o)
    {
    }

    //-----
    // IConfigResource
    //-----

    public string Id {
        get {
            return configId != null ? configId.Value : null;
        }
    }

    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    protected virtual void Reset() {
        ResetId();
    }

    protected virtual void Awake() {
        ApplyConfigPatches();
    }

    //-----
    // Debug
    //-----

    public virtual void ApplyConfigPatches() {
        if (Singleton<ConfigPatchManager>.Instance != null) {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CatacombsFailureRewardConfig>(this, false);
        }
    }

	public class CatacombsFailureRewardConfig : ConfigBase {}

    /// <summary>
    /// Serialized id that backs Id, ResetId and the patch lookup.
    /// </summary>
    [SerializeField] private ConfigId configId;
}
