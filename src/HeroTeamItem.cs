/*
 * Shows one hero in a team slot (icon, name, level, health and experience) or "???" placeholders
 * when no archetype is set. SetArchetype stores the archetype and flag bits, gives the icon its
 * own copy of the global desaturation material, then calls Refresh. OnDestroy destroys that copy.
 * Refresh reads the front end's team order window to choose between plain health and Catacombs
 * current/max health.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class HeroTeamItem : MonoBehaviour {

    public Image Icon;
    public Sprite NoHeroImage;
    public Text HeroName;
    public Text HeroLevel;
    public Text HeroHealth;
    public Text HeroXP;
    public Text Title;
    public Button RemoveButton;
    public Button AutoPlayButton;
    public Button EditDeckButton;

    private int currentFlags;
    private Archetype archetype;

    public int CurrentFlags
    {
        get { return currentFlags; }
        set { currentFlags = value; }
    }

    public Archetype Archetype
    {
        get { return archetype; }
        set { archetype = value; }
    }

    public void SetArchetype(Archetype archetype, int flags = 0)
    {
        this.Archetype = archetype;
        this.CurrentFlags = flags;

        // Each item gets its own material copy, so setting desaturation in Refresh grays only this
        // icon and not others using the global material.
        Icon.material = Instantiate(Globals.UIDesaturationMaterial);

        Refresh();
    }

    public void OnDestroy()
    {
        DestroyImmediate(Icon.material);
    }

    public void Refresh()
    {
        if (!Archetype)
        {
            Icon.sprite = NoHeroImage;

            if (HeroName != null) {
                HeroName.text = "???";
            }
            HeroLevel.text = "???";
            HeroHealth.text = "???";
            if (HeroXP != null)
            {
                HeroXP.text = "???";
            }
        }
        else
        {
            // Health mode holds only when the front end exists and its team order window is open
            // in Catacombs mode. Then health reads as current/max, for example "3/10 HP".
            bool healthMode = Singleton<FrontEnd>.Instance && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Singleton<FrontEnd>.Instance.teamOrderWindow.GameMode == DungeonFlow.EGameMode.Catacombs;

            Icon.sprite = this.Archetype.archetypeIcon;
            if (HeroName != null)
            {
                HeroName.text = this.Archetype.archetypeName;
            }
            // Level is stored zero-based, so a stored 0 shows as "1".
            HeroLevel.text = (this.Archetype.Level + 1).ToString();

            if (healthMode)
            {
                HeroHealth.text = string.Format("{0}/{1} HP", Singleton<Catacombs>.Instance.GetHealth(Archetype), Archetype.Health);
            }
            else
            {
                HeroHealth.text = string.Format("{0} HP", Archetype.Health);
            }

            if (HeroXP != null)
            {
                HeroXP.text = string.Format("{0}/{1}", Archetype.Experience, Archetype.GetExperienceToNextLevel(Archetype.Level));
            }

            // In Catacombs, a hero at 0 or less health is shown fully desaturated.
            if (healthMode && Singleton<Catacombs>.Instance.GetHealth(Archetype) <= 0)
            {
                Icon.material.SetFloat("_Desaturation", 1.0f);
            }
            else
            {
                Icon.material.SetFloat("_Desaturation", 0.0f);
            }
        }


        // Each flag bit hides one element: 0x1 the remove button, 0x2 the title, 0x4 the edit-deck
        // button, 0x8 the auto-play button if assigned. A cleared bit never reactivates an element
        // already hidden.
        if ((CurrentFlags & 0x0001) != 0)
        {
            RemoveButton.gameObject.SetActive(false);
        }

        if ((CurrentFlags & 0x0002) != 0)
        {
            Title.gameObject.SetActive(false);
        }

        if ( ((CurrentFlags & 0x0008) != 0 ) && ( AutoPlayButton != null ) )
        {
            AutoPlayButton.gameObject.SetActive(false);
        }

        if ((CurrentFlags & 0x0004) != 0)
        {
            EditDeckButton.gameObject.SetActive(false);
        }
    }
}
