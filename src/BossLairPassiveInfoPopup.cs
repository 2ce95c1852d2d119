/*
 * Shows a boss passive: a title from its localised description and, when the ability has card
 * effects, the first effect's description and perk icon. The title is tinted with a fixed colour
 * when that colour's alpha is nonzero. Otherwise each character gets a colour from a rainbow
 * cycling with time, rebuilt every frame. The rainbow is built lazily from element sprite tints,
 * skipping index 0.
 */
using UnityEngine;

public partial class BossLairPassiveInfoPopup : BossLairUIElement
{
	// Set by BossLairUI.OpenPassiveInfoUI before the popup is enabled.
	public static ArchetypeAbilityPerformer abilityToShow;

	private static Color[] rainbow;

	public UnityEngine.UI.Text titleLabel;
	public UnityEngine.UI.Text passiveLabel;
	public UnityEngine.UI.Image abilityBadge;

	private string rawAuraString;
	private System.Text.StringBuilder sb;

	/// <summary>
	/// One builder is reused by every frame's rainbow title rebuild.
	/// </summary>
	public BossLairPassiveInfoPopup()
	{
		sb = new System.Text.StringBuilder();
	}

	override public void Refresh()
	{
		if (abilityToShow == null)
			return;

		rawAuraString = abilityToShow.bossLairLocDescKey.Localise();
		UpdateTitleText();

		CardEffectBase[] effects = abilityToShow.GetComponentsInChildren<CardEffectBase>(true);
		if (effects == null || effects.Length == 0)
		{
			passiveLabel.gameObject.SetActive(false);
			abilityBadge.gameObject.SetActive(false);
			return;
		}

		passiveLabel.gameObject.SetActive(true);
		abilityBadge.gameObject.SetActive(true);

		passiveLabel.text = effects[0].GetEffectInfo(effects[0].GetComponent<Targeting>(), Singleton<BossLairManager>.Instance.BossCombatLevel,
			(effects[0] is Heal || effects[0] is CombatantAttackUp) ? false : true, false);
		abilityBadge.sprite = Singleton<CardManager>.Instance.PerkIcons[(int)effects[0].StatusEffectType];
	}

	void Update()
	{
		UpdateTitleText();
	}

	void UpdateTitleText()
	{
		if (titleLabel == null || abilityToShow == null)
			return;

		if (abilityToShow.bossLairLocDescTextColour.a != 0f)
		{
			string html = "<color=#" + ColorUtility.ToHtmlStringRGB(abilityToShow.bossLairLocDescTextColour) + ">" + rawAuraString + "</color>";
			titleLabel.text = html;
		}
		else
		{
			sb.Length = 0;

			float timeOffset = Time.realtimeSinceStartup / 2f;
			// A full cycle takes 2 seconds and the characters span 0.6665 of one; with 10
			// characters each is about 0.067 behind the previous.
			float distanceBetweenSteps = 0.6665f / rawAuraString.Length;

			for (int i = 0; i < rawAuraString.Length; i++)
			{
				sb.Append("<color=#");
				sb.Append(ColorUtility.ToHtmlStringRGB(GetRainboxColorFromDecimal((timeOffset - (distanceBetweenSteps * i)))));
				sb.Append('>');
				sb.Append(rawAuraString[i]);
				sb.Append("</color>");
			}

			titleLabel.text = sb.ToString();
		}
	}

	public static Color GetRainboxColorFromDecimal(float decimalProgress)
	{
		// A negative remainder (e.g. −0.3) becomes 0.7 below, because anything under one step gets
		// 1 added.
		decimalProgress = decimalProgress % 1f;

		if (rainbow == null)
		{
			rainbow = new Color[Singleton<CardManager>.Instance.ElementSprites.Length - 1];
			for (int i = 0; i < rainbow.Length; i++)
			{
				rainbow[i] = Singleton<CardManager>.Instance.ElementSprites[i + 1].feederBorderTint;
			}
		}

		Color colour = Color.white;
		float increment = 1f / rainbow.Length;
		if (decimalProgress < increment)
			decimalProgress += 1;

		// With 4 colours the step is 0.25: progress 0.6 gives index 2, blending rainbow[1] to
		// rainbow[2] by 0.4, while 0.1 becomes 1.1, index 4, blending rainbow[3] to the wrapped
		// rainbow[0].
		int lowerBoundIndex = Mathf.FloorToInt(decimalProgress / increment);	// casts round down

		Color lowerBoundColor = rainbow[lowerBoundIndex - 1];
		Color upperBoundColor = rainbow[(lowerBoundIndex == rainbow.Length ? 0 : lowerBoundIndex)];

		return (Color.Lerp(lowerBoundColor, upperBoundColor, Mathf.Clamp01((decimalProgress % increment) / increment)));
	}

	public void OnBackPressed()
	{
		gameObject.SetActive(false);
	}
}
