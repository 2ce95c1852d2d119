using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panel over a combatant in battle: its health bar (with the damage a card being aimed would
/// do), what it is doing (the card it plays, or "thinking"), how soon that card acts, its status
/// effect icons and its elemental strengths and weaknesses. It hides while the combatant takes
/// part in an action and shows again afterwards.
/// </summary>
public class CombatantUI : MonoBehaviour
{
	public Image HealthFill;

	/// <summary>Shows the health a previewed card would leave.</summary>
	public Image HealthPreviewFill;

	public Text HealthText;

	/// <summary>The card in play, or what the combatant is doing.</summary>
	public Text ActionText;

	/// <summary>Notches left until the card in play acts.</summary>
	public Text Speed;

	/// <summary>AI scoring, shown while debugging the AI.</summary>
	public Text AIInfo;

	public Image CardIcon;

	/// <summary>Where the status effect icons go, and the icon to copy for each.</summary>
	public Transform StatusEffectContainer;

	public Image StatusEffectIconPrefab;

	/// <summary>Where the element icons go: the combatant's elements, then those it is weak against.</summary>
	public Transform StrengthsContainer;

	public Transform WeaknessesContainer;

	public Image ElementIconPrefab;

	public UIFader StrengthsAndWeaknessesFader;

	/// <summary>Offset above the combatant's text point, in canvas units.</summary>
	public Vector3 ScreenOffset = Vector3.zero;

	public Combatant Combatant { get; set; }

	/// <summary>Set when an effect comes or goes, so the icons are rebuilt.</summary>
	public bool StatusEffectsChanged { get; set; }

	private Animator animator;

	private bool hidden;

	private readonly List<GameObject> statusIcons = new List<GameObject>();

	private void Awake()
	{
		animator = GetComponent<Animator>();
	}

	public void SetTrigger(string trigger)
	{
		if (animator)
		{
			animator.SetTrigger(trigger);
		}

		if (trigger == "Hide")
		{
			hidden = true;
		}
		else if (trigger == "Show")
		{
			hidden = false;
		}
	}

	public bool IsHidden()
	{
		return hidden;
	}

	/// <summary>A tap on the panel shows the combatant's info box.</summary>
	public void ShowInfo()
	{
		InfoBoxUI.Show(Combatant);
	}

	/// <summary>Shows the card the combatant plays; null shows nothing until the next card.</summary>
	public void SetCardInPlay(Card card)
	{
		if (card)
		{
			if (ActionText)
			{
				ActionText.text = card.Title.Localise();
			}
			if (CardIcon)
			{
				CardIcon.gameObject.SetActive(true);
				CardIcon.sprite = CardManager.Instance ? card.GetCardTypeIcon() : null;
			}
		}
		else
		{
			if (ActionText)
			{
				ActionText.text = string.Empty;
			}
			if (CardIcon)
			{
				CardIcon.gameObject.SetActive(false);
			}
		}
		UpdateSpeed();
	}

	/// <summary>Rebuilds the element icons from the combatant's elements and weaknesses.</summary>
	public void CreateStrengthAndWeaknessIcons()
	{
		if (Combatant == null || CardManager.Instance == null)
		{
			return;
		}

		FillElementIcons(StrengthsContainer, Combatant.Elements);
		FillElementIcons(WeaknessesContainer, Combatant.WeakAgainstElements);
	}

	private void FillElementIcons(Transform container, List<Card.ECardElement> elements)
	{
		if (container == null || ElementIconPrefab == null)
		{
			return;
		}

		foreach (Transform child in container)
		{
			Destroy(child.gameObject);
		}

		foreach (Card.ECardElement element in elements)
		{
			if (element == Card.ECardElement.Neutral)
			{
				continue;
			}

			Image icon = Instantiate(ElementIconPrefab);
			icon.transform.SetParent(container, false);
			icon.sprite = CardManager.Instance.GetElementIcon(element);
		}
	}

	private void RebuildStatusEffects()
	{
		StatusEffectsChanged = false;

		foreach (GameObject icon in statusIcons)
		{
			if (icon)
			{
				Destroy(icon);
			}
		}
		statusIcons.Clear();

		if (StatusEffectContainer == null || StatusEffectIconPrefab == null)
		{
			return;
		}

		List<Card.InfoItem> items = new List<Card.InfoItem>();
		Combatant.GetStatusEffects(ref items);
		foreach (Card.InfoItem item in items)
		{
			Image icon = Instantiate(StatusEffectIconPrefab);
			icon.transform.SetParent(StatusEffectContainer, false);
			icon.sprite = item.Icon;
			statusIcons.Add(icon.gameObject);
		}
	}

	private void UpdateSpeed()
	{
		if (Speed == null || Combatant == null)
		{
			return;
		}

		if (Combatant.CardInPlay)
		{
			int total;
			int current;
			Combatant.GetChargeNotches(out total, out current);
			Speed.text = Mathf.Max(0, total - current).ToString();
		}
		else
		{
			Speed.text = string.Empty;
		}
	}

	private void UpdateHealth()
	{
		HealthComponent health = Combatant.GetComponent<HealthComponent>();
		if (health == null)
		{
			return;
		}

		float total = Mathf.Max(1, health.TotalMaxHealth);
		if (HealthFill)
		{
			HealthFill.fillAmount = health.HealthPercent;
		}
		if (HealthPreviewFill)
		{
			HealthPreviewFill.fillAmount = Mathf.Clamp01((health.CurrentHealth + health.PreviewHealthDelta) / total);
		}
		if (HealthText)
		{
			HealthText.text = health.CurrentHealth.ToString();
		}
	}

	private void LateUpdate()
	{
		if (Combatant == null)
		{
			return;
		}

		UpdateHealth();
		UpdateSpeed();

		if (StatusEffectsChanged)
		{
			RebuildStatusEffects();
		}

		// Follows the combatant on screen.
		if (Combatant.Performer && Game.Instance)
		{
			Transform text_root = Combatant.Performer.GetAttachment(AttachmentPoint.TextRoot);
			Vector3 pos = transform.localPosition;
			if (text_root && Game.Instance.WorldPosToUI(text_root.position, ref pos))
			{
				transform.localPosition = pos + ScreenOffset;
			}
		}
	}
}
