/*
 * Shows a hero hired through a progress event. SetProgressEvent must be called before the state
 * machine reaches Active.
 */
using UnityEngine;
using UnityEngine.UI;
using static ProgressEvents;

public partial class ProgressEventHireHero : MonoBehaviour {
    public GameObject HeroPrefab;
    public GameObject HeroLayout;
    public Text heroName;
    public Image heroBanner;

    private ProgressEvent ProgressEvent { get; set; }

    public void SetProgressEvent(ProgressEvent p)
    {
        ProgressEvent = p;
    }

    // Use this for initialization
    void Start() {
	    GetComponent<StateMachine>().SendEvent( "Activate" );
    }

    /// <summary>
    /// Moving to last sibling every frame keeps this view drawn above its siblings.
    /// </summary>
    void LateUpdate() {
      transform.SetAsLastSibling();
    }

  public void OnStateMachineStateChange( StateMachine.StateChange change ) {
    if( change.To == "Active" ) {
        // The hero card is built only for hire-hero events that have an archetype set.
        var newHero = ProgressEvent as ProgressEvents.ProgressEventHireHero;
        if (newHero != null && newHero.archetype)
        {
            var heroCell = Instantiate(HeroPrefab);
            var heroItem = heroCell.GetComponent<HeroCollectionItem>();
            if (heroItem)
            {
                heroItem.Archetype = newHero.archetype;
            }

            heroCell.transform.SetParent(HeroLayout.transform, false);
            heroName.text = newHero.archetype.archetypeName.Localise();
            heroBanner.sprite = newHero.archetype.achetypeBanner;
            heroBanner.color = newHero.archetype.textColor;
        }
	} else if( change.To == "Inactive" && change.From == "Active" ) {
	    Destroy( gameObject );
	}
  }
}
