/*
 * Displays an incoming guild join request as a chat entry with accept and deny buttons. Assigning
 * Request fills the text from a localised template with the requester's name and rewires both
 * buttons. Each button asks the guild controller to accept or deny the request for the current
 * guild. When that call completes, the request is deleted and this entry destroys itself. Every
 * frame, both buttons are shown only while a guild exists and the session player may invite.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class GuildJoinRequestMessageUI : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI text;

    [SerializeField] private Button acceptButton, denyButton;

    private GuildController.ChatItemJoinRequest request;

    public GuildController.ChatItemJoinRequest Request
    {
        get { return request; }
        set
        {
            request = value;
            text.text = string.Format(StringExtension.Localise("GUILD_SOCIAL_MESSAGES_INCOMING_REQUEST_TO_JOIN"),
                request.Request.playerName);
            // Clearing listeners first keeps a reassigned Request from stacking handlers;
            // otherwise one click would send several accept calls.
            acceptButton.onClick.RemoveAllListeners();
            acceptButton.onClick.AddListener(
                () =>
                {
                    // The guild is read when the button is clicked, not when the request was
                    // assigned. Deletion and destruction happen only in the completion callback,
                    // so the entry stays visible if that callback never runs.
                    Singleton<GuildController>.Instance.AcceptJoinRequest(Singleton<GuildController>.Instance.PlayerGuild, request.Request, () =>
                    {
                        Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);
                        Destroy(gameObject);
                    });
                });
            denyButton.onClick.RemoveAllListeners();
            denyButton.onClick.AddListener(
                () =>
                {
                    Singleton<GuildController>.Instance.DenyJoinRequest(Singleton<GuildController>.Instance.PlayerGuild, request.Request, () =>
                    {
                        Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);
                        Destroy(gameObject);
                    });
                });
            // Sets button visibility at once, so the buttons are correct before the first Update
            // runs.
            UpdateButtonActivation();
        }
    }

    private void Update()
    {
        UpdateButtonActivation();
    }

    private void UpdateButtonActivation()
    {
        // Starts as false, so both buttons stay hidden when the player has no guild.
        var active = false;
        if (Singleton<GuildController>.Instance.PlayerGuild != null && Singleton<GuildController>.Instance.PlayerGuild.CanInvite(Singleton<Session>.Instance.PlayerId) == true)
        {
            active = true;
        }

        // Both buttons always share one state; one is never shown without the other.
        acceptButton.gameObject.SetActive(active);
        denyButton.gameObject.SetActive(active);
    }

    /// <summary>
    /// Runs the same steps as the accept button's listener.
    /// </summary>
    private void AcceptRequest()
    {
        Singleton<GuildController>.Instance.AcceptJoinRequest(Singleton<GuildController>.Instance.PlayerGuild, request.Request, () =>
        {
            Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);
            Destroy(gameObject);
        });
    }

    private void DenyRequest()
    {
        Singleton<GuildController>.Instance.DenyJoinRequest(Singleton<GuildController>.Instance.PlayerGuild, request.Request, () =>
        {
            Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);
            Destroy(gameObject);
        });
    }

    /// <summary>
    /// Removes the request locally and destroys the entry without any accept or deny call.
    /// </summary>
    private void DeleteAcceptedRequest()
    {
        Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);
        Destroy(gameObject);
    }
    
    private void DeleteJoinRequestButton()
    {
        Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);
        Destroy(gameObject);
    }
}
