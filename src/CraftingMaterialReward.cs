/*
 * A weighted drop reward whose choices are crafting materials. It adds a display flag to the base
 * drop-rate config and picks a preview icon from the highest rarity and the set of elements among
 * its drop rates. For each material picked by the base class, it credits the player, logs the
 * reward under the giver, updates quest progress, queues an "add_crafting_materials" server
 * command and reports analytics.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class CraftingMaterialReward : DropRateBasedReward<CraftingMaterial> {
    /// <summary>
    /// Reward lists show one generic icon for this reward instead of every material it can drop.
    /// </summary>
    public bool dontShowIndividualMaterials;

    public override void GetConfig(ref ConfigBase o) {
        // The subclass config is created before calling base, so the base null check skips its own
        // creation and writes min, max, probability and drop rates into this same object; the cast
        // below depends on that.
        if (o == null) {
            o = new CraftingMaterialRewardConfig();
        }

        base.GetConfig(ref o);

        CraftingMaterialRewardConfig config = o as CraftingMaterialRewardConfig;
        config.dontShowIndividualMaterials = dontShowIndividualMaterials;
    }

    public override void LoadConfig(object o) {
        // Base restores min, max, probability and drop rates first. If o is not a
        // CraftingMaterialRewardConfig, config is null and the next line throws.
        base.LoadConfig(o);

        CraftingMaterialRewardConfig config = o as CraftingMaterialRewardConfig;
        dontShowIndividualMaterials = config.dontShowIndividualMaterials;
    }

    //-----
    // Debug
    //-----

    public override void ApplyConfigPatches() {
        if (Singleton<ConfigPatchManager>.Instance != null) {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CraftingMaterialRewardConfig>(this, false);
        }
    }

    private Card.ECardRarity HighestRarity {
        get {
            // Starts at Common, so a list with no non-null rewards reports Common. The comparison
            // relies on the enum's numeric order.
            Card.ECardRarity rarity = Card.ECardRarity.Common;

            foreach (DropRate d in dropRates) {
                if (d.reward != null && d.reward.rarity > rarity) {
                    rarity = d.reward.rarity;
                }
            }

            return rarity;
        }
    }

    private List<Card.ECardElement> Elements {
        get {
            // Builds the distinct elements in drop-rate order and skips null rewards. The list is
            // rebuilt on every access.
            List<Card.ECardElement> elements = new List<Card.ECardElement>();

            foreach (DropRate d in dropRates) {
                if (d.reward != null && !elements.Contains(d.reward.element)) {
                    elements.Add(d.reward.element);
                }
            }

            return elements;
        }
    }

    public Sprite SmallSprite {
        get {
            // When every material shares one element, the icon is indexed first by highest rarity
            // and then by that element. Mixed elements, or an empty list, fall back to the
            // rarity-only icon.
            if (Elements.Count == 1) {
                return Singleton<Globals>.Instance.previewableElementSpecificEvoMaterialIcons[(int)HighestRarity].icons[(int)Elements[0]];
            }
            return Singleton<Globals>.Instance.previewableEvoMaterialIcons[(int)HighestRarity];
        }
    }

    //-----
    // Private
    //-----

    protected override void GiveReward(string giver, Dictionary<CraftingMaterial, int> rewards) {
        // Each material is updated locally and then sent to the server as its own single-command
        // packet, so three materials produce three packets.
        foreach (CraftingMaterial mat in rewards.Keys) {
            Singleton<Session>.Instance.Player.AddCraftingMaterials(mat, rewards[mat]);
            Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward(giver, mat, rewards[mat]);
            Singleton<QuestManager>.Instance.OnCollectCraftingMaterial(mat, rewards[mat]);

            CommandManager.Command cmd = new CommandManager.Command();
            cmd.cmd = "add_crafting_materials";
            cmd.args.Add("material", mat.Id);
            cmd.args.Add("quantity", rewards[mat]);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);
            // The validator accepts any server response.
            packet.validate = delegate(object response) {
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
            Analytics.OnGiveMaterialReward(mat, rewards[mat], giver);
        }
    }

    protected partial class CraftingMaterialRewardConfig : DropRateBasedRewardConfig {
        public bool dontShowIndividualMaterials;
    }
}
