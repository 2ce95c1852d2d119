/*
 * Shows a candidate player's name, fame level and arena score in a row, and shows the row's invite
 * button only while the current guild could take that player. Assigning Player fills the labels.
 * Start and then Update on every frame re-check the button against the guild controller's current
 * guild and the session's player id.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class GuildInviteButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI trophies, fameLevel;

    [SerializeField] private TextMeshProUGUI playerName;

    public Button inviteButton;

    private PlayerInfo player;

    public PlayerInfo Player
    {
        set
        {
            player = value;
            playerName.text = player.name;

            if (fameLevel)
            {
                // Fame level is stored zero-based and shown one higher, so a stored 0 is displayed
                // as "1".
                fameLevel.text = string.Format("{0}", player.fameLevel + 1);
            }

            if (trophies)
            {
                trophies.text = string.Format("{0}", player.arenaScore);
            }
        }

        get { return player; }
    }

    private void Start()
    {
        UpdateButtonActivation();
    }

    private void Update()
    {
        UpdateButtonActivation();
    }

    private void UpdateButtonActivation()
    {
        // With no current guild or no assigned player, the button keeps whatever active state it
        // already had.
        if (Singleton<GuildController>.Instance.PlayerGuild != null && player != null)
        {
            // The button is hidden if any one of these holds: the raw fame level (not the
            // displayed +1 value) is below the guild minimum, the member count has reached
            // maximumSize, or the session player lacks invite rights.
            if (player.fameLevel < Singleton<GuildController>.Instance.PlayerGuild.minFameLevel || Singleton<GuildController>.Instance.PlayerGuild.GetMemberCount() >= Singleton<GuildController>.Instance.maximumSize ||
                !Singleton<GuildController>.Instance.PlayerGuild.CanInvite(Singleton<Session>.Instance.PlayerId))
            {
                inviteButton.gameObject.SetActive(false);
            }
            else
            {
                inviteButton.gameObject.SetActive(true);
            }
        }
    }
}
