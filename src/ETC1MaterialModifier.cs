/*
 * Swaps an Image with an alpha-split sprite onto a cached material copy and passes that alpha
 * texture to the shader. Awake ties SetupMaterial to the Image's dirty-material callback, and
 * GetModifiedMaterial then sets the alpha parameters on the material used for rendering.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class ETC1MaterialModifier : MonoBehaviour, IMaterialModifier
{   
	private void SetupMaterial() 
	{
		if (image == null || 
			image.sprite == null || 
			image.sprite.associatedAlphaSplitTexture == null)
		{return;}

		var material = image.material;
		
		// A shader outside these three is swapped for the ETC1 material, while the feeder-card
		// desaturation shader is kept as it is.
		if (	image.material.shader != Globals.UIETC1Material.shader 
			&& 	image.material.shader != Globals.UIDesaturationMaterial.shader
			&&	image.material.shader != CardManager.FeederCardDesaturationMaterial.shader)
		{
			material = Globals.UIETC1Material;
		}

		if (image.material.shader == Globals.UIDesaturationMaterial.shader)
			return;

		if (!materials.ContainsKey(material.shader)) 
		{
            materials[material.shader] = new Dictionary<Texture2D, Material>();
		}

		if (!materials[material.shader].ContainsKey(image.sprite.associatedAlphaSplitTexture))
		{
			materials[material.shader][image.sprite.associatedAlphaSplitTexture] = Instantiate(material);
		}
		
		image.material = materials[material.shader][image.sprite.associatedAlphaSplitTexture];
	}

	private void Awake () 
	{
		image = GetComponent<Image>();
		if (image != null)
		{
			image.RegisterDirtyMaterialCallback( () => { SetupMaterial(); } );
		}
		
		SetupMaterial();
	}

	private void OnEnable()
	{
		if (image != null)
		{
			// Marking the material dirty fires the registered callback, so SetupMaterial reruns
			// each time the component is re-enabled.
			image.SetMaterialDirty();
		}
	}

	public Material GetModifiedMaterial(Material baseMaterial)
	{
		if (image == null || 
		    image.sprite == null || 
		    image.sprite.associatedAlphaSplitTexture == null)
		{
			return baseMaterial;
		}
		
		baseMaterial.SetFloat("_AlphaSplitEnabled",1.0f);
		baseMaterial.SetTexture("_AlphaTex", image.sprite.associatedAlphaSplitTexture);

		return baseMaterial;
	}
	
	/// <summary>
	/// Shared by all instances and keyed by shader, then alpha texture, so every image with the
	/// same pair reuses one material copy.
	/// </summary>
	private static Dictionary<Shader,Dictionary<Texture2D, Material> > materials = new Dictionary<Shader,Dictionary<Texture2D, Material> >();

	private Image image;
}
