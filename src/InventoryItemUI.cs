/*
 * A single inventory slot that shows one kind of entry: a crafting material, a wildcard, a reward
 * type chosen by index, or fragments. Each setter first clears the selection look, then sets the
 * icons and writes the amount held, read from the player's session. Two icon containers share the
 * slot, and each setter turns on the one it needs and hides the other.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public partial class InventoryItemUI : MonoBehaviour {

	public Button button;
	public Image BG;
	public Sprite SelectedBG;
	public Sprite UnselectedBG;
	public float SelectedScale = 1.1f;
	public Image rarityIcon;
	public Image MaterialIcon;
	public Image CrytsalOrRuneIcon;
	public TextMeshProUGUI Amount;

	private CraftingMaterial _craftingMaterial;
	private Wildcard wildcard;
	private int _keyType;
	private bool fragments;

	public void Awake () {
	
	}

    /// <summary>
    /// Swaps the background sprite and tweens the button's scale over 0.2 seconds, to SelectedScale
    /// when true and back to 1 when false.
    /// </summary>
    public bool Selected
    {
        set
        {
            if(value)
            {
                BG.sprite = SelectedBG;
                iTween.ScaleTo(button.gameObject, iTween.Hash( "scale", Vector3.one * SelectedScale, "time", 0.2f, "easetype", iTween.EaseType.easeOutQuad ) );
            }
            else
            {
                BG.sprite = UnselectedBG;
                iTween.ScaleTo(button.gameObject, iTween.Hash("scale", Vector3.one, "time", 0.2f, "easetype", iTween.EaseType.easeOutQuad));
            }
        }
    }

    /// <summary>
    /// Evolution materials use MaterialIcon and every other type uses CrytsalOrRuneIcon. A
    /// SpriteStreamer is added if missing and given the material's on-demand sprite. Assigning null
    /// only clears the selection and hides the rarity icon; other icons and the amount stay as they
    /// were.
    /// </summary>
    public CraftingMaterial craftingMaterial
    {
        set
        {
            Selected = false;

            _craftingMaterial = value;
            rarityIcon.gameObject.SetActive(false);

            if (_craftingMaterial)
            {
                bool isEvolutionOrFusionType = (_craftingMaterial.materialType == CraftingMaterial.MaterialType.EvolutionMaterial);

                if (isEvolutionOrFusionType)
                {
                    MaterialIcon.gameObject.SetActive(true);
                    SpriteStreamer spriteStreamer = MaterialIcon.GetComponent<SpriteStreamer>();

                    if (spriteStreamer == null)
                        spriteStreamer = MaterialIcon.gameObject.AddComponent<SpriteStreamer>();

                    spriteStreamer.Sprite = _craftingMaterial.onDemandUISprite;
                    CrytsalOrRuneIcon.gameObject.SetActive(false);
                }
                else//atribute type
                {
                    CrytsalOrRuneIcon.gameObject.SetActive(true);
                    SpriteStreamer spriteStreamer = CrytsalOrRuneIcon.GetComponent<SpriteStreamer>();

                    if (spriteStreamer == null)
                        spriteStreamer = CrytsalOrRuneIcon.gameObject.AddComponent<SpriteStreamer>();

                    spriteStreamer.Sprite = _craftingMaterial.onDemandUISprite;
                    MaterialIcon.gameObject.SetActive(false);
                }

                Amount.text = string.Format("x{0}", Singleton<Session>.Instance.Player.GetCraftingMaterial(_craftingMaterial));
            }
        }
        get
        {
            return _craftingMaterial;
        }
    }

    /// <summary>
    /// The rarity icon is indexed by the wildcard's rarity value. The amount counts the player's
    /// wildcards with the same Id, so two copies show "x2".
    /// </summary>
    public Wildcard Wildcard
    {
        set
        {
            Selected = false;
            wildcard = value;
            if (wildcard != null)
            {
                rarityIcon.gameObject.SetActive(true);
                rarityIcon.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)wildcard.rarity];
                MaterialIcon.gameObject.SetActive(true);
                MaterialIcon.sprite = Singleton<Globals>.Instance.wildcardSmallIcon;
                CrytsalOrRuneIcon.gameObject.SetActive(false);

                Amount.text = string.Format("x{0}", Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.Id == wildcard.Id).Count);
            }
        }
        get
        {
            return wildcard;
        }
    }

    /// <summary>
    /// Indexes rewardUISprites; a value outside the list clears the amount and rarity icon but
    /// leaves the other icons as they were. Index 8 uses the crystal/rune container and the rest
    /// use MaterialIcon. Only 6, 7 and 8 show a count: the Pit's stamina, the player's stamina and
    /// the player's raid keys. Other valid indexes show just the sprite.
    /// </summary>
    public int keyType
    {
        set
        {
            Selected = false;
            Amount.text = string.Empty;

            _keyType = value;
            rarityIcon.gameObject.SetActive(false);
            if ( value >= 0 && value < Singleton<Globals>.Instance.rewardUISprites.Count )
            {
                if (value == 8)//raidTokens use the crystal image icon container
                {
                    MaterialIcon.gameObject.SetActive(false);

                    CrytsalOrRuneIcon.sprite = Singleton<Globals>.Instance.rewardUISprites[value];
                    CrytsalOrRuneIcon.gameObject.SetActive(true);
                }
                else
                {
                    MaterialIcon.gameObject.SetActive(true);
                    MaterialIcon.sprite = Singleton<Globals>.Instance.rewardUISprites[value];
                    CrytsalOrRuneIcon.gameObject.SetActive(false);
                }

                //indexes taken from the list of UISprite in Component / Globals
                if (value == 7)//Stamina
                {
                    Amount.text = string.Format("x{0}", Singleton<Session>.Instance.Player.Stamina);
                }
                else if( value == 8 )
                {
                    Amount.text = string.Format("x{0}", Singleton<Session>.Instance.Player.RaidKeys);
                }
                else if( value == 6 )
                {
                    Amount.text = string.Format("x{0}", Singleton<Pit>.Instance.Stamina);
                }
            }
        }
        get
        {
            return _keyType;
        }
    }

    /// <summary>
    /// True shows rewardUISprites entry 9 with the player's fragment count. False only clears the
    /// selection and leaves the previous icons and amount in place.
    /// </summary>
    public bool Fragments
    {
        set
        {
            Selected = false;
            fragments = value;
            if (fragments != false)
            {
                rarityIcon.gameObject.SetActive(false);
                MaterialIcon.gameObject.SetActive(true);
                MaterialIcon.sprite = Singleton<Globals>.Instance.rewardUISprites[9];
                CrytsalOrRuneIcon.gameObject.SetActive(false);

                Amount.text = string.Format("x{0}", Singleton<Session>.Instance.Player.Fragments);
            }
        }
        get
        {
            return fragments;
        }
    }
}
