using UnityEngine;

public partial class Wildcard : MonoBehaviour, IConfigResource
{
  [SerializeField]
  private ConfigId configId;

  /// <summary>
  /// A wildcard stands in for any one card of its rarity when evolving or crafting.
  /// </summary>
  public Card.ECardRarity rarity;
  public int saleGoldAmount;
  public string title;
  public OnDemandSprite sprite;

  public void GetConfig(ref ConfigBase configBase)
  {
    // Create the config if we need to.
    if(configBase == null)
    {
      configBase = new WildcardConfig();
    }
    
    // Cast the config to the correct type.
    WildcardConfig config = configBase as WildcardConfig;
    
    // Save the values.
    config.rarity       = rarity;
    config.saleGoldAmount = saleGoldAmount;
  }
  
  public void LoadConfig(object configBase)
  {
    // Load the values.
    WildcardConfig config = configBase as WildcardConfig;
    rarity = config.rarity;
    saleGoldAmount = config.saleGoldAmount;
  }
  
  public void ApplyConfigPatches()
  {
    if(ConfigPatchManager.Instance != null)
    {
      ConfigPatchManager.Instance.ApplyConfigPatches<WildcardConfig>(this, false);
    }
  }
  
  public string Id
  {
    get
    {
      // Yields null instead of throwing when no id has been assigned.
      return configId == null ? null : configId.Value;
    }
  }
  
  public void ResetId()
  {
    configId = new ConfigId();
    configId.ResetValue();
  }
  
  /// <summary>
  /// Unity calls Reset when the component is added or reset in the editor, giving each new
  /// component a fresh id.
  /// </summary>
  void Reset()
  {
    ResetId();
  }
  
  void Awake()
  {
    // Patches apply in Awake, before any Start on this object.
    ApplyConfigPatches();
  }
  
  protected partial class WildcardConfig : ConfigBase
  {
    public Card.ECardRarity rarity;
    public int saleGoldAmount;
  }
}
