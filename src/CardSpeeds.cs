/*
 * Maps each card speed to its time costs for allies and enemies, a notch count and a UI colour,
 * held in a singleton config resource. GetConfig copies Speeds into a new list inside a
 * CardSpeedsConfig, while LoadConfig takes the config's list directly. Each lookup scans Speeds
 * and uses the first entry whose speed matches the card. An unknown speed logs an error and
 * returns a fallback value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public partial class CardSpeeds : Singleton<CardSpeeds>, IConfigResource
{
    /// <summary>
    /// Speeds starts empty, so every lookup logs an error and falls back until entries are loaded
    /// or serialized.
    /// </summary>
    public CardSpeeds()
    {
        Speeds = new List<CardSpeedEntry>();
    }

    #region Config
    public void GetConfig(ref ConfigBase o)
    {
        o = new CardSpeedsConfig();
        CardSpeedsConfig config = o as CardSpeedsConfig;
        // A new list, so adding or removing entries in Speeds later does not change the config's
        // list.
        config.speeds = new List<CardSpeedEntry>(Speeds);
        config.secondsPerNotch = SecondsPerNotch;
    }

    public void LoadConfig(object o)
    {
        CardSpeedsConfig config = o as CardSpeedsConfig;
        // Takes the config's list itself, so the two share it.
        Speeds = config.speeds;
        SecondsPerNotch = config.secondsPerNotch;
    }

    private partial class CardSpeedsConfig : ConfigBase
    {
        public CardSpeedsConfig()
        {

        }

        public List<CardSpeedEntry> speeds = new List<CardSpeedEntry>();
        public float secondsPerNotch;
    }
    #endregion

    #region IConfigResource
    public string Id
    {
        get
        {
            return configId == null ? null : configId.Value;
        }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    private void Reset()
    {
        ResetId();
    }
    #endregion

    protected override void Awake()
    {
        base.Awake();
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CardSpeedsConfig>(this, false);
        }
    }

    /// <summary>
    /// With ally false it returns EnemyTimeCost, otherwise AllyTimeCost. With no match it returns
    /// 1.0.
    /// </summary>
    public float GetTime(Card card, bool ally)
    {
        foreach (CardSpeedEntry speed in Speeds)
        {
            if (speed.CardSpeed == card.CardSpeed)
            {
                if (!ally)
                {
                    return speed.EnemyTimeCost;
                }

                return speed.AllyTimeCost;
            }
        }

        Debug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
        return 1.0f;
    }

    /// <summary>
    /// Returns 1 notch when no entry matches the card's speed.
    /// </summary>
    public int GetNotches(Card card)
    {
        foreach (CardSpeedEntry speed in Speeds)
        {
            if (speed.CardSpeed == card.CardSpeed)
            {
                return speed.Notches;
            }
        }

        Debug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
        return 1;
    }

    /// <summary>
    /// Returns white when no entry matches the card's speed.
    /// </summary>
    public Color GetColor(Card card)
    {
        foreach (CardSpeedEntry speed in Speeds)
        {
            if (speed.CardSpeed == card.CardSpeed)
            {
                return speed.UIColor;
            }
        }

        Debug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
        return Color.white;
    }

    /// <summary>The speeds a card can have and what each costs.</summary>
    public List<CardSpeedEntry> Speeds;

    /// <summary>Seconds one notch of charging lasts at normal pace.</summary>
    public float SecondsPerNotch = 2f;

    [SerializeField]
    private ConfigId configId;
}
