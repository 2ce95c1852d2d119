/*
 * Each frame shows the pit's win streak, the bonus for that streak level and the time left as
 * minutes:seconds, while the ActivationController keeps the countdown text visible only while the
 * streak is above zero.
 */
using UnityEngine;

using UnityEngine.UI;

public partial class WinStreakUI : MonoBehaviour
{
    public Text winStreak;
    public Text winStreakBonus;
    public Text winStreakEnd;

    private ActivationController activation = new ActivationController();

    // Use this for initialization
    void Start()
    {
		activation.Add(winStreakEnd.gameObject, HasWinStreak, false);
		activation.Update();
    }

	static bool HasWinStreak()
	{
		return Singleton<Pit>.Instance.WinStreak > 0;
	}

    void Update()
    {
		activation.Update();
        winStreak.text = string.Format("{0}", Singleton<Pit>.Instance.WinStreak);
        winStreakBonus.text = string.Format("Bonus: {0}".Localise("ARENA_BONUS"), Singleton<Pit>.Instance.winStreakBonus.ComputeLevelValue(Singleton<Pit>.Instance.WinStreak));

        // E.g. 125 seconds gives 02:05; mm shows only the minutes component, so 3725 seconds also
        // shows 02:05.
        var time = new System.TimeSpan(0, 0, Singleton<Pit>.Instance.SecondsToWinStreakEnd);
        winStreakEnd.text = string.Format("{0:mm\\:ss}", time);
    }
}
