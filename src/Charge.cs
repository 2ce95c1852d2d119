/*
 * Base for components that fill a Counter from StartValue up to EndValue and report when it is
 * full. Subclasses feed it through AddCharge. AddCharge ignores disabled cards, scales the amount
 * by active turn speed modifiers that do not use notches, counts it, and tells each registered
 * IChargeNotify. Fullness is broadcast as an OnFullyCharged message on this GameObject from three
 * places: Awake, UpdateValueFromCounter, and LateUpdate (the last one only after the normalised
 * value has changed). EndValue can be changed by level up data, Extend or SetEndDelta.
 */
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

public abstract partial class Charge : MonoBehaviour, ICardLevelUp, IConfigResource
{
    [Inspect]
    public float StartValue
    {
        get { return this.ChargeCounter.StartValue; }
        set { this.ChargeCounter.StartValue = value; }
    }

    [Inspect]
    public float EndValue
    {
        get { return this.ChargeCounter.EndValue; }
        set { this.ChargeCounter.EndValue = value; }
    }

    /// <summary>
    /// EndValue as it stands in Awake, after config patches. Extend and SetEndDelta are measured
    /// from it.
    /// </summary>
    public float BaseEndValue { get; set; }

    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ChargeConfig();
        }
        // Subclasses create their own config before calling this, so the cast yields their
        // subclass config.
        ChargeConfig c_config = o as ChargeConfig;
        c_config.startValue = this.StartValue;
        c_config.endValue = this.EndValue;
        c_config.levelUpData = this.levelUpData;
    }

    public virtual void LoadConfig(object o)
    {
        ChargeConfig c_config = o as ChargeConfig;
        StartValue = c_config.startValue;
        EndValue = c_config.endValue;
        this.levelUpData = c_config.levelUpData;
    }
    public string Id
    {
        // Null until ResetId has run; Unity calls Reset, and with it ResetId, when the component
        // is added in the editor.
        get { return configId != null ? configId.Value : null; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }
    
    void OnValidate()
    {
        if (levelUpData == null)
        {
            levelUpData = new LevelUpData();
        }
    }
    
    protected partial class ChargeConfig : ConfigBase
    {
        public float startValue;
        public float endValue;
        public LevelUpData levelUpData;
    }

    /// <summary>
    /// Normalised charge, where 1 means full. Setting it scales by EndValue; for example, 0.5 with
    /// EndValue 4 sets the current value to 2.
    /// </summary>
    public float Value
    {
        get { return ChargeCounter.NormalizedValue; }
        set { ChargeCounter.NormalizedValue = value; }
    }

    public void AddItemToNotify( IChargeNotify notify )
    {
        if(NotifyCallbacks == null)
        {
            NotifyCallbacks = new List<IChargeNotify>();
        }

        NotifyCallbacks.Add( notify );
    }
    
    public void AddCharge(float d)
    {
        // A charge on a disabled card gains nothing and notifies nobody.
        if (_Card && _Card.IsDisabled())
        {
            return;
        }

        EffectTarget parentEffectTarget = GetComponent<EffectTarget>();
        if(parentEffectTarget)
        {
            // Only modifiers that do not use notches affect the amount. For example, if their
            // combined factor is 2, d = 1 becomes 2.
            List<TurnSpeedModifier> tsm_list = parentEffectTarget.GetActiveEffectsOfType< TurnSpeedModifier >(false);
            List<TurnSpeedModifier> filtered_tsm_list = new List<TurnSpeedModifier>();
            for(int i=0;i<tsm_list.Count;i++)
            {
                TurnSpeedModifier tsm = tsm_list[i];
                if(tsm != null && tsm.UseNotches == false)
                {
                    filtered_tsm_list.Add(tsm);
                }
            }
            d *= TurnSpeedModifier.GetCombinedFactor( filtered_tsm_list );
        }

        ChargeCounter.Count(d);

        // Listeners are told even when the counter was already capped and did not move.
        SendNotificationToCallbacks( true );
    }

    protected virtual void SendNotificationToCallbacks(bool effective)
    {
        if( NotifyCallbacks != null)
        {
            for(int i=0;i<NotifyCallbacks.Count;i++)
            {
                NotifyCallbacks[i].OnChargeAdded( this, effective );
            }
        }
    }

    void Awake()
    {
        // Patches run first, so patched start and end values are used when the counter is reset
        // below.
        ApplyConfigPatches();

        // _CurrentValue is matched to Value here, so the first LateUpdate sees no change and does
        // not repeat the OnFullyCharged sent below.
        this.ChargeCounter.CurrentValue = ChargeCounter.StartValue;
        _CurrentValue = this.ChargeCounter.NormalizedValue;

        BaseEndValue = EndValue;

        _Card = GetComponent<Card>();

        if (Value >= 1.0f)
        {
            SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// For code that changed ChargeCounter directly. It sends OnFullyCharged whenever the charge is
    /// full, even if nothing changed.
    /// </summary>
    public void UpdateValueFromCounter()
    {
        _CurrentValue = ChargeCounter.NormalizedValue;
        if(Value >= 1.0f)
        {
            SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
        }
    }

    protected virtual void LateUpdate()
    {
        // Exact float comparison against the last seen value. Any change that leaves the value at
        // 1 or above sends the message again.
        if (_CurrentValue != Value)
        {
            if (Value >= 1.0f)
            {
                SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
            }
            _CurrentValue = Value;
        }
    }
    
    public override string ToString()
    {
        // Shows current over end; for example, Value 0.5 with EndValue 3 gives "1.5/3.0".
        return (Value * EndValue).ToString("F1") + "/" + EndValue.ToString("F1");
    }
    
    public void ComputeLevelValues( int level )
    {
        // The level value is computed from the current EndValue, not from BaseEndValue.
        float end = this.EndValue;
        end = levelUpData.ComputeLevelValue( level, end );
        this.EndValue = end;
    }
    
    public string GetLevelValueDescription( int level )
    {
        return levelUpData.ComputeLevelValue(level, EndValue).ToString();
    }
    
    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public KeyValuePair<string, string> GetLevelUpDescription(int prev_level, int new_level)
    {
        ICardLevelUp level_up = this;
        if (level_up != null)
        {
            // Without a duration tag, both strings of the pair are empty.
            string Label = GetDurationTag();
            if (Label != string.Empty)
            {
                // With a previous level, the text shows "old -> new" only when the formatted texts
                // differ. A negative previous level shows the new level's value alone.
                if (prev_level >= 0)
                {
                    string formattedString1 = string.Format(Label.Localise(), level_up.GetLevelValueDescription(prev_level));
                    string compareStr = string.Format(Label.Localise(), level_up.GetLevelValueDescription(new_level));

                    if (formattedString1 != compareStr)
                    {
                        return new KeyValuePair<string, string>("DURATION".Localise(),  string.Format(Label.Localise(), string.Format("{0} -> {1}", level_up.GetLevelValueDescription(prev_level), compareStr)));
                    }

                    return new KeyValuePair<string, string>("DURATION".Localise(), string.Format(Label.Localise(), level_up.GetLevelValueDescription(prev_level)));
                }

                return new KeyValuePair<string, string>("DURATION".Localise(), string.Format(Label.Localise(), level_up.GetLevelValueDescription(new_level)));
            }
        }

        return new KeyValuePair<string,string>(string.Empty, string.Empty);
    }

    public void Extend(float f)
    {
        // Adds a share of the base end value; for example, BaseEndValue 4 and f 0.5 raise EndValue
        // by 2. Repeated calls add up.
        EndValue += BaseEndValue * f;
    }

    public void SetEndDelta(int delta)
    {
        // Sets EndValue relative to the base, not to the current value, and never below 0. For
        // example, base 3 with delta -5 gives 0, and an EndValue of 0 counts as full.
        EndValue = Mathf.Max( 0.0f, BaseEndValue + delta);
    }

    /// <summary>
    /// Counts from StartValue towards EndValue. NormalizedValue is CurrentValue over EndValue, so
    /// 1 means fully charged; an EndValue of 0 or less counts as charged at once.
    /// </summary>
    [System.Serializable]
    public class Counter
    {
        public float StartValue;
        public float EndValue = 1f;
        public float CurrentValue;

        public float NormalizedValue
        {
            get
            {
                if (EndValue <= 0f)
                {
                    return 1f;
                }
                return CurrentValue / EndValue;
            }
            set
            {
                CurrentValue = value * Mathf.Max(0f, EndValue);
            }
        }

        /// <summary>
        /// Adds d. Counting up stops at EndValue (a counter already past a lowered EndValue keeps its
        /// value); counting down is not limited.
        /// </summary>
        public void Count(float d)
        {
            if (d > 0f)
            {
                // For example, current 2, end 3 and d 4 give 3. If EndValue was lowered to 1 while
                // current is 2, the cap is max(1, 2) = 2, so any positive d leaves the value at 2.
                CurrentValue = Mathf.Min(CurrentValue + d, Mathf.Max(EndValue, CurrentValue));
            }
            else
            {
                CurrentValue += d;
            }
        }
    }

    public Counter ChargeCounter = new Counter();

    public LevelUpData levelUpData = new LevelUpData();

    [SerializeField]
    private ConfigId configId;

    protected Card _Card;

    /// <summary>
    /// Normalised value seen at the last check, which LateUpdate uses to detect changes.
    /// </summary>
    private float _CurrentValue;

    /// <summary>
    /// Created by the first AddItemToNotify call. The same listener added twice is notified twice.
    /// </summary>
    private List<IChargeNotify> NotifyCallbacks;

    public virtual void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ChargeConfig>(this, false);
        }
    }

    /// <summary>
    /// The localisation key used to describe the charge's duration, e.g. a number of turns; empty
    /// when the charge has no duration to show.
    /// </summary>
    public virtual string GetDurationTag()
    {
        return string.Empty;
    }
}
