/*
 * Sets progress to the player's held amount of one crafting material whenever that material is
 * collected, passing the difference from current progress to AddProgress; other materials return
 * 0.
 */
using System;

public class ObjectiveHaveCraftingMaterial : ObjectiveCraftingMaterial
{
	public ObjectiveHaveCraftingMaterial()
	{
	}

	public override string Description
	{
		get
		{
			return string.Format("Have \"{0}\" x{1}".Localise("QS_HAVE_CRAFTING_MATERIAL"), craftingMaterial.materialName, quantity);
		}
	}

	public override int OnCollectCraftingMaterial(CraftingMaterial material, int amount)
	{
		if (material.Id == craftingMaterial.Id)
		{
			int collectedAmount = Singleton<Session>.Instance.Player.GetCraftingMaterial(material);
			return AddProgress(collectedAmount - Progress);
		}
		return 0;
	}
}
