/*
 * Shows a FeederCard as a two-sided UI card. Assigning Card fills the title, streamed icon, rarity
 * icon, element gem and element tints, and LateUpdate picks the front or back face from the
 * current Y rotation. RotateTo tweens that rotation, so the visible face swaps part-way through a
 * flip.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class FeederCardButton : MonoBehaviour, IOnDemandDisplayStatus
{
	public Text title;
	public Image icon;
	public Image rarity;
	public Image elementGem;
	public Image border;
	public Image titleBG;
	public Image rarityBG;
	public Image glow;
	public CanvasGroup FrontCanvas;
	public GameObject Back;

	private FeederCard card;
	private SpriteStreamer streamer;

	public ICardFeeder Feeder => Card;

	public bool isReadyToDisplay
	{
		get
		{
			if (streamer != null)
			{
				return streamer.isReadyToDisplay;
			}
			return false;
		}
	}

	public FeederCard Card
	{
		get
		{
			return card;
		}
		set
		{
			// Reassigning the same card does nothing, so the sprite streamer and colours are
			// rebuilt only when the card changes.
			if (!(card == value))
			{
				card = value;
				title.text = card.cardName.Localise();
				streamer = icon.GetComponent<SpriteStreamer>();
				if (streamer == null)
				{
					streamer = icon.gameObject.AddComponent<SpriteStreamer>();
				}
				streamer.Sprite = card.onDemandSprite;
				rarity.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)value.rarity].filledIcons[(int)value.rarity];
				if (elementGem)
				{
					// An element value of 0, the enum's first member, hides the gem.
					if (value.Element != 0)
					{
						elementGem.gameObject.SetActive(value: true);
						elementGem.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)value.Element].ElementIcon;
					}
					else
					{
						elementGem.gameObject.SetActive(value: false);
					}
				}
				border.color = Singleton<CardManager>.Instance.ElementSprites[(int)value.Element].feederBorderTint;
				if (titleBG)
				{
					titleBG.color = Singleton<CardManager>.Instance.ElementSprites[(int)value.Element].feederTitleTint;
				}
				if (rarityBG)
				{
					rarityBG.color = Singleton<CardManager>.Instance.ElementSprites[(int)value.Element].feederRarityTint;
				}
				if (glow)
				{
					glow.color = Singleton<CardManager>.Instance.ElementSprites[(int)value.Element].feederGlowTint;
				}
				// Runs after tinting, so the desaturate component records the element colours just
				// set as the defaults for the border and backgrounds.
				UIDesaturate component = GetComponent<UIDesaturate>();
				if (component)
				{
					component.SetDefaultColor(border, border.color);
					if (titleBG)
					{
						component.SetDefaultColor(titleBG, titleBG.color);
					}
					if (rarityBG)
					{
						component.SetDefaultColor(rarityBG, rarityBG.color);
					}
				}
			}
		}
	}

	private void LateUpdate()
	{
		if (FrontCanvas)
		{
			// eulerAngles.y lies in 0 to 360, so the front shows for 0 to 90 and 270 to 360: y =
			// 45 or 300 shows the front, and y = 180 shows the back.
			float y = base.transform.eulerAngles.y;
			if (Mathf.Abs(y) < 90f || Mathf.Abs(y) > 270f)
			{
				// The front stays transparent until the streamed sprite is ready.
				FrontCanvas.alpha = (isReadyToDisplay ? 1 : 0);
				if (Back)
				{
					Back.SetActive(value: false);
				}
			}
			else
			{
				FrontCanvas.alpha = 0f;
				if (Back)
				{
					Back.SetActive(value: true);
				}
			}
		}
	}

	public void RotateTo(float angle)
	{
		// Tweens the local Y angle over half a second. Turning from 0 to 180 crosses 90, at which
		// point LateUpdate switches to the back.
		iTween.RotateTo(base.gameObject, iTween.Hash("rotation", new Vector3(0f, angle, 0f), "time", 0.5f, "islocal", true));
	}
}
