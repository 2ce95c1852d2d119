/*
 * Fills one campaign map node for a dungeon and the current DungeonFlow difficulty. Initialise
 * makes this node's own copy of the dungeon prefab, parented under the node, and reads everything
 * from that copy. It then sets the background and flourish colours, the earned stars, the texts,
 * the element, loot and weakness icons, and the tap handler. Initialise can be called again on the
 * same node: it destroys the previous copy and resets the button listeners. Start registers the
 * completed and current markers with the ActivationController, which is updated at the end of
 * Initialise, and OnTapped passes the dungeon to the front end's dungeons UI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class CampaignNodeUI : MonoBehaviour
{
    public Image Background;
    public GameObject FlourishContainer;
    public GameObject EliteFlourish;
    public GameObject EpicFlourish;
    public Image[] FilledStars;
    public Text DungeonNumber;
    public Text DungeonName;
    public Text NumBattles;
    public Text NumHeroes;
    public Image[] ElementIcons;
    public Image[] LootIcons;
    public Image[] WeaknessIcons;
    public GameObject completed;
    public GameObject current;

    /// <summary>
    /// The dungeon copy owned by this node; the Dungeon property exposes it to the marker
    /// predicates and to OnTapped.
    /// </summary>
    private DungeonBase dungeon;
    private ActivationController activation = new ActivationController();

    public DungeonBase Dungeon
    {
        get
        {
            return this.dungeon;
        }
    }

    public void Initialise(DungeonSequence seq, DungeonBase dungeon_prefab, Card.ECardElement element, bool allow_preview, ref List<IOnDemandDisplayStatus> waiting_for_graphics)
    {
        // Removes the copy from an earlier Initialise so nodes that are re-initialised don't
        // collect extra dungeon objects.
        if (this.dungeon)
        {
            Object.Destroy(this.dungeon.gameObject);
        }
        GameObject dungeonObject = Object.Instantiate<GameObject>(dungeon_prefab.gameObject);
        this.dungeon = dungeonObject.GetComponent<DungeonBase>();
        this.dungeon.transform.SetParent(base.transform);
        // Read once here and reused for the background colour, the flourish colour and the element
        // icons.
        List<Card.ECardElement> enemyElements = this.dungeon.EnemyElements;
        // Colour order: the sequence's own colour wins; then, in amethyst sequences with exactly
        // one enemy element, that element's colour; otherwise the element passed in. The flourish
        // colour below uses the same order.
        if (seq.useOwnColour)
        {
            this.Background.color = seq.colour;
        }
        else if (seq.amethystSequence && enemyElements.Count == 1)
        {
            this.Background.color = Singleton<CardManager>.Instance.ElementSprites[(int)enemyElements[0]].dungeonInfoColor;
        }
        else
        {
            this.Background.color = Singleton<CardManager>.Instance.ElementSprites[(int)element].dungeonInfoColor;
        }
        // The flourish is only touched when a DungeonFlow exists and a container is assigned;
        // NORMAL difficulty hides the whole container.
        if (Singleton<DungeonFlow>.Instance && this.FlourishContainer)
        {
            if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.NORMAL)
            {
                this.FlourishContainer.SetActive(false);
            }
            else
            {
                this.FlourishContainer.SetActive(true);
                Color color;
                if (seq.useOwnColour)
                {
                    color = seq.colour;
                }
                else if (seq.amethystSequence && this.dungeon.EnemyElements.Count == 1)
                {
                    color = Singleton<CardManager>.Instance.ElementSprites[(int)enemyElements[0]].dungeonInfoColor;
                }
                else
                {
                    color = Singleton<CardManager>.Instance.ElementSprites[(int)element].dungeonInfoColor;
                }

                // Any other difficulty leaves both flourishes as they were.
                switch (Singleton<DungeonFlow>.Instance.Difficulty)
                {
                    case DungeonBase.EDungeonDifficulty.ELITE:
                        this.EliteFlourish.SetActive(true);
                        this.EliteFlourish.GetComponent<Image>().color = color;
                        this.EpicFlourish.SetActive(false);
                        break;
                    case DungeonBase.EDungeonDifficulty.EPIC:
                        this.EliteFlourish.SetActive(false);
                        this.EpicFlourish.SetActive(true);
                        this.EpicFlourish.GetComponent<Image>().color = color;
                        break;
                    default:
                        break;
                }
            }
        }
        // Stars are a bit mask with three bits per difficulty: NORMAL uses bits 0–2, ELITE bits
        // 3–5 and EPIC bits 6–8. For example, with a mask of 133 (bits 0, 2 and 7), NORMAL shows
        // stars 0 and 2, and EPIC shows star 1, because 1<<1<<6 = 128.
        int earnedStars = Singleton<DungeonManager>.Instance.GetDungeonStars(this.dungeon);
        for (int i = 0; i < this.FilledStars.Length; i++)
        {
            int starBit = 1 << i;
            if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
            {
                starBit <<= 3;
            }
            else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
            {
                starBit <<= 6;
            }
            this.FilledStars[i].gameObject.SetActive((starBit & earnedStars) != 0);
        }
        Button tapButton = base.gameObject.GetComponent<Button>();
        if (tapButton)
        {
            // Clearing the listeners first stops repeated Initialise calls from stacking OnTapped
            // handlers.
            tapButton.onClick.RemoveAllListeners();
            tapButton.onClick.AddListener(delegate ()
            {
                this.OnTapped();
            });
            // A dungeon that is not open for this difficulty is fully desaturated and its button
            // is disabled.
            if (!Singleton<DungeonManager>.Instance.IsDungeonOpen(this.dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
            {
                UIDesaturate uidesaturate = base.gameObject.AddComponent<UIDesaturate>();
                uidesaturate.SetDesaturation(1f);
                tapButton.interactable = false;
            }
        }
        if (seq.amethystSequence)
        {
            this.DungeonNumber.text = string.Format("DC_TRIAL_NUMBER".Localise(), seq.GetRomanNumerals(dungeon_prefab));
        }
        else
        {
            this.DungeonNumber.text = string.Format("DC_DUNGEON_NUMBER".Localise(), seq.GetRomanNumerals(dungeon_prefab));
        }
        this.DungeonName.text = this.dungeon.DungeonNameWithDifficulty(Singleton<DungeonFlow>.Instance.Difficulty);
        this.NumBattles.text = this.dungeon.GetRoomCount().ToString();
        // One hero for a dungeon set to SinglePlayer, or for a dungeon set to None in a
        // single-player sequence; two heroes otherwise.
        if ((this.Dungeon.multiplayerMode == DungeonBase.MultiplayerMode.None && seq.singlePlayer) || this.Dungeon.multiplayerMode == DungeonBase.MultiplayerMode.SinglePlayer)
        {
            this.NumHeroes.text = 1.ToString();
        }
        else
        {
            this.NumHeroes.text = 2.ToString();
        }
        // Slots past the number of enemy elements, and slots holding NONE, are cleared and hidden.
        for (int j = 0; j < this.ElementIcons.Length; j++)
        {
            if (j < enemyElements.Count && enemyElements[j] != Card.ECardElement.NONE)
            {
                this.ElementIcons[j].sprite = Singleton<CardManager>.Instance.GetElementIcon(enemyElements[j]);
                this.ElementIcons[j].gameObject.SetActive(true);
            }
            else
            {
                this.ElementIcons[j].sprite = null;
                this.ElementIcons[j].gameObject.SetActive(false);
            }
        }
        // Enables the shared parent of the loot icons; this needs at least one LootIcons entry.
        this.LootIcons[0].transform.parent.gameObject.SetActive(true);
        KeyValuePair<List<Sprite>, List<OnDemandSprite>> rewardIcons = this.dungeon.RewardIcons;
        // Ready sprites (Key) fill the first slots, then streamed sprites (Value) follow, indexed
        // from the Key count, and any slots left over become transparent. For example, with 2 Key
        // sprites, 1 Value sprite and 4 slots, slots 0–1 get Key[0–1], slot 2 streams Value[0] and
        // slot 3 gets alpha 0.
        for (int k = 0; k < this.LootIcons.Length; k++)
        {
            if (k < rewardIcons.Key.Count)
            {
                this.LootIcons[k].sprite = rewardIcons.Key[k];
                Color iconColor = this.LootIcons[k].color;
                iconColor.a = 1f;
                this.LootIcons[k].color = iconColor;
            }
            else if (k - rewardIcons.Key.Count < rewardIcons.Value.Count)
            {
                // The SpriteStreamer is reused if the icon already has one, so re-initialising
                // adds no duplicate.
                SpriteStreamer streamer = this.LootIcons[k].GetComponent<SpriteStreamer>();
                if (streamer == null)
                {
                    streamer = this.LootIcons[k].gameObject.AddComponent<SpriteStreamer>();
                }
                // Added to the caller's list so the caller can wait until the streamed loot
                // graphics are shown.
                waiting_for_graphics.Add(streamer);
                streamer.Sprite = rewardIcons.Value[k - rewardIcons.Key.Count];
                Color iconColor = this.LootIcons[k].color;
                iconColor.a = 1f;
                this.LootIcons[k].color = iconColor;
            }
            else
            {
                this.LootIcons[k].sprite = null;
                Color iconColor = this.LootIcons[k].color;
                iconColor.a = 0f;
                this.LootIcons[k].color = iconColor;
            }
        }
        // Unused weakness slots get a null sprite but stay active.
        for (int l = 0; l < this.WeaknessIcons.Length; l++)
        {
            if (l < this.dungeon.EnemyWeaknesses.Count)
            {
                this.WeaknessIcons[l].sprite = Singleton<CardManager>.Instance.GetElementIcon(this.dungeon.EnemyWeaknesses[l]);
            }
            else
            {
                this.WeaknessIcons[l].sprite = null;
            }
        }
        this.activation.Update();
    }

    private void Start()
    {
        // Both markers need the dungeon to be open. Completed shows when HasOneStarredDungeon is
        // true and current shows when it is false, so at most one of them is active.
        this.activation.Add(this.completed, () => Singleton<DungeonManager>.Instance.IsDungeonOpen(this.Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && Singleton<Session>.Instance.Player.HasOneStarredDungeon(this.Dungeon, Singleton<DungeonFlow>.Instance.Difficulty));
        this.activation.Add(this.current, () => Singleton<DungeonManager>.Instance.IsDungeonOpen(this.Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && !Singleton<Session>.Instance.Player.HasOneStarredDungeon(this.Dungeon, Singleton<DungeonFlow>.Instance.Difficulty));
    }

    private void Update()
    {

    }

    /// <summary>
    /// Always sets the dungeons UI's dungeon. With the team order window open, it shows dungeon
    /// info. Otherwise it starts a battle only when a world map with a touch camera exists, that
    /// camera is not zooming, and the dungeon is open.
    /// </summary>
    public void OnTapped()
    {
        Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = this.Dungeon;
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            Singleton<FrontEnd>.Instance.dungeonsUI.OnTapInfo();
        }
        else if (Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera && !Singleton<WorldMap>.Instance.TouchCamera.Zooming && Singleton<DungeonManager>.Instance.IsDungeonOpen(this.Dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
        {
            Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
        }
    }
}
