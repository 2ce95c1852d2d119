/*
 * Fills a wildcard detail panel: assigning Card stores it and, when it is non-null, instantiates
 * the reward prefab under wildcardLocation at 0.65 scale, hands the card to its WildcardButton,
 * hides the quantity, and sets title and description from localisation keys built from the
 * upper-cased rarity.
 */
using UnityEngine;

public partial class WildCardDetails : MonoBehaviour
{
	public Transform wildcardLocation;
	public UnityEngine.UI.Text titleText;
	public UnityEngine.UI.Text descriptionText;
	public UnityEngine.UI.Button tapToContinue;

	private Wildcard card;
	
	public Wildcard Card
	{
		set
		{
			card = value;
			// Each non-null assignment adds a fresh instance; a null card leaves texts and
			// children as they are.
			Refresh();
		}
		get
		{
			return card;
		}
	}
	
	private void Refresh()
	{
		if (card != null)
		{
			// Instantiate card obj
			var instance = Object.Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
			instance.transform.localScale = new Vector3(0.65f,0.65f,1);
			// With worldPositionStays false the 0.65 local scale set above is kept under the new
			// parent.
			instance.transform.SetParent(wildcardLocation,false);

			instance.GetComponentInChildren<WildcardButton>().Card = card;

			var reward = instance.GetComponent<RewardUI>();
			if (reward)
				reward.SetQuantityActive(false);

			// Set title
			titleText.text = string.Format("TITLE_{0}_WILDCARD", card.rarity.ToString().ToUpper()).Localise();
			// Set description
			descriptionText.text = string.Format("WILDCARD_USE_{0}", card.rarity.ToString().ToUpper()).Localise();
		}
	}
}
