using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A member's booster card request in the guild chat: who asks, for which element, how many cards
/// have been given, and a button to donate (or, on the player's own request, to view the
/// donations).
/// </summary>
public class GuildBoosterRequestMessageUI : GuildChatBase
{
    public Text playerName;
    public Image elementIcon;
    public Text donationsText;
    public Button donateButton;
    public Button viewButton;

    private GuildController.ChatItemBoosterRequest boosterRequest;

    public string PlayerName
    {
        set { playerName.text = value; }
    }

    public GuildController.ChatItemBoosterRequest BoosterRequest
    {
        get { return boosterRequest; }
        set
        {
            boosterRequest = value;
            chatMessage = value;

            donateButton.onClick.RemoveAllListeners();
            donateButton.onClick.AddListener(() =>
            {
                if (CanDonateTo())
                {
                    Singleton<GuildUI>.Instance.guildInfo.PopulateDonateBoosterWindow(boosterRequest.Request);
                }
            });

            if (viewButton)
            {
                viewButton.onClick.RemoveAllListeners();
                viewButton.onClick.AddListener(() =>
                {
                    Singleton<GuildUI>.Instance.guildInfo.PopulateViewDonationWindow(boosterRequest.Request, false);
                });
            }

            lifeTime = TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000 - chatMessage.TimeStamp);
            UpdateTimeStamp();
            RefreshUI();
        }
    }

    private bool IsOwnRequest()
    {
        return boosterRequest != null && boosterRequest.Request.playerId == Singleton<Session>.Instance.PlayerId;
    }

    /// <summary>
    /// Another member's request that the server has accepted, that still lacks cards and that the
    /// player has not given to yet, while the player has donations left.
    /// </summary>
    public bool CanDonateTo()
    {
        if (boosterRequest == null || IsOwnRequest())
        {
            return false;
        }

        GuildBoosterCardRequest request = boosterRequest.Request;
        GuildController controller = Singleton<GuildController>.Instance;
        return !string.IsNullOrEmpty(request.id) &&
            request.donations.Count < controller.numberOfBoostersToRequest &&
            request.donations.Find(x => x.playerId == Singleton<Session>.Instance.PlayerId) == null &&
            controller.BoosterDonationsLeft > 0;
    }

    public void RefreshUI()
    {
        if (boosterRequest == null)
        {
            return;
        }

        GuildBoosterCardRequest request = boosterRequest.Request;
        if (elementIcon && Singleton<CardManager>.Instance)
        {
            elementIcon.sprite = Singleton<CardManager>.Instance.GetElementIcon(request.element);
        }
        if (donationsText)
        {
            donationsText.text = string.Format("{0}/{1}", request.donations.Count, Singleton<GuildController>.Instance.numberOfBoostersToRequest);
        }
        donateButton.gameObject.SetActive(CanDonateTo());
        if (viewButton)
        {
            viewButton.gameObject.SetActive(IsOwnRequest() && request.donations.Count > 0);
        }
    }

    protected override void Update()
    {
        base.Update();
        // Donations left and the request's fill change without a new assignment.
        if (boosterRequest != null)
        {
            donateButton.gameObject.SetActive(CanDonateTo());
        }
    }

    protected override long GetTimeStamp()
    {
        return (boosterRequest != null) ? boosterRequest.TimeStamp : 0;
    }
}
