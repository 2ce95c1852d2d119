using System.Collections.Generic;

/// <summary>
/// One war of a guild war event as the server sends it (the "currentWar" of v1/guildwars/get):
/// its id and the guilds fighting it. GuildWarController attaches each participant's guild,
/// members and member scores from the same reply.
/// </summary>
public class GuildWar
{
    /// <summary>
    /// A member's record in the current war (or event, for the player's own "playerScore").
    /// </summary>
    public class GuildWarGuildMemberScore
    {
        public int score;
        public int wins;
        public int losses;
        public int defensiveWins;
        public int strikes;
        // Reward wheel spins earned, and those still to use
        public int totalSpins;
        public int numSpinsRemaining;

        public GuildWarGuildMemberScore()
        {
        }

        /// <summary>
        /// The record shown on a guild ranking row.
        /// </summary>
        public GuildWarGuildMemberScore(GuildWarController.GuildRankingEntry entry)
        {
            score = entry.score;
            wins = entry.wins;
            losses = entry.losses;
            defensiveWins = entry.defensiveWins;
            strikes = entry.strikes;
            totalSpins = entry.totalSpins;
            numSpinsRemaining = entry.remainingSpins;
        }
    }

    /// <summary>
    /// A guild taking part in the war.
    /// </summary>
    public class GuildWarParticipant
    {
        public string guildId;
        // Zero-based rank of the guild in the event
        public int rank;
        // Filled in by GuildWarController from the same reply
        public Guild guild;
        // Member scores by player id
        public Dictionary<string, GuildWarGuildMemberScore> scores = new Dictionary<string, GuildWarGuildMemberScore>();
    }

    /// <summary>
    /// A guild member's call for a guildmate's hero. donorId and archetypeId stay null until a
    /// guildmate donates; used turns true once the hero has fought.
    /// </summary>
    public class GuildWarArchetypeRequest
    {
        public string requesterId;
        public string donorId;
        public string archetypeId;
        public bool used;
        // Milliseconds since 1970 (UTC); identifies the request when donating
        public long timeStamp;
    }

    public string id;
    public List<GuildWarParticipant> participants = new List<GuildWarParticipant>();

    /// <summary>
    /// The participant fighting the given guild; null when that guild is not in this war or has no
    /// opponent.
    /// </summary>
    public GuildWarParticipant GetOpponentParticipant(Guild guild)
    {
        if (guild == null || participants.Find(x => x.guildId == guild.id) == null)
        {
            return null;
        }
        return participants.Find(x => x.guildId != guild.id);
    }
}
