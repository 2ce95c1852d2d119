using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A crafting material shown as a card-like tile (pack opening, rewards): its name, streamed icon
/// and rarity, with a back face for flip reveals.
/// </summary>
public class CraftingMaterialButton : MonoBehaviour, IOnDemandDisplayStatus
{
	public Text title;
	public Image icon;
	public Image rarity;
	public CanvasGroup FrontCanvas;
	public GameObject Back;

	private CraftingMaterial material;
	private SpriteStreamer streamer;

	/// <summary>
	/// Ready once the icon has streamed in; a tile without a material is never ready.
	/// </summary>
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

	public CraftingMaterial Material
	{
		get
		{
			return material;
		}
		set
		{
			// Setting the same material again leaves the tile as it is.
			if (material == value)
			{
				return;
			}
			material = value;
			if (material == null)
			{
				return;
			}

			if (title)
			{
				title.text = material.materialName.Localise();
			}

			if (icon)
			{
				// One streamer per icon, reused when the tile shows another material.
				streamer = icon.GetComponent<SpriteStreamer>();
				if (streamer == null)
				{
					streamer = icon.gameObject.AddComponent<SpriteStreamer>();
				}
				streamer.Sprite = material.onDemandUISprite;
			}

			if (rarity)
			{
				rarity.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)material.rarity].filledIcons[(int)material.rarity];
			}
		}
	}

	private void LateUpdate()
	{
		if (FrontCanvas)
		{
			float y = transform.eulerAngles.y;
			// The front shows while facing within 90 degrees of forward, and only once the icon
			// has loaded; turned further, the back shows.
			if (Mathf.Abs(y) < 90f || Mathf.Abs(y) > 270f)
			{
				FrontCanvas.alpha = isReadyToDisplay ? 1f : 0f;
				if (Back)
				{
					Back.SetActive(false);
				}
			}
			else
			{
				FrontCanvas.alpha = 0f;
				if (Back)
				{
					Back.SetActive(true);
				}
			}
		}
	}

	/// <summary>
	/// Turns the tile about its local Y axis over half a second; LateUpdate swaps the faces as it
	/// passes 90 degrees.
	/// </summary>
	public void RotateTo(float angle)
	{
		iTween.RotateTo(gameObject, iTween.Hash("rotation", new Vector3(0f, angle, 0f), "time", 0.5f, "islocal", true));
	}
}
