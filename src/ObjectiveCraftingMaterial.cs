/*
 * Abstract base for objectives tied to one crafting material. It stores the material's Id in
 * ObjectiveCraftingMaterialConfig and resolves it back through ConfigResourceManager when loading.
 * Subclasses decide how a collection becomes progress, and Go opens GoToRelevantDungeonUI with the
 * material.
 */
using UnityEngine;

public abstract partial class ObjectiveCraftingMaterial : ObjectiveBase
{
	/// <summary>The material the objective counts.</summary>
	public CraftingMaterial craftingMaterial;

	/// <summary>
	/// Called by QuestManager when the player collects a crafting material; returns how much
	/// progress it made.
	/// </summary>
	public abstract int OnCollectCraftingMaterial(CraftingMaterial material, int amount);

	/// <summary>
	/// Creates the derived config before calling the base, so the shared fields and the material id
	/// land in the same object.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveCraftingMaterial.ObjectiveCraftingMaterialConfig();
		}
		base.GetConfig(ref o);
		ObjectiveCraftingMaterial.ObjectiveCraftingMaterialConfig objectiveCraftingMaterialConfig = o as ObjectiveCraftingMaterial.ObjectiveCraftingMaterialConfig;
		// craftingMaterial must be set here, because its Id is read without a null check.
		objectiveCraftingMaterialConfig.craftingMaterial = this.craftingMaterial.Id;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ObjectiveCraftingMaterial.ObjectiveCraftingMaterialConfig objectiveCraftingMaterialConfig = o as ObjectiveCraftingMaterial.ObjectiveCraftingMaterialConfig;
		this.craftingMaterial = global::Singleton<global::ConfigResourceManager>.Instance.GetResource<global::CraftingMaterial>(objectiveCraftingMaterialConfig.craftingMaterial);
		// A failed lookup is logged and leaves craftingMaterial null.
		if (this.craftingMaterial == null)
		{
			Debug.LogError("Couldn't find material with id " + objectiveCraftingMaterialConfig.craftingMaterial);
		}
	}

	public override void ApplyConfigPatches()
	{
		if (global::Singleton<ConfigPatchManager>.Instance != null)
		{
			global::Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveCraftingMaterial.ObjectiveCraftingMaterialConfig>(this, false);
		}
	}

	public override void Go()
	{
		// Passes an empty callback together with the material.
		GoToRelevantDungeonUI.Open(delegate
		{
		}, this.craftingMaterial);
	}

	protected class ObjectiveCraftingMaterialConfig : ObjectiveBase.ObjectiveConfig
	{
		public string craftingMaterial;
	}
}
