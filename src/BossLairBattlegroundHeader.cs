/*
 * Builds the banner text that lists the current boss event's aura, rebuilding it every frame.
 * OnEnable sets the boss name and banner colour, then caches the localised aura descriptions and
 * their colours in parallel arrays. Update rebuilds the text from those arrays in one reused
 * StringBuilder. An aura colour with zero alpha is drawn as an animated rainbow, with one colour
 * tag per character.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class BossLairBattlegroundHeader : MonoBehaviour {

    private const string BOSS_AURA_TEXT_KEY = "BL_BOSS_AURA";

    [SerializeField] private Text _bossNameText;
    [SerializeField] private Text _battlegroundText;
    [SerializeField] private Image _bannerBackgroundImage;

    private string[] auraStrings;
    private Color[] auraStringColours;
    private readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();

    private void OnEnable()
    {
        _bossNameText.text = Singleton<BossLairManager>.Instance.BossLocName;
        
        BossEvent bossEventInfo = Singleton<BossLairManager>.Instance.CurrBossEvent;

        if(bossEventInfo == null)
        {
            // The arrays keep whatever an earlier enable stored, and on a first enable they stay
            // null, so Update writes nothing.
            return;
        }

        if (_bannerBackgroundImage != null)
        {
            _bannerBackgroundImage.color = Singleton<CardManager>.Instance.ElementSprites[(int)bossEventInfo.bossElement].dungeonInfoColor;
        }

        List<ArchetypeAbilityPerformer> allAbilitiesList = new List<ArchetypeAbilityPerformer>();
        // Only the aura ability is collected, so both arrays hold zero or one entry.
        if (Singleton<BossLairManager>.Instance.CurrBossEvent.auraAbility != null)
            allAbilitiesList.Add(Singleton<BossLairManager>.Instance.CurrBossEvent.auraAbility);

        auraStrings = new string[allAbilitiesList.Count];
        auraStringColours = new Color[allAbilitiesList.Count];
        for (int i = 0; i < allAbilitiesList.Count; i++)
        {
            auraStrings[i] = allAbilitiesList[i].bossLairLocDescKey.Localise();
            auraStringColours[i] = allAbilitiesList[i].bossLairLocDescTextColour;
        }

        UpdateBattlefieldText(); 
    }

    private void Update()
    {
        UpdateBattlefieldText(); 
    }

    void UpdateBattlefieldText()
    {
        if(auraStrings == null || auraStrings.Length == 0)
        {
            return;
        }
        sb.Length = 0; // Apparently this is the fastest way to clear a String Builder (better than allocating a new one)
        sb.Append(BOSS_AURA_TEXT_KEY.Localise());
        sb.Append(' ');
        for (int j = 0; j < auraStrings.Length; j++)
        {
            if(auraStrings[j] == null)
            {
                continue;
            }

            if(auraStringColours[j].a != 0)
            {
                // The tag takes only RGB, so any nonzero alpha gives a solid colour.
                sb.Append("<color=#" + ColorUtility.ToHtmlStringRGB(auraStringColours[j]) + ">" + auraStrings[j] + "</color>");
            }
            else
            {
                // Character i gets the input t/2 − i × increment. With 10 characters the increment
                // is 0.06665, so the inputs run from t/2 down to t/2 − 0.59985 and shift as real
                // time passes.
                float brightnessDecimal = Time.realtimeSinceStartup / 2f;
                float decimalIncrement = (1f - 0.3335f) / auraStrings[j].Length; // 0.3335f is determined from GetRainboxColorFromDecimal 
                for (int i = 0; i < auraStrings[j].Length; i++)
                {
                    sb.Append("<color=#");
                    sb.Append(ColorUtility.ToHtmlStringRGB(BossLairBossDetailsPanel.GetRainboxColorFromDecimal(brightnessDecimal - decimalIncrement * i)));
                    sb.Append('>');
                    sb.Append(auraStrings[j][i]);
                    sb.Append("</color>");
                }
                
            }

            // Check if we should add the comma
            if(j != auraStrings.Length - 1)
            {
                // A trailing separator is left only when the last entry is null and is skipped.
                sb.Append(", ");
            }
        }

        // Update the text
        _battlegroundText.text = sb.ToString();
    }
}
