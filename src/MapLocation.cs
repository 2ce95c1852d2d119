/*
 * Drives one clickable building on the front-end world map. Its lock state comes from FrontEnd
 * availability first and then the onboarding manager. A tap either shows an onboarding-locked
 * message or forwards the location's index to FrontEnd. Each frame, Update turns the alert badge
 * on or off using a rule chosen by the kind of location. Only the Boss Lair shows a seasonal
 * decoration, which is refreshed whenever BossLairManager raises OnBossEventLoaded; SetHidden
 * hides the building, its children and its UI together.
 */
using UnityEngine;
using System.Collections.Generic;
using Onboarding;

public partial class MapLocation : LocationBase
{
    // The boss event value that means no seasonal decoration.
    private static class SeasonalEventType
    {
        public const Globals.ESeasonalEventType NONE = Globals.ESeasonalEventType.NO_SEASONAL_EVENT;
    }

    /// <summary>
    /// Which map location this building is. It selects the lock checks, the Boss Lair decoration
    /// handling and the alert rule in Update, and it is sent to FrontEnd as an int when tapped.
    /// </summary>
    public FrontEnd.MapLocation location;
    // Localisation key of the location's name label.
    public string LocationTag;

    // The seasonal decoration currently shown on the Boss Lair.
    private GameObject mapAdditions;

    protected override string GetTextTag()
    {
        return LocationTag;
    }

    /// <summary>
    /// Availability is checked before onboarding, so a location that is both unavailable and
    /// onboarding-locked reports Locked.
    /// </summary>
    protected override ELockState GetLockState()
    {
        if (!FrontEnd.IsLocationAvailable(location))
            return ELockState.Locked;

        if(Singleton<OnboardingManager>.Instance.IsMapLocationLocked(location))
            return ELockState.OnboardingLocked;

        return ELockState.Unlocked;
    }

    public override void Awake()
    {
        base.Awake();

        // The Boss Lair applies any event that is already loaded right away, then subscribes so
        // that later loads refresh the decoration.
        if(location == FrontEnd.MapLocation.BossLair)
        {
            OnBossLairLoaded();
            BossLairManager.OnBossEventLoaded += OnBossLairLoaded;
        }
    }

    void OnDestroy()
    {
        // Undoes the subscription made in Awake, so the static event no longer calls into a
        // destroyed location.
        if(location == FrontEnd.MapLocation.BossLair)
            BossLairManager.OnBossEventLoaded -= OnBossLairLoaded;
    }

    /// <summary>
    /// A missing manager, a missing event or an event with no seasonal type clears the decoration
    /// instead of leaving a stale one in place.
    /// </summary>
    void OnBossLairLoaded()
    {
        if(Singleton<BossLairManager>.Instance == null ||
           Singleton<BossLairManager>.Instance.CurrBossEvent == null ||
           Singleton<BossLairManager>.Instance.CurrBossEvent.seasonalEvent == SeasonalEventType.NONE)
        {
            ClearMapAdditions();
            return;
        }

        var seasonalEventData = Singleton<BossLairManager>.Instance.seasonalEventData;
        // The seasonal type's enum value is used directly as the index into the manager's seasonal
        // data list.
        var data = seasonalEventData[(int)Singleton<BossLairManager>.Instance.CurrBossEvent.seasonalEvent];
        if(data.mapAddOn == null)
        {
            ClearMapAdditions();
            return;
        }
            

        // The instance is later given the prefab's exact name, since Instantiate would otherwise
        // add a suffix. An equal name therefore means this decoration is already shown, and
        // nothing is rebuilt.
        if(mapAdditions != null && mapAdditions.name == data.mapAddOn.name)
            return;

        // An existing decoration with a different name is destroyed before being replaced.
        ClearMapAdditions();
        mapAdditions = Instantiate(data.mapAddOn);
        // Parenting comes first so that the stored position and rotation apply relative to this
        // location, and destroying the location also destroys the decoration.
        mapAdditions.transform.parent = transform;
        mapAdditions.transform.localPosition = data.mapAddOnPosition;
        mapAdditions.transform.localRotation = Quaternion.Euler(data.mapAddOnRotation);
        mapAdditions.name = data.mapAddOn.name;
    }

    void ClearMapAdditions()
    {
        if(mapAdditions != null)
        {
            Destroy(mapAdditions);
            mapAdditions = null;
        }
    }

    /// <summary>
    /// Turns off this object's own renderer and collider if present, then deactivates every direct
    /// child, which includes any seasonal decoration, and the attached UI. Passing false reverses
    /// each step.
    /// </summary>
    public void SetHidden(bool isHidden)
    {
        var r = gameObject.GetComponent<Renderer>();
        if(r != null)
        {
            r.enabled = !isHidden;
        }

        var c = gameObject.GetComponent<Collider>();
        if(c != null)
        {
            c.enabled = !isHidden;
        }

        for(int i = 0; i < transform.childCount; i++)
        {
            var child = transform.GetChild(i);
            child.gameObject.SetActive(!isHidden);
        }

        if(_UI != null)
        {
            _UI.gameObject.SetActive(!isHidden);
        }
    }

