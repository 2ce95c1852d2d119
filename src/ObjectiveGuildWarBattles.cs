
/// <summary>
/// Counts Guild War battles played: a win and a loss each add one step through AddProgress, and Go
/// closes the daily quests panel if it is active before showing the battle log.
/// </summary>
public class ObjectiveGuildWarBattles : ObjectiveBase
{
    public ObjectiveGuildWarBattles()
    {
    }

    public virtual int OnGuildWarBattleWin()
    {
        return AddProgress(1);
    }

    public virtual int OnGuildWarBattleLose()
    {
        return AddProgress(1);
    }

    public override string Description
    {
        get { return string.Format("Play {0} Guild War battles".Localise("DM_GUILD_WAR_BATTLES"), quantity); }
    }

    public override void Go()
    {
        if (Singleton<DailyQuestsUI>.Instance != null && Singleton<DailyQuestsUI>.Instance.IsActive())
            Singleton<DailyQuestsUI>.Instance.Deactivate();
        Singleton<GuildWarController>.Instance.ShowBattlelog();
    }
}
