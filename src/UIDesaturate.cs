/*
 * Greys out UI by blending each tracked Image and TextMeshPro text between a stored original
 * colour and a stored greyed colour. Awake snapshots these colours into two dictionaries.
 * SetDesaturation sets the blend factor and repaints through UpdateAppearance, which OnEnable also
 * calls. SetDefaultColor swaps a stored original so that the next SetDesaturation repaints even
 * with an unchanged amount. AddMissingDefaultStateItems registers components that appear after
 * Awake.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class UIDesaturate : MonoBehaviour
{
	public enum State
	{
		FullySaturated,
		FullyDesaturated,
		Transitioning
	}

	// The greyed colour is the element's luminance times this tint.
	public Color DesaturatedTint = Color.white;

	// Only this object's own Images and texts are greyed, not its children's.
	public bool excludeChildren;

	private State CurrentState = State.FullySaturated;
	/// <summary>
	/// This is the blend factor for Color.Lerp, which clamps it to 0..1, so a value briefly outside
	/// that range paints as the nearest end.
	/// </summary>
	private float _CurrentDesaturation;
	/// <summary>
	/// Set at the end of Awake; until then SetDesaturation only records the amount, and OnEnable
	/// applies it later.
	/// </summary>
	private bool awake;
	private Dictionary<TextMeshProUGUI, DesaturateColorPair> TextColors;
	private Dictionary<Image, MaterialDesaturateColorPair> ImageMaterials;

	public class DesaturateColorPair
	{
		public Color OriginalColor;

		public Color DesaturatedColor;

		public DesaturateColorPair()
		{
		}

		public DesaturateColorPair(Color original, Color tint)
		{
			SetColor(original, tint);
		}

		public void SetColor(Color original, Color tint)
		{
			OriginalColor = original;
			// This is a weighted sum of the channels, with weights totalling 1. For example,
			// orange (1, 0.5, 0) gives 0.222 + 0.3535 = 0.5755, so with a white tint it greys to
			// (0.5755, 0.5755, 0.5755) at its original alpha.
			float luminance = Vector3.Dot(new Vector3(original.r, original.g, original.b), new Vector3(0.222f, 0.707f, 0.071f));
			DesaturatedColor = new Color(luminance * tint.r, luminance * tint.g, luminance * tint.b, original.a);
		}
	}

	public partial class MaterialDesaturateColorPair : DesaturateColorPair
	{
		public Material Material;

		public MaterialDesaturateColorPair()
		{
			Material = null;
		}

		public MaterialDesaturateColorPair(Material m, Color original, Color tint)
		{
			SetColor(m, original, tint);
		}

		public void SetColor(Material m, Color original, Color tint)
		{
			Material = m;
			OriginalColor = original;
			// Unlike a text, an Image greys to the tint itself with no luminance factor, and keeps
			// its original alpha.
			DesaturatedColor = new Color(tint.r, tint.g, tint.b, original.a);
		}
	}

	public float CurrentDesaturation => _CurrentDesaturation;

	private void Awake()
	{
		StoreDefaultState();
		awake = true;
	}

	private void StoreDefaultState()
	{
		TextColors = new Dictionary<TextMeshProUGUI, DesaturateColorPair>();
		ImageMaterials = new Dictionary<Image, MaterialDesaturateColorPair>();
		// excludeChildren chooses between this object's own Images and every Image below it,
		// inactive ones included.
		Image[] images = ((!excludeChildren) ? GetComponentsInChildren<Image>(includeInactive: true) : GetComponents<Image>());
		foreach (Image image in images)
		{
			// Each tracked Image gets a UIDesaturateMaterialModifier, added if absent, and that
			// modifier is pointed back at this component. An Image whose modifier is flagged
			// ignoreDesaturate stays untracked.
			UIDesaturateMaterialModifier imageModifier = image.GetComponent<UIDesaturateMaterialModifier>();
			if (imageModifier == null)
			{
				imageModifier = image.gameObject.AddComponent<UIDesaturateMaterialModifier>();
			}
			if (imageModifier && !imageModifier.ignoreDesaturate)
			{
				imageModifier.UIDesaturate = this;
				ImageMaterials.Add(image, new MaterialDesaturateColorPair(image.material, image.color, DesaturatedTint));
			}
		}
		TextMeshProUGUI[] texts = (excludeChildren ? GetComponents<TextMeshProUGUI>() : GetComponentsInChildren<TextMeshProUGUI>(includeInactive: true));
		foreach (TextMeshProUGUI textMeshProUGUI in texts)
		{
			UIDesaturateMaterialModifier textModifier = textMeshProUGUI.GetComponent<UIDesaturateMaterialModifier>();
			// A text is skipped only when it already carries a modifier flagged ignoreDesaturate;
			// no modifier is added to texts.
			if (textModifier == null || !textModifier.ignoreDesaturate)
			{
				TextColors.Add(textMeshProUGUI, new DesaturateColorPair(textMeshProUGUI.color, DesaturatedTint));
			}
		}
	}

	public void AddMissingDefaultStateItems()
	{
		if (ImageMaterials == null)
		{
			StoreDefaultState();
		}
		// This scans all children whatever excludeChildren says. Components already in a
		// dictionary are skipped, so repeated calls add nothing twice.
		Image[] images = GetComponentsInChildren<Image>(includeInactive: true);
		foreach (Image image in images)
		{
			if (ImageMaterials.ContainsKey(image))
			{
				continue;
			}
			UIDesaturateMaterialModifier imageModifier = image.GetComponent<UIDesaturateMaterialModifier>();
			if (imageModifier == null)
			{
				imageModifier = image.gameObject.AddComponent<UIDesaturateMaterialModifier>();
			}
			if (imageModifier && !imageModifier.ignoreDesaturate)
			{
				imageModifier.UIDesaturate = this;
				ImageMaterials.Add(image, new MaterialDesaturateColorPair(image.material, image.color, DesaturatedTint));
			}
		}
		TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(includeInactive: true);
		foreach (TextMeshProUGUI textMeshProUGUI in texts)
		{
			if (TextColors.ContainsKey(textMeshProUGUI))
			{
				continue;
			}
			UIDesaturateMaterialModifier textModifier = textMeshProUGUI.GetComponent<UIDesaturateMaterialModifier>();
			if (textModifier == null || !textModifier.ignoreDesaturate)
			{
				DesaturateColorPair desaturateColorPair = new DesaturateColorPair(textMeshProUGUI.color, DesaturatedTint);
				TextColors.Add(textMeshProUGUI, desaturateColorPair);
				// A newly found text is painted at once at the current blend, while newly found
				// Images keep their colour until the next UpdateAppearance.
				textMeshProUGUI.color = Color.Lerp(desaturateColorPair.OriginalColor, desaturateColorPair.DesaturatedColor, _CurrentDesaturation);
			}
		}
	}

	public bool Contains(TextMeshProUGUI text)
	{
		return TextColors.ContainsKey(text);
	}

	/// <summary>
	/// Replaces the stored original of a tracked text without repainting it; an untracked text is
	/// painted directly.
	/// </summary>
	public void SetDefaultColor(TextMeshProUGUI text, Color c)
	{
		if (TextColors.ContainsKey(text))
		{
			TextColors[text].SetColor(c, DesaturatedTint);
		}
		else
		{
			text.color = c;
		}
		// Pushing the factor just outside 0..1 makes the next SetDesaturation see a change. For
		// example, SetDesaturation(1) after FullyDesaturated compares 1.01 with 1 and repaints
		// using the new colour.
		if (CurrentState == State.FullyDesaturated)
		{
			_CurrentDesaturation = 1.01f;
		}
		else if (CurrentState == State.FullySaturated)
		{
			_CurrentDesaturation = -0.01f;
		}
		CurrentState = State.Transitioning;
	}

	public void SetDefaultColor(Image img, Color c)
	{
		if (ImageMaterials.ContainsKey(img))
		{
			ImageMaterials[img].SetColor(c, DesaturatedTint);
		}
		if (CurrentState == State.FullyDesaturated)
		{
			_CurrentDesaturation = 1.01f;
		}
		else if (CurrentState == State.FullySaturated)
		{
			_CurrentDesaturation = -0.01f;
		}
		CurrentState = State.Transitioning;
	}

	private void OnEnable()
	{
		UpdateAppearance();
	}

	public void UpdateAppearance()
	{
		foreach (KeyValuePair<Image, MaterialDesaturateColorPair> imageMaterial in ImageMaterials)
		{
			if (imageMaterial.Key != null && imageMaterial.Key.sprite != null)
			{
				imageMaterial.Key.color = Color.Lerp(imageMaterial.Value.OriginalColor, imageMaterial.Value.DesaturatedColor, _CurrentDesaturation);
				imageMaterial.Key.RecalculateMasking();
			}
		}
		foreach (KeyValuePair<TextMeshProUGUI, DesaturateColorPair> textColor in TextColors)
		{
			if (textColor.Key != null)
			{
				textColor.Key.color = Color.Lerp(textColor.Value.OriginalColor, textColor.Value.DesaturatedColor, _CurrentDesaturation);
			}
		}
	}

	public void SetDesaturation(float amount)
	{
		if (_CurrentDesaturation != amount || CurrentState == State.Transitioning)
		{
			// Amounts within 0.001 of either end snap to that end: 0.0005 becomes 0 and
			// FullySaturated, 0.9995 becomes 1 and FullyDesaturated, and 0.5 marks Transitioning.
			if (amount <= 0.001f)
			{
				amount = 0f;
				CurrentState = State.FullySaturated;
			}
			else if (amount >= 0.999f)
			{
				amount = 1f;
				CurrentState = State.FullyDesaturated;
			}
			else
			{
				CurrentState = State.Transitioning;
			}
			_CurrentDesaturation = amount;
			if (awake)
			{
				UpdateAppearance();
			}
		}
	}
}
