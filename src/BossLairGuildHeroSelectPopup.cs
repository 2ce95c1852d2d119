/*
 * Shows one guild mate's heroes in a 15-slot grid (5 elements by 3 classes) so the local player
 * can pick one for the boss lair. The static guildMemberToDisplay must be set before Refresh runs.
 * Refresh then requests that player's profile over HTTP, unless the same player is already loaded,
 * and deserializes it into a Player object parented under this popup. Both the HTTP callback and
 * the coroutine check that the response still belongs to the currently requested member. Picking a
 * hero passes the member, the loaded Player and the archetype to BossLairManager, then sends
 * "ArchetypeSelected" to the state machine.
 */
using UnityEngine;
using System.Collections;
using BestHTTP;
using System.Collections.Generic;
using UnityEngine.UI;

public partial class BossLairGuildHeroSelectPopup : BossLairUIElement
{
    /// <summary>
    /// Formatted with the guild mate's name to make the title.
    /// </summary>
    private const string GUILD_HERO_NAME_LOC_KEY = "GW_GUILDMATE_HERO";

    // Set by BossLairGuildMemberSelectPopup before this popup is shown.
    public static GuildMember guildMemberToDisplay;

    /// <summary>
    /// Element for each grid column, picked with i % 5.
    /// </summary>
    private static Card.ECardElement[] elementDisplayOrder;

    public Text titleText;
    public GameObject loadingUI;
    public GameObject playerHeroesUI;
    public Transform playerHeroesUIListContent;
    public GameObject heroUIPrefab;

    private string locHeroText;
    /// <summary>
    /// Cached so that a Refresh for the same member does not fetch again. Cleared after a hero is
    /// chosen, so the next Refresh fetches again.
    /// </summary>
    private Player loadedGuildMember;
    private HeroCollectionItem[] heroUIObjects;

    static BossLairGuildHeroSelectPopup()
    {
        elementDisplayOrder = new Card.ECardElement[] { Card.ECardElement.Fire, Card.ECardElement.Earth, Card.ECardElement.Air, Card.ECardElement.Spirit, Card.ECardElement.Water };
    }

    private void Awake()
    {
        locHeroText = StringExtension.Localise(GUILD_HERO_NAME_LOC_KEY);
    }

    /// <summary>
    /// Clearing the static makes a later Refresh return early until a member is chosen again.
    /// </summary>
    private void OnDisable()
    {
        guildMemberToDisplay = null;
    }

    public override void Refresh()
    {
        if (guildMemberToDisplay == null)
        {
            return;
        }
        titleText.text = string.Format(locHeroText, guildMemberToDisplay.name);

        // Same member already loaded: the grid is kept as it is. Otherwise the previous Player
        // object is destroyed and a new fetch starts.
        if (loadedGuildMember != null && loadedGuildMember.Id == guildMemberToDisplay.playerId)
        {
            //Do nothing
        }
        else
        {
            if (loadedGuildMember != null)
            {
                Destroy(loadedGuildMember.gameObject);
            }
            loadedGuildMember = null;
            GetPlayer(guildMemberToDisplay);
        }
    }

    /// <summary>
    /// Ignores clicks while the player is still loading, and clicks on slots that have no
    /// archetype.
    /// </summary>
    public void OnHeroSelected(Archetype hero)
    {
        if (loadedGuildMember == null || hero == null)
        {
            return;
        }

        BossLairManager.Instance.AssignGuildHero(guildMemberToDisplay, loadedGuildMember, hero);
        loadedGuildMember = null;
        BossLairUI.SM.SendEvent("ArchetypeSelected");
    }


    private void ChangeWaitingSymbolVisibility(bool isVisible)
    {
        loadingUI.SetActive(isVisible);
        playerHeroesUI.SetActive(!isVisible);
    }


    private void GetPlayer( GuildMember member)
    {
        ChangeWaitingSymbolVisibility(true);
        string uri = string.Format("v1/player/getplayerinfo?player={0}&sessionKey={1}&id_requested_player={2}", Session.Instance.PlayerId, Session.Instance.SessionKey, member.playerId);
        HTTPRequest playerInfoRequest =
            new HTTPRequest(new System.Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (request, response) =>
            {
                // The callback is dropped if another member was chosen meanwhile. A null response
                // only hides the spinner.
                if (guildMemberToDisplay != null && member.playerId == guildMemberToDisplay.playerId)
                {
                    if (response != null)
                    {
                        StartCoroutine(OnOpponentInfoPull(response, member.playerId));
                    }
                    else
                    {
                        // did not retrieve player
                        ChangeWaitingSymbolVisibility(false);

                    }
                }
            });

        HTTPRequestManager.Instance.AddRequest(playerInfoRequest, true);
    }

    /// <summary>
    /// Checks the member again after Deserialize, because the selection can change while it yields.
    /// On a mismatch the new Player is destroyed and the UI goes back.
    /// </summary>
    private IEnumerator OnOpponentInfoPull(HTTPResponse response, string playerId)
    {
        GameObject go = Instantiate(Matchmaking.Instance.playerPrefab.gameObject);
        go.transform.SetParent(transform); // Keep it as a child of this object so it can be cleaned up if we leave early.
        Player player = go.GetComponent<Player>();

        yield return player.Deserialize(response.DataAsText);

        if (guildMemberToDisplay != null && playerId == guildMemberToDisplay.playerId)
        {
            loadedGuildMember = player;
            PopulateUIFromPlayer();
            ChangeWaitingSymbolVisibility(false);
        }
        else
        {
            // Drop the player since this is not the opponent.
            Destroy(go);
            // kick the user out
            BossLairUI.Instance.OnBackPressed();
        }
    }

