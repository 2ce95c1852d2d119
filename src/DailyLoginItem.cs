/*
 * Styles one day's tile in a daily login strip as past, current or future. The three public Set
 * methods each choose a status, and the private helpers apply it: background colour, date text or
 * claimed mark, gift-box image and scale, and the effects object.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class DailyLoginItem : MonoBehaviour
{
	public void SetPastReward()
	{
		claimedImage.enabled = true;
		dateText.enabled = false;

		SetBG(DailyLoginItemStatus.Past);
		EnableGiftBoxImage(false);
		DeactivateEffects();
	}

	public void SetCurrentReward(int day, bool hide)
	{
		SetDate(day);
		SetBG(DailyLoginItemStatus.Current);
		// The hide value is passed straight through as enable. When it is true, the container's
		// Image is shown and scaleGiftBox is used; when it is false, the Image is hidden and
		// scaleReward is used.
		EnableGiftBoxImage(hide);

		gameObject.AddComponent<UIPulse>();

		ActivateEffects();
	}

	public void SetFutureReward(int day, bool hide)
	{
		SetDate(day);
		SetBG(DailyLoginItemStatus.Future);
		EnableGiftBoxImage(hide);
		DeactivateEffects();
	}

	private void SetBG(DailyLoginItemStatus status)
	{
		switch (status)
		{
		case DailyLoginItemStatus.Past:
			bg.color = pastColor;
			break;
		case DailyLoginItemStatus.Current:
			bg.color = currentColor;
			break;
		case DailyLoginItemStatus.Future:
			bg.color = futureColor;
			break;
		}
	}

	private void SetDate(int day)
	{
		dateText.text = string.Format("{0}", day);
		dateText.enabled = true;
		claimedImage.enabled = false;
	}

	private void EnableGiftBoxImage(bool enable)
	{
		Image image = rewardContainer.GetComponent<Image>();
		if (image)
		{
			image.enabled = enable;
		}

		float scale;
		if (enable)
		{
			scale = scaleGiftBox;
		}
		else
		{
			scale = scaleReward;
		}
		// Z stays 1 so only width and height scale, e.g. a scaleGiftBox of 1.5 gives (1.5, 1.5,
		// 1).
		rewardContainer.transform.localScale = new Vector3(scale, scale, 1);
	}

	public void ActivateEffects()
	{
		// This tests activeInHierarchy, so SetActive(true) is also called when effects is already
		// self-active but sits under an inactive parent.
		if (!effects.activeInHierarchy)
		{
			effects.SetActive(true);
		}
	}

	public void DeactivateEffects()
	{
		if(effects.activeInHierarchy)
		{
			effects.SetActive(false);
		}
	}

	public Image bg;

	public Image claimedImage;

	public Text dateText;

	public GameObject rewardContainer;

	public GameObject effects;

	public Color pastColor;

	public Color currentColor;

	public Color futureColor;

	public float scaleGiftBox;

	public float scaleReward;
}
