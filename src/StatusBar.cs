using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The currency bar shown over a screen: the player's gold and gems, kept current every frame.
/// </summary>
public class StatusBar : MonoBehaviour
{
    public Text gold;
    public Text gems;

    private void Update()
    {
        if (Singleton<Session>.Instance == null || Singleton<Session>.Instance.Player == null)
        {
            return;
        }

        if (gold)
        {
            gold.text = Singleton<Session>.Instance.Player.Gold.ToString();
        }
        if (gems)
        {
            gems.text = Singleton<Session>.Instance.Player.Gems.ToString();
        }
    }
}
