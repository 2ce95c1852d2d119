using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One of a hero's abilities on the tavern's hero screen, with its action button: unlock it once
/// the hero is at its unlock level, or upgrade it while it is below the hero's level cap, paying
/// gold and the ability's crafting material.
/// </summary>
public class AbilityUIElement : MonoBehaviour
{
	public Image BG;
	public Image icon;
	public Text nameText;
	public Text levelText;
	public Text costText;
	// Unlocks or upgrades the ability.
	public Button action;
	public Text actionText;

	private ArchetypeAbility ability;

	/// <summary>
	/// Set on the hire screen, where the hero is not owned yet: the ability is only shown.
	/// </summary>
	public bool NoUpgrade { get; set; }

	public ArchetypeAbility Ability
	{
		get { return ability; }
		set
		{
			ability = value;
			Refresh();
		}
	}

	private void Awake()
	{
		if (action != null)
		{
			action.onClick.AddListener(OnActionPressed);
		}
	}

	private bool IsLocked
	{
		get { return ability.Level < 0; }
	}

	private int GoldCost
	{
		get { return IsLocked ? ability.unlockGoldCost : ability.GetUpgradeGoldCost(); }
	}

	private int MaterialCost
	{
		get { return IsLocked ? ability.unlockMaterialCost : ability.GetUpgradeMaterialCost(); }
	}

	private bool CanAct
	{
		get
		{
			if (ability == null || ability.Archetype == null || NoUpgrade)
			{
				return false;
			}
			return IsLocked ? ability.unlockLevel <= ability.Archetype.Level : ability.Level < ability.LevelCap;
		}
	}

	public void Refresh()
	{
		if (ability == null)
		{
			return;
		}

		if (icon != null)
		{
			icon.sprite = ability.icon;
		}
		if (nameText != null)
		{
			nameText.text = ability.abilityName.Localise();
		}
		if (levelText != null)
		{
			// Ability levels are kept from 0 and shown from 1.
			levelText.text = IsLocked ? string.Format("ABILITY_UNLOCKS_AT".Localise(), ability.unlockLevel + 1) : string.Format("INFO_BOX_LEVEL".Localise(), ability.Level + 1);
		}

		bool canAct = CanAct;
		if (action != null)
		{
			action.gameObject.SetActive(!NoUpgrade);
			action.interactable = canAct;
		}
		if (actionText != null)
		{
			actionText.text = (IsLocked ? "ABILITY_UNLOCK" : "ABILITY_UPGRADE").Localise();
		}
		if (costText != null)
		{
			costText.gameObject.SetActive(canAct);
			if (canAct)
			{
				costText.text = string.Format("{0} / {1}", GoldCost, MaterialCost);
			}
		}
	}

	private void OnActionPressed()
	{
		if (!CanAct)
		{
			return;
		}

		int materialCost = MaterialCost;
		if (ability.craftingMaterial != null && Singleton<Session>.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) < materialCost)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_MATERIALS".Localise(), true, new System.Collections.Generic.List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}

		bool unlocking = IsLocked;
		int goldCost = GoldCost;
		ArchetypeAbility target = ability;
		Singleton<Session>.Instance.Player.SpendGold(goldCost, () =>
		{
			CommandManager.Command command = new CommandManager.Command();
			command.cmd = unlocking ? "unlock_ability" : "upgrade_ability";
			command.args.Add("archetype", target.Archetype.Id);
			command.args.Add("ability", target.Id);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);
			packet.validate = response =>
			{
				JArray responses = response as JArray;
				JObject resp = responses != null ? responses[0]["resp"] as JObject : null;
				// The server answers with the costs it charged, which must match the ones shown.
				if (resp != null && ((int)resp["gold_cost"] != goldCost || (int)resp["material_cost"] != materialCost))
				{
					return false;
				}

				if (target.craftingMaterial != null)
				{
					Singleton<Session>.Instance.Player.AddCraftingMaterials(target.craftingMaterial, -materialCost);
				}
				target.Level += 1;
				if (unlocking)
				{
					Singleton<QuestManager>.Instance.OnUnlockAbility(target.Archetype, target);
				}
				else
				{
					Singleton<QuestManager>.Instance.OnUpgradeAbility(target.Archetype, target);
				}
				Refresh();
				return true;
			};
			CommandManager.Instance.AddPacket(packet);
		});
	}
}