    private void PopulateUIFromPlayer()
    {
        if (loadedGuildMember == null)
        {
            return;
        }

        // The 15 items are rebuilt every time the grid is filled.
        PopulateHeroUIObjectPool();

        List<Archetype> loadedArchetypes = loadedGuildMember.Archetypes;

        for (int i = 0; i < heroUIObjects.Length; i++)
        {
            heroUIObjects[i].gameObject.name = i.ToString();
            Card.ECardElement elementInQuestion = elementDisplayOrder[i % 5];
            // i / 5 is integer division, so slots 0-4 get class value 2, slots 5-9 get 1 and slots
            // 10-14 get 0. Example: i = 7 gives elementDisplayOrder[2] (Air) with class 1.
            int heroClassInQuestion = 2 - Mathf.FloorToInt(i / 5);

            // A hero the guild mate owns: shown with its level bar hidden, and its Button stays
            // clickable.
            Archetype playerArchetype = GetArchetypeFromList(loadedArchetypes, elementInQuestion, (Archetype.Class)heroClassInQuestion);
            if (playerArchetype != null)
            {
                heroUIObjects[i].gameObject.SetActive(true);
                heroUIObjects[i].Archetype = playerArchetype;
                heroUIObjects[i].HideLevelBar();
                continue;
            }
            else
            {
                // Not owned: the Button is removed so the slot cannot be picked. The slot then
                // falls back to the global catalogue shown desaturated, or hides everything if no
                // archetype matches.
                Button heroButton = heroUIObjects[i].gameObject.GetComponent<Button>();
                if (heroButton != null)
                {
                    Destroy(heroButton);
                }
            }
            playerArchetype = GetArchetypeFromList(ArchetypeManager.Instance.archetypes, elementInQuestion, (Archetype.Class)heroClassInQuestion);
            if (playerArchetype != null)
            {
                heroUIObjects[i].gameObject.SetActive(true);
                heroUIObjects[i].Archetype = playerArchetype;
                heroUIObjects[i].HideLevelBarAndLevelAndDesaturate();
                continue;
            }

            heroUIObjects[i].gameObject.SetActive(true);
            heroUIObjects[i].HideEverything();
        }
    }

    /// <summary>
    /// Returns the first archetype whose elements include the given element and whose class
    /// matches. A null or empty list gives null.
    /// </summary>
    private Archetype GetArchetypeFromList(List<Archetype> archetypes, Card.ECardElement element, Archetype.Class archClass)
    {
        if (archetypes == null || archetypes.Count == 0)
        {
            return null;
        }

        for (int i = 0; i < archetypes.Count; i++)
        {
            if (!archetypes[i].elements.Contains(element) || archetypes[i].archetypeClass != archClass)
            {
                continue;
            }
            return archetypes[i];
        }

        return null;
    }

    private void PopulateHeroUIObjectPool()
    {
        //make sure to destroy childrens first
        if (heroUIObjects != null && heroUIObjects.Length > 0)
        {
            for (int i = 0; i < heroUIObjects.Length; i++)
            {
                Destroy(heroUIObjects[i].gameObject);
                heroUIObjects[i] = null;
            }
        }

        // 15 slots match 5 elements times 3 classes in the index math above.
        heroUIObjects = new HeroCollectionItem[15];
        for (int i = 0; i < heroUIObjects.Length; i++)
        {
            GameObject heroUIInstance = Instantiate(heroUIPrefab);
            heroUIInstance.transform.SetParent(playerHeroesUIListContent);
            heroUIInstance.transform.localScale = Vector3.one;
            heroUIObjects[i] = heroUIInstance.GetComponent<HeroCollectionItem>();
            heroUIInstance.SetActive(false);
            heroUIInstance.transform.localPosition = Vector3.zero;

            AddButtonToHeroUI(heroUIObjects[i]);
        }
    }


    /// <summary>
    /// The listener reads heroUI.Archetype when clicked, not when added, so it picks up the value
    /// assigned later in PopulateUIFromPlayer.
    /// </summary>
    private void AddButtonToHeroUI(HeroCollectionItem heroUI)
    {
        Button heroButton = heroUI.gameObject.GetComponent<Button>();
        if (heroButton == null)
        {
            heroButton = heroUI.gameObject.AddComponent<Button>();
        }
        if (heroButton.onClick == null)
        {
            heroButton.onClick = new Button.ButtonClickedEvent();
        }
        heroButton.onClick.AddListener(() => OnHeroSelected(heroUI.Archetype));
    }

    /// <summary>
    /// Orders non-null archetypes by descending Level. A null a sorts before anything, and a null b
    /// sorts before a non-null a.
    /// </summary>
    private int SortAchetypesByLevel(Archetype a, Archetype b)
    {
        // If both are null, they are the same.
        if (a == null && b == null)
        {
            return 0;
        }
        // null is less than anything.
        if (a == null)
        {
            return -1;
        }
        // anything is greater than null
        if (b == null)
        {
            return 1;
        }

        // swap them
        return a.Level.CompareTo(b.Level) * -1;
    }

}
