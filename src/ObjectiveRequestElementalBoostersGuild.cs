/// <summary>
/// Narrows guild booster requests to a single element and carries that element through the config
/// save, load and patch path alongside the base objective settings.
/// </summary>
public class ObjectiveRequestElementalBoostersGuild : ObjectiveRequestBoostersGuild
{
	protected class ObjectiveRequestElementalBoostersGuildConfig : ObjectiveBase.ObjectiveConfig
	{
		public Card.ECardElement element;
	}

	/// <summary>The element whose booster requests count.</summary>
	public Card.ECardElement element;

	/// <summary>
	/// Creates the derived config when none is given, so the base call fills the shared fields and
	/// the cast below finds the element slot.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ObjectiveRequestElementalBoostersGuildConfig();
		}
		base.GetConfig(ref o);
		ObjectiveRequestElementalBoostersGuildConfig obj = o as ObjectiveRequestElementalBoostersGuildConfig;
		obj.element = this.element;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ObjectiveRequestElementalBoostersGuildConfig objectiveRequestElementalBoostersGuildConfig = o as ObjectiveRequestElementalBoostersGuildConfig;
		// The passed object is read as this config type, so it must be the one GetConfig produces.
		this.element = objectiveRequestElementalBoostersGuildConfig.element;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			// The generic argument makes the patch manager work with this derived config, so the
			// element field can be patched too.
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveRequestElementalBoostersGuildConfig>(this);
		}
	}

	public override string Description
	{
		get
		{
			return string.Format("QUEST_REQUEST_ELEMENTAL_BOOSTERS_OBJECTIVE".Localise(), this.element.ToString(), this.quantity);
		}
	}

	public override int OnRequestBoostersGuild(Card.ECardElement element)
	{
		// Requests for any other element return 0 and add no progress.
		if (element == this.element)
		{
			return base.OnRequestBoostersGuild(element);
		}
		return 0;
	}
}
