/*
 * Fills the inventory list each time the state machine enters Active, and closes the screen
 * through the loader when it returns to Inactive. Populate first clears the list. It then adds one
 * row per held material, one per wildcard id with its count, and one for fragments if any. Tapping
 * a row selects only that row and shows its details. The ui object is visible whenever the state
 * is not Inactive.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The inventory screen: the crafting materials and wildcards the player holds, and fragments.
/// InventoryUILoader loads it on demand and sends "Activate"; "Back" closes it, and the loader
/// then unloads it. Tapping an item shows what it is and what it is used for.
/// </summary>
public class InventoryUI : Singleton<InventoryUI>
{
	public GameObject ui;
	public Transform itemsList;
	public GameObject itemPrefab;
	public TextMeshProUGUI itemTitle;
	public TextMeshProUGUI itemDescription;
	public Button backButton;

	private StateMachine SM;
	private ActivationController activation = new ActivationController();
	private List<InventoryItemUI> items = new List<InventoryItemUI>();

	protected override bool Persistent
	{
		get { return false; }
	}

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
	}

	private void Start()
	{
		// The activation controller is also refreshed every frame and on every state change.
		activation.Add(ui, () => SM.CurrentState != "Inactive", true);

		if (backButton)
		{
			// Clearing first leaves Back as the button's only listener.
			backButton.onClick.RemoveAllListeners();
			backButton.onClick.AddListener(() => SM.SendEvent("Back"));
		}
	}

	private void Update()
	{
		activation.Update();
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		// A change into Inactive from an empty state does not close the loader; only leaving a
		// named state does.
		if (change.To == "Active")
		{
			Populate();
		}
		else if (change.To == "Inactive" && change.From != string.Empty)
		{
			// The screen was loaded for this visit only.
			if (InventoryUILoader.Instance != null)
			{
				InventoryUILoader.Instance.Close();
			}
		}
	}

	private void Populate()
	{
		foreach (Transform child in itemsList)
		{
			// Destroy is deferred to the end of the frame, and clearing items keeps selection to
			// the new rows only.
			Destroy(child.gameObject);
		}
		items.Clear();

		Player player = Singleton<Session>.Instance.Player;

		// Materials the player holds, in config order.
		foreach (CraftingMaterial material in Singleton<ConfigResourceManager>.Instance.GetResources<CraftingMaterial>())
		{
			int quantity = player.GetCraftingMaterial(material);
			if (quantity <= 0)
			{
				continue;
			}

			// The copy pins this iteration's material for the click lambda.
			CraftingMaterial material_copy = material;
			InventoryItemUI item = AddItem(() => ShowDetails(material_copy.materialName.Localise(), GetMaterialUse(material_copy), quantity));
			item.craftingMaterial = material;
		}

		// One item per kind of wildcard; the item shows how many of that kind are held.
		HashSet<string> wildcard_ids = new HashSet<string>();
		foreach (Wildcard wildcard in player.Wildcards)
		{
			// HashSet.Add returns false for an id already seen, so each wildcard kind gets a
			// single row.
			if (!wildcard_ids.Add(wildcard.Id))
			{
				continue;
			}

			Wildcard wildcard_copy = wildcard;
			// For example, three wildcards sharing one Id give one row whose title reads "title
			// x3".
			int count = player.Wildcards.FindAll(x => x.Id == wildcard_copy.Id).Count;
			InventoryItemUI item = AddItem(() => ShowDetails(wildcard_copy.title.Localise(), string.Format("WILDCARD_USE_{0}", wildcard_copy.rarity.ToString().ToUpper()).Localise(), count));
			item.Wildcard = wildcard;
		}

		if (player.Fragments > 0)
		{
			InventoryItemUI item = AddItem(() => ShowDetails(string.Empty, string.Empty, player.Fragments));
			item.Fragments = true;
		}

		// Empty title and description with quantity 0 leave both detail texts blank until a row is
		// tapped.
		ShowDetails(string.Empty, string.Empty, 0);
	}

	private InventoryItemUI AddItem(System.Action on_selected)
	{
		GameObject go = Instantiate(itemPrefab);
		go.transform.SetParent(itemsList, false);
		InventoryItemUI item = go.GetComponent<InventoryItemUI>();
		items.Add(item);

		Button button = go.GetComponentInChildren<Button>();
		if (button)
		{
			button.onClick.AddListener(() =>
			{
				foreach (InventoryItemUI other in items)
				{
					// The tapped row is selected and every other row is deselected.
					other.Selected = other == item;
				}
				on_selected();
			});
		}

		return item;
	}

	private static string GetMaterialUse(CraftingMaterial material)
	{
		switch (material.materialType)
		{
			case CraftingMaterial.MaterialType.HeroCrystal:
				return "INVENTORY_HERO_CRYSTAL_USE".Localise();
			case CraftingMaterial.MaterialType.HeroRune:
				return "INVENTORY_HERO_RUNE_USE".Localise();
			default:
				// Any type besides HeroCrystal and HeroRune is described as an evolution material.
				return "INVENTORY_EVO_MATERIAL_USE".Localise();
		}
	}

	private void ShowDetails(string title, string description, int quantity)
	{
		if (itemTitle)
		{
			// The suffix needs a non-empty title and a positive quantity, so "Rune" with 4 gives
			// "Rune x4" and 0 gives "Rune".
			itemTitle.text = quantity > 0 && title != string.Empty ? string.Format("{0} x{1}", title, quantity) : title;
		}

		if (itemDescription)
		{
			itemDescription.text = description;
		}
	}
}
