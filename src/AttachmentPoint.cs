/// <summary>
/// Named points on a performer's rig where props, projectiles, status effects and floating text
/// attach (see Performer.GetAttachment). Invalid means "no attachment".
/// </summary>
public enum AttachmentPoint
{
	Root,
	Hip,
	Head,
	Weapon,
	ProjectileTarget,
	TextRoot,
	ArenaCentre,
	Invalid
}
