
/// <summary>
/// Adds the collected amount as progress when the collected material is the configured one, and
/// gives an empty description when no material is set.
/// </summary>
public class ObjectiveCollectCraftingMaterial : ObjectiveCraftingMaterial
{
	public override string Description
	{
		get
		{
			if (this.craftingMaterial)
			{
				return string.Format("Collect \"{0}\" x{1}".Localise("QS_COLLECT_CRAFTING_MATERIAL"), this.craftingMaterial.materialName.Localise(), this.quantity);
			}
			return string.Empty;
		}
	}

	public override int OnCollectCraftingMaterial(global::CraftingMaterial material, int amount)
	{
		// Materials are matched by Id rather than by reference.
		if (material.Id == this.craftingMaterial.Id)
		{
			return this.AddProgress(amount);
		}
		return 0;
	}
}
