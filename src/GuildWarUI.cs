using UnityEngine;
public class GuildWarUI : Singleton<GuildWarUI>
{
}
