public class GuildWar
{
    public class GuildWarGuildMemberScore { }
    public class GuildWarParticipant { }
    public class GuildWarArchetypeRequest { }
}
