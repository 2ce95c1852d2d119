/*
 * Lists the local player's guild mates as buttons so one can be chosen. Refresh asks
 * GuildController to pull the members, and BuildMemberList runs as the callback. The local
 * player's own entry is skipped. Members already used in the boss lair are greyed out and their
 * buttons disabled. Tapping a member stores it in BossLairGuildHeroSelectPopup's static field and
 * then sends "ChooseHero".
 */
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using Newtonsoft.Json;

/// <summary>
/// This popup is for allowing the player to select a guild mate to add for their whale visit.
/// It pulls from the guild controller on init to pull the guild members up and lists them.
/// </summary>
public partial class BossLairGuildMemberSelectPopup : BossLairUIElement
{
    public RectTransform guildMemberList;
    public GameObject guildMemberButtonPrefab;
    public GameObject loadingUIContainer;
    public GameObject noResultsUIContainer;

    /// <summary>
    /// Read fresh on each access. It is null when the player has no guild.
    /// </summary>
    private Guild Guild
    {
        get
        {
            return GuildController.Instance.PlayerGuild;
        }
    }
    /// <summary>
    /// Old entries are cleared first, then either the loading panel or the no-results panel is
    /// shown.
    /// </summary>
    public override void Refresh()
    {
        ClearEntires();
        if(Guild != null && GuildController.Instance != null)
        {
            noResultsUIContainer.SetActive(false);
            loadingUIContainer.SetActive(true);
            GuildController.Instance.PullGuildMembers(Guild, BuildMemberList);
        }
        else
        {
            noResultsUIContainer.SetActive(true);
            loadingUIContainer.SetActive(false);
        }
    }

    private void ClearEntires()
    {
        foreach (Transform child in guildMemberList)
        {
            Destroy(child.gameObject);
        }
    }

    public void BuildMemberList()
    {
        guildMemberList.anchoredPosition = Vector2.zero;
        if (Guild != null)
        {
            for (int i = 0; i < Guild.members.Count; i++)
            {
                if (Guild.members[i].playerId == Session.Instance.PlayerId)
                {
                    continue;
                }
                GuildMember newMember = Guild.members[i];
                GameObject guildMemberListEntryInstance = Instantiate(guildMemberButtonPrefab);
                guildMemberListEntryInstance.transform.SetParent(guildMemberList, false);
                LayoutElement entryLayout = guildMemberListEntryInstance.GetComponent<LayoutElement>();
                // Stretches each entry to the list's current width.
                entryLayout.preferredWidth = guildMemberList.sizeDelta.x;
                GuildMemberButton memberButton = guildMemberListEntryInstance.GetComponent<GuildMemberButton>();
                memberButton.GuildMember = newMember;
                memberButton.bossLairMemberSelectUI = this;

                // Members already used are shown fully desaturated and their buttons are disabled,
                // so they cannot be tapped again.
                if (BossLairManager.Instance.HasUsedGuildMember(newMember.playerId))
                {
                    UIDesaturate uiDesaturate = guildMemberListEntryInstance.gameObject.AddComponent<UIDesaturate>();
                    uiDesaturate.SetDesaturation(1.0f);
                    memberButton.button.enabled = false;
                }
            }
        }
        loadingUIContainer.SetActive(false);
        noResultsUIContainer.SetActive(Guild == null || Guild.members == null || Guild.members.Count == 0);
    }


    /// <summary>
    /// The static field is set before the event, so the hero popup's Refresh can read it when it
    /// opens.
    /// </summary>
    public void OnTapMember( GuildMember guildMember)
    {
        BossLairGuildHeroSelectPopup.guildMemberToDisplay = guildMember;
        BossLairUI.SM.SendEvent("ChooseHero");
    }
}
