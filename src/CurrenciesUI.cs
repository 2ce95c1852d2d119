/*
 * Copies the session player's gold and gems into two text labels every frame, but only once a
 * player is present.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class CurrenciesUI : MonoBehaviour
{
	public Text gold;
	public Text gems;

	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
		if (Singleton<Session>.Instance.Player)
		{
			gold.text = Singleton<Session>.Instance.Player.Gold.ToString();
			gems.text = Singleton<Session>.Instance.Player.Gems.ToString();
		}
	}
}
