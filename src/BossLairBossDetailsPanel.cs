/*
 * Fills the boss lair boss details panel from BossLairManager's state: boss or minion view, name,
 * level, health, damage per turn, element visuals, aura and passives. Refresh does the full fill.
 * Update then redraws only the aura line each frame, so that a rainbow aura can animate. OnEnable
 * and OnDisable pair increments and decrements on the shared BossLairBossVisualManager reference
 * count, which keeps its model camera running while a panel that shows the model is enabled. The
 * button handlers open the passive info UI for the aura or for one of the first three passives.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Element = Card.ECardElement;

public partial class BossLairBossDetailsPanel : BossLairUIElement
{
    /// <summary>
    /// These are localisation keys. The first three are localised once in Awake, while the aura key
    /// is localised again on every aura draw.
    /// </summary>
    private const string BOSS_MINIONS_TEXT_KEY = "BL_BOSS_MINIONS";
    private const string BOSS_MINIONS_KILLED_TEXT_KEY = "BL_BOSS_MINIONS_KILLED";
    private const string BOSS_DPS_TEXT_KEY = "BL_BOSS_DAMAGE_PER_TURN";
    private const string BOSS_DEFEATED_TEXT_KEY = "BL_BOSS_DEFEATED";
    private const string BOSS_AURA_TEXT_KEY = "BL_BOSS_AURA";

    public GameObject bossActiveElements;
    public GameObject bossOnCooldownElements;
    public TextMeshProUGUI bossDefeatedText;
    public TextMeshProUGUI bossMinionsText;
    public TextMeshProUGUI minionsKilledText;
    public RectTransform bossVisualPosition;
    public RectTransform minionVisualPosition;
    public bool doBossVisualHeadshot;
    public TextMeshProUGUI bossNameValueText;
    public TextMeshProUGUI bossLevelValueText;
    public TextMeshProUGUI bossHPValueText;
    public TextMeshProUGUI bossDmgValueText;
    public Image healthBarFG;
    public Image bossElementImage;
    public TextMeshProUGUI bossElementText;
    public Image[] bannerImages;
    public Image[] elementColourPanels;
    public TextMeshProUGUI bossBattlegroundEffectText;
    public TextMeshProUGUI[] bossPassiveTexts;
    public Button[] bossPassiveInfoButtons;
    public TextMeshProUGUI bossSinglePassiveText;

    /// <summary>
    /// These hold format strings localised in Awake. rawAuraString is instead set by each Refresh
    /// and read by the per-frame aura redraw.
    /// </summary>
    private string rawMinionsText;
    private string rawMinionsKilledText;
    private string rawDPSText;
    private string rawAuraString;
    /// <summary>
    /// The builder is created once and cleared with Length = 0 before each rainbow redraw, so it
    /// can be reused every frame.
    /// </summary>
    private StringBuilder sb;
    /// <summary>
    /// This static colour table is shared by all panels. It is built on first use from the element
    /// tints, skipping element entry 0.
    /// </summary>
    private static Color[] rainbow;

	public BossLairBossDetailsPanel()
    {
        sb = new StringBuilder();
    }

    void Awake()
    {
        rawMinionsText = BOSS_MINIONS_TEXT_KEY.Localise();
        rawMinionsKilledText = BOSS_MINIONS_KILLED_TEXT_KEY.Localise();
        rawDPSText = BOSS_DPS_TEXT_KEY.Localise();
    }

    protected override void OnEnable()
    {
        // Only panels that have a model viewport take a reference. OnDisable releases it under the
        // same condition, so the counts stay paired.
        if(bossVisualPosition != null)
        {
            Singleton<BossLairBossVisualManager>.Instance.IncrementRefCount();
        }

        base.OnEnable();
    }

    void OnDisable()
    {
        // When the singleton no longer exists, the decrement is skipped.
        if (bossVisualPosition != null && Singleton<BossLairBossVisualManager>.Instance != null)
        {
            Singleton<BossLairBossVisualManager>.Instance.DecrementRefCount();
        }
    }

    // full panel refresh called when the player opens the panel
    public override void Refresh()
    {
        // These two conditions are exact negations of each other, so exactly one of the active and
        // cooldown groups is shown.
        bossActiveElements.SetActive(!Singleton<BossLairManager>.Instance.IsBossOnCooldown || Singleton<BossLairManager>.Instance.HasCompletedBossEvent);
        bossOnCooldownElements.SetActive(Singleton<BossLairManager>.Instance.IsBossOnCooldown && !Singleton<BossLairManager>.Instance.HasCompletedBossEvent);

        if (bossDefeatedText != null)
        {
            bossDefeatedText.gameObject.SetActive(Singleton<BossLairManager>.Instance.HasCompletedBossEvent);
            bossDefeatedText.text = BOSS_DEFEATED_TEXT_KEY.Localise();
        }

        bossMinionsText.text = string.Format(rawMinionsText, Singleton<BossLairManager>.Instance.BossLocName);
        minionsKilledText.text = string.Format(rawMinionsKilledText, Singleton<BossLairManager>.Instance.NumMinionsKilled.ToString());

        // get cutoff screen imsge
        if (bossVisualPosition != null)
        {
            // The boss model goes with the active state and the minion model with the cooldown
            // state. This matches the two element groups set above.
            if (!Singleton<BossLairManager>.Instance.IsBossOnCooldown || Singleton<BossLairManager>.Instance.HasCompletedBossEvent)
            {
                Singleton<BossLairBossVisualManager>.Instance.SetModelToShow(true);
                Singleton<BossLairBossVisualManager>.Instance.SetCameraRect(bossVisualPosition, doBossVisualHeadshot);
            }
        }

        if (minionVisualPosition != null && Singleton<BossLairManager>.Instance.IsBossOnCooldown && !Singleton<BossLairManager>.Instance.HasCompletedBossEvent)
        {
            Singleton<BossLairBossVisualManager>.Instance.SetModelToShow(false);
            Singleton<BossLairBossVisualManager>.Instance.SetCameraRect(minionVisualPosition, false);
        }

        // we sill need to make sure we have a boss
        var boss = Singleton<BossLairManager>.Instance.GetCurrentBoss();
        // When there is no boss, the stats show placeholders and the method returns. The element,
        // aura and passive widgets keep whatever they showed before.
        if(boss == null)
        {
            bossNameValueText.text = string.Empty;
            bossLevelValueText.text = "-";
            bossHPValueText.text = "-";
            bossDmgValueText.text = "-";
            return;
        }

        bossNameValueText.text = Singleton<BossLairManager>.Instance.BossLocName;
        bossLevelValueText.text = Singleton<BossLairManager>.Instance.BossCombatLevel.ToString();
        // Health reads as 0 while the boss is on cooldown or defeated. For example, with a max of
        // 500, a value of 0 gives "0/500" and an empty bar, while full health gives just "500".
        int currHP = !Singleton<BossLairManager>.Instance.IsBossOnCooldown && !Singleton<BossLairManager>.Instance.HasCompletedBossEvent ? Singleton<BossLairManager>.Instance.BossCurrHealth : 0;
        if(currHP < Singleton<BossLairManager>.Instance.BossMaxHealth)
        {
            bossHPValueText.text = currHP + "/" + Singleton<BossLairManager>.Instance.BossMaxHealth;
        }
        else
        {
            bossHPValueText.text = Singleton<BossLairManager>.Instance.BossMaxHealth.ToString();
        }

        if(healthBarFG != null)
        {
            // The fill is clamped to the 0..1 range the image expects.
            healthBarFG.fillAmount = Mathf.Clamp01((float)currHP / Singleton<BossLairManager>.Instance.BossMaxHealth);
        }

        // The damage number is wrapped in red rich-text tags before it goes into the localised
        // format string.
        bossDmgValueText.text = string.Format(rawDPSText, "<color=red>" + Singleton<BossLairManager>.Instance.BossDamagePerTurn.ToString() + "</color>");

        // boss event element
        var eventData = Singleton<BossLairManager>.Instance.CurrBossEvent;
        // Returning here also leaves the element, aura and passive widgets as they were.
        if (eventData == null)
        {
            return;
        }

        if (bossElementImage != null)
        {
            // Element.All has no single icon, so the image is hidden.
            if(eventData.bossElement == Element.All)
            {
                bossElementImage.gameObject.SetActive(false);
            }
            else
            {
                bossElementImage.gameObject.SetActive(true);
                // ElementSprites is indexed by the element enum's integer value, so its order must
                // match the enum.
                bossElementImage.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)eventData.bossElement].ElementIcon;
            }
        }

        // element text element
        if (bossElementText != null)
        {
            // The key is "ELEMENT_" followed by the enum name in upper case. The colour is that
            // element's feeder border tint, written as RGB hex.
            string elementString = ("ELEMENT_" + eventData.bossElement.ToString().ToUpper()).Localise();
            string elementColour = ColorUtility.ToHtmlStringRGB(Singleton<CardManager>.Instance.ElementSprites[(int)eventData.bossElement].feederBorderTint);
            string colourOpen = "<color=#" + elementColour + ">";
            string colourClose = "</color>";
            bossElementText.text = colourOpen + elementString + colourClose;
        }

        if (bannerImages != null)
        {
            for (int i = 0; i < bannerImages.Length; ++i)
            {
                bannerImages[i].sprite = Singleton<CardManager>.Instance.ElementSprites[(int)eventData.bossElement].Banner;
            }
        }

        if (elementColourPanels != null)
        {
            for (int i = 0; i < elementColourPanels.Length; ++i)
            {
                elementColourPanels[i].color = Singleton<CardManager>.Instance.ElementSprites[(int)eventData.bossElement].dungeonInfoColor;
            }
        }

        // aura text
        rawAuraString = eventData.auraAbility != null ? eventData.auraAbility.bossLairLocDescKey.Localise() : string.Empty;
        // The aura line is drawn once right away, and Update keeps redrawing it afterwards. With
        // no aura ability, UpdateAuraText leaves the text untouched.
        UpdateAuraText();
        
        // passives text
        // clear current text
        if (bossPassiveTexts != null && bossPassiveTexts.Length > 0)
        {
            // Every slot is blanked and its info button hidden first, so slots beyond the current
            // passive count stay empty.
            for (int i = 0; i < bossPassiveTexts.Length; ++i)
            {
                bossPassiveTexts[i].text = string.Empty;

                if (bossPassiveInfoButtons != null && bossPassiveInfoButtons.Length > i && bossPassiveInfoButtons[i] != null)
                {
                    bossPassiveInfoButtons[i].gameObject.SetActive(false);
                }
            }
        }

        if ((bossPassiveTexts != null && bossPassiveTexts.Length > 0) || bossSinglePassiveText != null)
        {
            string singlePassive = string.Empty;

            List<ArchetypeAbilityPerformer> passives = new List<ArchetypeAbilityPerformer>();
			// Null entries are skipped below, but slots still follow array positions, so a null
			// entry leaves its slot blank.
			passives.AddRange(eventData.passiveAbilities);

            for (int i = 0; i < passives.Count; ++i)
            {
                if (passives[i] == null)
                    continue;

                // Each passive takes its own description colour. ToHtmlStringRGB drops alpha.
                string passiveString = "<color=#" + ColorUtility.ToHtmlStringRGB(passives[i].bossLairLocDescTextColour) + ">" + passives[i].bossLairLocDescKey.Localise() + "</color>";

                if (bossPassiveTexts != null && bossPassiveTexts.Length > i && bossPassiveTexts[i] != null)
                {
                    bossPassiveTexts[i].text = passiveString;
                }

                if (bossPassiveInfoButtons != null && bossPassiveInfoButtons.Length > i && bossPassiveInfoButtons[i] != null)
                {
                    bossPassiveInfoButtons[i].gameObject.SetActive(true);
                }

                // if we have a single passive text (empty just means text isn't parsed, nod that it's absent) then add to the word
                if(bossSinglePassiveText != null)
                {
                    // A separator is added after every entry except the one at the last index.
                    if(i != passives.Count - 1)
                    {
                        passiveString += ", ";
                    }

                    singlePassive += passiveString;
                }
            }

            if(bossSinglePassiveText != null)
            {
                bossSinglePassiveText.text = singlePassive;
            }
        }
    }

    private void Update()
    {
        // This runs every frame so the per-character rainbow colours shift over time. A
        // plain-coloured aura is rebuilt each frame too.
        UpdateAuraText();
    }

    void UpdateAuraText()
    {
        if (bossBattlegroundEffectText == null || Singleton<BossLairManager>.Instance.CurrBossEvent == null || Singleton<BossLairManager>.Instance.CurrBossEvent.auraAbility == null)
        {
            return;
        }

        // if alpha is 0 (invisible) then use rainbow
        bool isRainbow = Singleton<BossLairManager>.Instance.CurrBossEvent.auraAbility.bossLairLocDescTextColour.a == 0;

        if (!isRainbow)
        {
            string auraString = "<color=#" + ColorUtility.ToHtmlStringRGB(Singleton<BossLairManager>.Instance.CurrBossEvent.auraAbility.bossLairLocDescTextColour) + ">" + rawAuraString + "</color>";
            bossBattlegroundEffectText.text = BOSS_AURA_TEXT_KEY.Localise() + '\n' + auraString;
        }
        else
        {
            sb.Length = 0;
            sb.Append(BOSS_AURA_TEXT_KEY.Localise());
            sb.Append('\n');

            // Real time is used, so the animation ignores the time scale. Progress grows by 0.5
            // per second, and because GetRainboxColorFromDecimal wraps at 1, one full colour cycle
            // takes 2 seconds.
            float progress = Time.realtimeSinceStartup / 2;
            // Each character is shifted back in the cycle, so the whole string spans about two
            // thirds of it. For example, 10 characters gives 0.06665 per character. With an empty
            // string the loop never runs.
            float progressIncrements = 0.6665f / rawAuraString.Length;
            for(int i  = 0; i < rawAuraString.Length; ++i)
            {
                sb.Append("<color=#");
                // Later characters take the colour earlier characters had a moment before, so the
                // bands appear to travel from left to right.
                sb.Append(ColorUtility.ToHtmlStringRGB(GetRainboxColorFromDecimal(progress - (progressIncrements * i))));
                sb.Append(">");
                sb.Append(rawAuraString[i]);
                sb.Append("</color>");
            }

            bossBattlegroundEffectText.text = sb.ToString();
        }
    }

    public static Color GetRainboxColorFromDecimal(float decimalProgress)
    {
        // Only the fractional part is kept, so for non-negative input the cycle repeats every 1.0.
        decimalProgress = decimalProgress % 1;

        if (rainbow == null)
        {
            // The table is built once and is static. It holds entries 1 to Length-1 of the element
            // tints, skipping entry 0.
            rainbow = new Color[Singleton<CardManager>.Instance.ElementSprites.Length - 1];
            for (int ele = 0;  ele < rainbow.Length; ++ele)
            {
                rainbow[ele] = Singleton<CardManager>.Instance.ElementSprites[ele + 1].feederBorderTint;
            }
        }

        Color retCol = Color.white;

        // This is the width of one colour band. For example, 5 colours gives 0.2.
        float piece = 1 / (float)rainbow.Length;

        // start rainbox earlier than expected
        if (decimalProgress < piece)
        {
            // Values in the first band are moved to the top so they blend from the last colour
            // back to the first. With 5 colours, 0.1 becomes 1.1, so curIndex is 5, col0 is
            // rainbow[4], col1 is rainbow[0], and t is 0.5.
            decimalProgress += 1;
        }

        // For values already shifted into the piece..1+piece range, curIndex runs from 1 to
        // Length. For example, 0.5 with 5 colours gives curIndex 2, blending rainbow[1] to
        // rainbow[2] at t 0.5.
        int curIndex = Mathf.FloorToInt(decimalProgress / piece);

        Color col0 = rainbow[curIndex - 1];
        Color col1 = rainbow[curIndex == rainbow.Length ? 0 : curIndex]; // use the final element as the 'starting' color again

        return Color.Lerp(col0, col1, Mathf.Clamp01((decimalProgress % piece) / piece));
    }

    public void OnAuraPressed()
    {
        // Only an existing aura ability opens the info view.
        if (Singleton<BossLairManager>.Instance.CurrBossEvent.auraAbility == null)
            return;
        Singleton<BossLairUI>.Instance.OpenPassiveInfoUI(Singleton<BossLairManager>.Instance.CurrBossEvent.auraAbility);
    }

    public void OnPassiveOnePressed()
    {
        // The three button handlers map to passive slots 0, 1 and 2.
        ShowPassive(0);
    }

    public void OnPassiveTwoPressed()
    {
        ShowPassive(1);
    }

    public void OnPassiveThreePressed()
    {
        ShowPassive(2);
    }

    void ShowPassive(int index)
    {
        // Nothing opens when there is no event, no passive array, an index past its end, or a null
        // entry.
        if(Singleton<BossLairManager>.Instance.CurrBossEvent == null
            || Singleton<BossLairManager>.Instance.CurrBossEvent.passiveAbilities == null
            || Singleton<BossLairManager>.Instance.CurrBossEvent.passiveAbilities.Length < index + 1
            || Singleton<BossLairManager>.Instance.CurrBossEvent.passiveAbilities[index] == null)
        {
            return;
        }

        Singleton<BossLairUI>.Instance.OpenPassiveInfoUI(Singleton<BossLairManager>.Instance.CurrBossEvent.passiveAbilities[index]);
    }
}
