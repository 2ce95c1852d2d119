/*
 * Fills one leaderboard row with an entry's rank, name and score, and highlights it when it
 * belongs to the current player by switching the background, text colours, optional icons and
 * premium marker together.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public partial class ArenaLeaderboardEntryUI : MonoBehaviour
{
    public Image bg;
    public Text playerRank;
    public Text playerName;
    public Text score;
    public Color currentPlayerTextColor = Color.white;
    public Color otherPlayerTextColor = Color.white;
    public Image rankIcon;
    public Image pointsIcon;
    public GameObject premiumTime;

    /// <summary>
    /// The optional icons and premium object are checked through Unity's implicit bool, so rows
    /// without them still work. Premium is applied even when current is false.
    /// </summary>
    public void SetCurrentPlayer(bool current, bool premium = false)
    {
        bg.enabled = current;
        playerRank.color = (!(current) ? otherPlayerTextColor : currentPlayerTextColor);
        playerName.color = (!(current) ? otherPlayerTextColor : currentPlayerTextColor);
        score.color = (!(current) ? otherPlayerTextColor : currentPlayerTextColor);

        if (rankIcon)
        {
            rankIcon.enabled = current;
        }

        if (pointsIcon)
        {
            pointsIcon.enabled = current;
        }

        if (premiumTime)
        {
            premiumTime.SetActive(premium);
        }
    }

    public void SetFromEntry(BossLairDamageLeaderboardScreen.LeaderBoardEntry entry, bool current, bool doTime = false)
    {
        // rank is zero-based, so rank 0 shows as "#1 :".
        playerRank.text = string.Format("#{0} :", entry.rank + 1);
        playerName.text = entry.name;
        if (!(doTime))
        {
            score.text = entry.score.ToString();
        }
        else
        {
            // Score is read as seconds, and negatives are clamped to zero; the "c" format turns
            // 125 into 00:02:05.
            score.text = string.Format("{0:c}",new TimeSpan(0, 0, Mathf.Max(0, entry.score)));
        }

        SetCurrentPlayer(current, entry.premiumTime);
    }
} // class ArenaLeaderboardEntryUI
