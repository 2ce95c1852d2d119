/*
 * Base row for displaying one guild member. Assigning GuildMember fills the name, fame level (+1),
 * arena score, gift points, rank icon and rank title. It also gives the row a distinct background
 * colour when the member is the session player. Every label is optional and skipped when
 * unassigned. Update refreshes only the rank icon and title each frame, so a position change
 * appears without reassigning the member. SetUpScores is a virtual hook that does nothing here.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class GuildMemberInfoBase : MonoBehaviour
{
    [SerializeField] protected TextMeshProUGUI rankTitle;

    [SerializeField] protected TextMeshProUGUI trophies, fameLevel, giftPoints;

    [SerializeField] protected TextMeshProUGUI playerName;

    [SerializeField] protected Image memberStars, bg;

    [SerializeField] protected Color playerColor, otherColor;

    protected GuildMember guildMember;

    public GuildInfoUI infoUI { get; set; }

    public BossLairGuildMemberSelectPopup bossLairMemberSelectUI { get; set; }

    public virtual GuildMember GuildMember
    {
        set
        {
            guildMember = value;
            // Assigning null clears the field but leaves the labels showing the previous member.
            if (guildMember != null)
            {
                playerName.text = guildMember.name;

                // Unity's implicit bool check is false for an unassigned or destroyed component,
                // so optional widgets are skipped.
                if (bg)
                {
                    bg.color = guildMember.playerId == Singleton<Session>.Instance.PlayerId ? playerColor : otherColor;
                }

                if (fameLevel)
                {
                    fameLevel.text = string.Format("{0}", guildMember.fameLevel + 1);
                }

                if (trophies)
                {
                    trophies.text = string.Format("{0}", guildMember.arenaScore);
                }

                if (giftPoints)
                {
                    giftPoints.text = string.Format("{0}", guildMember.giftPoints);
                }

                if (memberStars && Singleton<GuildUI>.Instance)
                {
                    // The position enum value is cast to int and used as an index into
                    // memberStars, so every position needs an entry. The icon is set only while a
                    // GuildUI instance exists.
                    memberStars.sprite = Singleton<GuildController>.Instance.memberStars[(int)guildMember.position];
                }

                if (rankTitle)
                {
                    rankTitle.text = Guild.GetRankName(value.position);
                }
            }
        }

        get { return guildMember; }
    }

    /// <summary>
    /// War score display; rows outside a guild war show none, so the base row ignores it.
    /// </summary>
    public virtual void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
    {
    }

    protected void Update()
    {
        // Name, scores and background are not refreshed here; they change only when GuildMember is
        // reassigned.
        if (guildMember != null)
        {
            if (memberStars && Singleton<GuildUI>.Instance)
            {
                memberStars.sprite = Singleton<GuildController>.Instance.memberStars[(int)guildMember.position];
            }

            if (rankTitle)
            {
                rankTitle.text = Guild.GetRankName(guildMember.position);
            }
        }
    }
}
