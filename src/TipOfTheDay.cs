/*
 * Holds the tips as a singleton that the config system can read and replace. GetConfig hands the
 * list out in a TipOfTheDayConfig, LoadConfig takes one back, and Awake applies config patches
 * after the base Singleton setup. GetTip picks a random tip and formats its localised title and
 * body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TipOfTheDay : Singleton<TipOfTheDay>, IConfigResource
{
    [Serializable]
    public partial class TipOfTheDayItem
    {
        /// <summary>Localisation keys of the tip's heading and text.</summary>
        public string Title;
        public string Body;
    }

    [SerializeField]
    private ConfigId configId;

    public List<TipOfTheDayItem> Items = new List<TipOfTheDayItem>();

    public void GetConfig(ref ConfigBase o)
    {
        // A null config is created here so the caller gets a filled object; the list reference is
        // shared, not copied.
        if (o == null)
            o = new TipOfTheDayConfig();
        TipOfTheDayConfig tipOfTheDayConfig = o as TipOfTheDayConfig;
        tipOfTheDayConfig.items = Items;
    }

    public void LoadConfig(object o)
    {
        // Anything other than a TipOfTheDayConfig becomes null and throws on the next line.
        TipOfTheDayConfig tipOfTheDayConfig = o as TipOfTheDayConfig;
        Items = tipOfTheDayConfig.items;
    }

    /// <summary>
    /// Null when no ConfigId is assigned.
    /// </summary>
    public string Id => configId != null ? configId.Value : null;

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, giving it a fresh id.
    /// </summary>
    private void Reset() => ResetId();

    protected override void Awake()
    {
        base.Awake();
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        // Skipped when no ConfigPatchManager exists.
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<TipOfTheDayConfig>(this, false);
    }

    public string GetTip()
    {
        if (Items.Count > 0)
        {
            // The int Range excludes its upper bound, so every index can come up. The title is
            // green with a colon, followed by a blank line and the body.
            TipOfTheDayItem tipOfTheDayItem = Items[UnityEngine.Random.Range(0, Items.Count)];
            return string.Format("<color=#00ff00>{0}:</color>\n\n{1}", tipOfTheDayItem.Title.Localise(), tipOfTheDayItem.Body.Localise());
        }

        return string.Empty;
    }

    private partial class TipOfTheDayConfig : ConfigBase
    {
        public List<TipOfTheDayItem> items;
    }
}
