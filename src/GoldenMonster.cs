/*
 * Pays the session's player gold for damage dealt by player team members to this monster. When a
 * global impact prefab is set, it also shows a gold floater and spawns that prefab at the
 * projectile target. The multiplier is exported as a reward config.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class GoldenMonster : MonoBehaviour, IConfigResource
{
    // Gold paid per point of damage dealt to this monster by the player team.
    public float DamageToGoldMultiplier;

    #region Configuration

    public void GetConfig(ref ConfigBase o)
    {
        o = new RewardConfig();
        var rewardConfig = o as RewardConfig;
        rewardConfig.damageToGoldMultiplier = DamageToGoldMultiplier;
    }

    public void LoadConfig(object o)
    {
    }

    [SerializeField]
    private ConfigId configId;

    public string Id => configId?.Value;

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new instance
    /// gets a fresh id.
    /// </summary>
    void Reset() => ResetId();

    #endregion

    public void OnDamaged(int damage, Combatant damage_dealer)
    {
        if (damage_dealer && Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(damage_dealer))
        {
            // The cast truncates: 7 damage at multiplier 1.5 gives 10.5, so 10 gold, and small
            // hits can round to 0 and pay nothing.
            int gold_amount = (int)(damage * DamageToGoldMultiplier);
            if (gold_amount > 0)
            {
                Singleton<Session>.Instance.Player.Gold += gold_amount;
            }

            if (Game.Instance.GoldenMonsterImpact)
            {
                Combatant combatant = GetComponent<Combatant>();

                if (combatant && combatant.Performer)
                {
                    // Only the gold grant checks for a positive amount, so the floater can still
                    // show 0.
                    CombatantLog.CreateFloater(Game.FloatyTextType.Gold, combatant, gold_amount.ToString());
                    Transform projectile = combatant.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                    if (projectile)
                    {
                        GameObject impact = Instantiate(Game.Instance.GoldenMonsterImpact);
                        impact.transform.position = projectile.position;
                    }
                }
            }
        }
    }

    private partial class RewardConfig : ConfigBase
    {
        public float damageToGoldMultiplier;
    }
}
