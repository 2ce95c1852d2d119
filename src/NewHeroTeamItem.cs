using System.Collections.Generic;
using UnityEngine;

public partial class NewHeroTeamItem : MonoBehaviour {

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
