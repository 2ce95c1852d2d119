using System.Collections.Generic;
using UnityEngine;

public partial class NewHeroTeamItem : MonoBehaviour {

    /// <summary>
    /// The hero in this team slot, shown as a collection item, and the placeholders shown while
    /// the slot is empty.
    /// </summary>
    public HeroCollectionItem HeroDetails;
    public GameObject HeroDetailContent;
    public GameObject EmptyItems;
    public GameObject Buttons;
    public UnityEngine.UI.Button EditDeckButton;
    public UnityEngine.UI.Button HeroDetailsButton;
    public bool HideButtons;

    /// <summary>
    /// The slot's place in the team.
    /// </summary>
    public int Index { get; set; }

    public Archetype Archetype
    {
        get { return HeroDetails.Archetype; }
    }

    public void SetArchetype(Archetype archetype) {
        HeroDetails.Archetype = archetype;
        Refresh();
	}

    public void RateAgainstElements( List<Card.ECardElement> elements )
    {
        HeroDetails.RateAgainstElements(elements);
    }
	
    /// <summary>
    /// An empty slot shows the placeholders and never shows buttons, whatever HideButtons says.
    /// </summary>
    public void Refresh() {
        if (Archetype)
        {
            EmptyItems.SetActive(false);
            HeroDetailContent.SetActive(true);
            // HeroDetails refreshes only when a hero is set.
            HeroDetails.Refresh();

            if (HideButtons)
            {
                Buttons.SetActive(false);
            }
            else
            {
                Buttons.SetActive(true);
            }
        }
        else
        {
            EmptyItems.SetActive(true);
            HeroDetailContent.SetActive(false);
            Buttons.SetActive(false);
        }
    }
}