    public override void OnClick(bool zoom_in = true)
    {
        // Only the onboarding lock stops the tap here. Any other state, Locked included, is passed
        // to FrontEnd, and the call is skipped when no FrontEnd instance exists.
        if(LockState == ELockState.OnboardingLocked)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("ONBOARDING_BUILDING_LOCKED".Localise(), true, new List<MessageBox.ButtonData> {new MessageBox.ButtonData("FE_OK".Localise())});
        }
        else if(Singleton<FrontEnd>.Instance)
        {
            Singleton<FrontEnd>.Instance.OnLocationTapped((int)location);
        }
    }

    public void OnClickFromCode(bool zoom_in = true)
    {
        if(LockState == ELockState.OnboardingLocked)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("ONBOARDING_BUILDING_LOCKED".Localise(), true, new List<MessageBox.ButtonData> {new MessageBox.ButtonData("FE_OK".Localise())});
        }
        else if(Singleton<FrontEnd>.Instance)
        {
            Singleton<FrontEnd>.Instance.OnLocationTapped((int)location);
        }
    }

    public override void Update()
    {
        base.Update();

        // Alert badges are recomputed every frame. Each case sets its alert object off unless its
        // rule holds, and every rule yields false while a progress event is showing. Locations
        // with no case leave their badge untouched.
        switch(location)
        {
            case FrontEnd.MapLocation.Guild:            
                if(AlertUI)
                {
                    AlertUI.SetActive(false);

                    if(!Singleton<ProgressEvents>.Instance.IsShowing() &&
                        Singleton<GuildController>.Instance &&
                        Singleton<GuildController>.Instance.IsUnlocked() &&
                        Singleton<GuildController>.Instance.ShouldShowMapAlert())
                    {
                        AlertUI.SetActive(true);
                    }
                }
                break;

            case FrontEnd.MapLocation.KingsArena:
                if(AlertUI)
                {
                    AlertUI.SetActive(false);

                    if(!Singleton<ProgressEvents>.Instance.IsShowing() &&
                        Singleton<Pit>.Instance && 
                        Singleton<Pit>.Instance.IsUnlocked() &&
                        Singleton<Pit>.Instance.CurrentEvent)
                    {
                        // The arena alert shows when the player has no event, or has one whose Id
                        // differs from the current event's Id.
                        if(Singleton<Pit>.Instance.PlayerEvent == null ||
                           Singleton<Pit>.Instance.CurrentEvent.Id != Singleton<Pit>.Instance.PlayerEvent.Id)
                        {
                            AlertUI.SetActive(true);
                        }
                    }
                }
                break;

            case FrontEnd.MapLocation.Tavern:
                if(AlertUI)
                {
                    var show_hire_button_not_shown = false;
                    // The hire requirements list is indexed by how many heroes the player already
                    // owns: owning 2 with requirements [0, 0, 5, 10] needs fame level 5. The Count
                    // check keeps the index in range once every entry has been hired.
                    if(!Singleton<ProgressEvents>.Instance.IsShowing() &&
                       Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count &&
                       Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel)
                    {
                        show_hire_button_not_shown = true;
                    }

                    var show_bounty_notification = false;
                    if(!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<BountyManager>.Instance.ShouldShowAlert())
                    {
                        show_bounty_notification = true;
                    }

                    // The tavern badge shows for a pending hire or a bounty alert, but not while
                    // WorldMap's Tavern is set.
                    AlertUI.SetActive((show_hire_button_not_shown || show_bounty_notification) && !Singleton<WorldMap>.Instance.Tavern);
                }
                break;

            case FrontEnd.MapLocation.HeroHire:
                if(AlertUI)
                {
                    AlertUI.SetActive(false);

                    if(!Singleton<ProgressEvents>.Instance.IsShowing() &&
                       Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count &&
                       Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel)
                    {
                        AlertUI.SetActive(true);
                    }
                }
                break;

            case FrontEnd.MapLocation.Bounty:
                if(AlertUI)
                {
                    AlertUI.SetActive(false);

                    if(!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<BountyManager>.Instance.ShouldShowAlert())
                    {
                        AlertUI.SetActive(true);
                    }
                }
                break;
        }
    }

    public override void ZoomIn()
    {
        ZoomIn("MapZoomIn");
    }

    public override void ZoomOut(bool force_in = false)
    {
        // Leaving a campaign or tavern view uses the dungeon zoom-out animation. When force_in is
        // set, the map zoom-in name is also passed to the base ZoomOut.
        var zoom_out = Singleton<WorldMap>.Instance.Campaign || Singleton<WorldMap>.Instance.Tavern ? "DungeonZoomOut" : "MapZoomOut";
        if(force_in)
            ZoomOut(zoom_out, "MapZoomIn");
        else
            ZoomOut(zoom_out);
    }
}
