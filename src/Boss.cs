/*
 * Defines one boss: a boss monster per card element and a pool of minions. It converts to and from
 * a flat BossConfig record and builds runtime boss objects. GetConfig flattens references into
 * config id strings, and LoadConfig resolves those ids back through ConfigResourceManager, keeping
 * any existing reference whose Id already matches. At fight time GetBossCombatant clones the boss
 * monster for the chosen element, scales it by level and swaps in boss-lair health and reward
 * components, while the performer coroutines instantiate display objects. All minion lookups go
 * through validMinions, a filtered list built on the first GetMinion call and not rebuilt by any
 * code here.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Boss : MonoBehaviour, IConfigResource
{
    [SerializeField]
    private ConfigId configId;
    /// <summary>
    /// Null until a ConfigId is assigned, which Reset does through ResetId when the component is
    /// added.
    /// </summary>
    public string Id
    {
        get
        {
            return configId == null ? null : configId.Value;
        }
    }

    [@AdvancedInspector.Collection(typeof(Card.ECardElement))]
    public Combatant[] relatedBossMonsters;
    public Combatant[] relatedBossMinions;

    /// <summary>
    /// GetBossCombatant lerps between this and the max by level ratio, e.g. level 5 of 10 gives 2 +
    /// (6 - 2) * 0.5 = 4.
    /// </summary>
    [SerializeField]
    private float minGameObjectScaleModifier = 2.0f;
    [SerializeField]
    private float maxGameObjectScaleModifier = 6.0f;
    public float healthBonusPerLevel = 250.0f;
    public float bossCombatCamHeightMultiplier = 1.4f;
    public enum EBossHPArchetype
    {
        ExtremelyWeak,
        VeryWeak,
        Weak,
        Medium,
        Strong,
        VeryStrong,
    }
    /// <summary>
    /// Stored in config as its int value and used as an index into
    /// BossLairManager.bossHPArchetypes, so the member order (ExtremelyWeak = 0 to VeryStrong = 5)
    /// must match that array and saved configs.
    /// </summary>
    public EBossHPArchetype bossHPArchetype;
    public Vector3 bossLongshotCamPos;
    public Vector3 bossHeadshotCamPos;
    public Vector3 bossDeadshotCamPos;

    //Additional monster families allowed to be randomly chosen from for minion monsters for a given boss fight
    [@AdvancedInspector.Inspect]
    public List<string> AdditionalMinionFamilies;

    //Hide list from the advanced editor window, since it will look weird in the inspector
    [NonSerialized]
    List<Combatant> validMinions = null;

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is first added or reset in the editor, so new bosses
    /// get a fresh id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// Flat form of the boss: Combatant references become config id strings, the enum becomes an
    /// int, and each Vector3 becomes a three-float array.
    /// </summary>
    private class BossConfig : ConfigBase
    {
        public string[] relatedBossMonsterConfigIds;
        public string[] relatedBossMinionConfigIds;
        public float minGameObjectScaleModifier;
        public float maxGameObjectScaleModifier;
        public int hpArchetype;
        public float healthBonusPerLevel;
        public float[] bossLongshotCamPos;
        public float[] bossHeadshotCamPos;
        public float[] bossDeadshotCamPos;
        public float bossCombatCamHeightMultiplier;
    }

    /// <summary>
    /// o must be null or a BossConfig; any other type makes configToFill null. Null monster or
    /// minion slots are written as string.Empty so each id keeps its slot position.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new BossConfig();
        BossConfig configToFill = o as BossConfig;
        configToFill.relatedBossMonsterConfigIds = new string[relatedBossMonsters.Length];
        for (int i = 0; i < relatedBossMonsters.Length; ++i)
        {
            configToFill.relatedBossMonsterConfigIds[i] = relatedBossMonsters[i] == null ? string.Empty : relatedBossMonsters[i].Id;
        }
        configToFill.relatedBossMinionConfigIds = new string[relatedBossMinions.Length];
        for (int i = 0; i < relatedBossMinions.Length; ++i)
        {
            configToFill.relatedBossMinionConfigIds[i] = relatedBossMinions[i] == null ? string.Empty : relatedBossMinions[i].Id;
        }
        configToFill.minGameObjectScaleModifier = minGameObjectScaleModifier;
        configToFill.maxGameObjectScaleModifier = maxGameObjectScaleModifier;
        configToFill.hpArchetype = (int)bossHPArchetype;
        configToFill.healthBonusPerLevel = healthBonusPerLevel;
        configToFill.bossLongshotCamPos = new float[] { bossLongshotCamPos.x, bossLongshotCamPos.y, bossLongshotCamPos.z };
        configToFill.bossHeadshotCamPos = new float[] { bossHeadshotCamPos.x, bossHeadshotCamPos.y, bossHeadshotCamPos.z };
        configToFill.bossDeadshotCamPos = new float[] { bossDeadshotCamPos.x, bossDeadshotCamPos.y, bossDeadshotCamPos.z };
        configToFill.bossCombatCamHeightMultiplier = bossCombatCamHeightMultiplier;
    }

    /// <summary>
    /// Arrays are resized to the config's id counts, and surviving slots are reused when their Id
    /// still matches. For example, old monsters [A, B, C] with ids [A, X] give length 2, keep A and
    /// resolve X for slot 1.
    /// </summary>
    public void LoadConfig(object o)
    {
        BossConfig configData = o as BossConfig;

        Combatant[] oldMonstersList = relatedBossMonsters;
        relatedBossMonsters = new Combatant[configData.relatedBossMonsterConfigIds.Length];
        // Copies only the overlapping prefix, so a shrinking config drops trailing slots and a
        // growing one starts new slots null.
        Array.Copy(oldMonstersList, relatedBossMonsters, Mathf.Min(oldMonstersList.Length, relatedBossMonsters.Length));
        for (int i = 0; i < relatedBossMonsters.Length; ++i)
        {
            if(relatedBossMonsters[i] != null && relatedBossMonsters[i].Id == configData.relatedBossMonsterConfigIds[i])
            {
                continue;
            }
            relatedBossMonsters[i] = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>(configData.relatedBossMonsterConfigIds[i]);
        }

        Combatant[] oldMinionsList = relatedBossMinions;
        relatedBossMinions = new Combatant[configData.relatedBossMinionConfigIds.Length];
        Array.Copy(oldMinionsList, relatedBossMinions, Mathf.Min(oldMinionsList.Length, relatedBossMinions.Length));
        for (int i = 0; i < relatedBossMinions.Length; ++i)
        {
            if (relatedBossMinions[i] != null && relatedBossMinions[i].Id == configData.relatedBossMinionConfigIds[i])
            {
                continue;
            }
            relatedBossMinions[i] = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>(configData.relatedBossMinionConfigIds[i]);
        }

        minGameObjectScaleModifier = configData.minGameObjectScaleModifier;
        maxGameObjectScaleModifier = configData.maxGameObjectScaleModifier;
        bossHPArchetype = (EBossHPArchetype)configData.hpArchetype;
        healthBonusPerLevel = configData.healthBonusPerLevel;
        // Each camera position is overwritten only when the config holds exactly three values;
        // otherwise the current vector is kept.
        if (configData.bossHeadshotCamPos != null && configData.bossHeadshotCamPos.Length == 3)
        {
            bossHeadshotCamPos.x = configData.bossHeadshotCamPos[0];
            bossHeadshotCamPos.y = configData.bossHeadshotCamPos[1];
            bossHeadshotCamPos.z = configData.bossHeadshotCamPos[2];
        }
        if (configData.bossLongshotCamPos != null && configData.bossLongshotCamPos.Length == 3)
        {
            bossLongshotCamPos.x = configData.bossLongshotCamPos[0];
            bossLongshotCamPos.y = configData.bossLongshotCamPos[1];
            bossLongshotCamPos.z = configData.bossLongshotCamPos[2];
        }
        if (configData.bossDeadshotCamPos != null && configData.bossDeadshotCamPos.Length == 3)
        {
            bossDeadshotCamPos.x = configData.bossDeadshotCamPos[0];
            bossDeadshotCamPos.y = configData.bossDeadshotCamPos[1];
            bossDeadshotCamPos.z = configData.bossDeadshotCamPos[2];
        }
        bossCombatCamHeightMultiplier = configData.bossCombatCamHeightMultiplier;
    }

    public void ApplyConfigPatches()
    {
        // Patching is skipped when no ConfigPatchManager instance exists.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BossConfig>(this, false);
        }
    }

    /// <summary>
    /// Counts only non-null boss monster slots; minions are not included.
    /// </summary>
    public int NumAssignedCombatants()
    {
        int numCombatantsAssigned = 0;
        for (int i = 0; i < relatedBossMonsters.Length; ++i)
        {
            if (relatedBossMonsters[i] != null)
            {
                numCombatantsAssigned++;
            }
        }
        return numCombatantsAssigned;
    }

    /// <summary>
    /// Returns an empty string when there are no boss monsters or both the element slot and slot 0
    /// are null.
    /// </summary>
    public string GetLocName(Card.ECardElement element = Card.ECardElement.Neutral)
    {
        if (relatedBossMonsters == null || relatedBossMonsters.Length == 0)
        {
            return string.Empty;
        }
        Combatant monster = relatedBossMonsters[(int)element];
        if (monster == null)
        {
            monster = relatedBossMonsters[0];
        }
        if (monster == null) return string.Empty;
        return monster.Title.Localise();
    }

    /// <summary>
    /// True when any non-null boss slot has the given config id, regardless of element.
    /// </summary>
    public bool DoesMatchBoss(string monsterConfigId)
    {
        if(relatedBossMonsters.Length == 0)
        {
            return false;
        }
        for(int i = 0; i < relatedBossMonsters.Length; ++i)
        {
            if(relatedBossMonsters[i] != null && relatedBossMonsters[i].Id == monsterConfigId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns an inactive clone, so the caller must activate it; the prefab is not modified.
    /// Returns null when both the element slot and slot 0 are empty.
    /// </summary>
    public Combatant GetBossCombatant(int level, int maxLevel, Card.ECardElement element)
    {
        Combatant combatant = relatedBossMonsters[(int)element];
        if(combatant == null)
        {
            combatant = relatedBossMonsters[0];
        }
        if (combatant == null)
        {
            return null;
        }

        // The ratio is 0 when maxLevel is not positive and is clamped to 0..1, so levels past the
        // max use the max scale.
        float levelRatio = maxLevel <= 0 ? 0.0f : Mathf.Clamp01((float)level / (float)maxLevel);
        if (BossLairManager.DO_DEBUG)
        {
            Debug.Log(BossLairManager.LOG_PREFIX + "Boss Level [" + level + "]. Max Level [" + maxLevel + "]. Ratio [" + levelRatio + "]");
        }

        GameObject monsterInstanceAsset = GameObject.Instantiate(combatant.gameObject);
        monsterInstanceAsset.gameObject.SetActive(false);
        combatant = monsterInstanceAsset.GetComponent<Combatant>();
        ScaleModifier scaleModifier = combatant.gameObject.AddComponent<ScaleModifier>();
        scaleModifier.scaleModifier = Mathf.Lerp(minGameObjectScaleModifier, maxGameObjectScaleModifier, levelRatio);

        // Strip away rewards from boss monster, instead assign them according to the boss's configuration
        Reward[] oldRewards = combatant.gameObject.GetComponentsInChildren<Reward>(true);
        for (int oldRwdIdx = 0; oldRwdIdx < oldRewards.Length; ++oldRwdIdx)
        {
            GameObject.Destroy(oldRewards[oldRwdIdx]);
        }

        // The existing HealthData is removed so the archetype-based one added next is the only one
        // describing boss health.
        var prevHealthData = combatant.gameObject.GetComponent<HealthData>();
        if(prevHealthData != null)
        {
            GameObject.Destroy(prevHealthData);
        }
        combatant.gameObject.AddComponent<HealthData>(Singleton<BossLairManager>.Instance.bossHPArchetypes[(int)bossHPArchetype]);

        // The level is clamped into the table, e.g. level 12 with 10 entries uses index 9.
        Reward rewardForLevel = Singleton<BossLairManager>.Instance.bossXPPerLevel[Mathf.Clamp(level, 0, Singleton<BossLairManager>.Instance.bossXPPerLevel.Length - 1)];
        if(rewardForLevel != null && Singleton<BossLairManager>.Instance.bossXPPerLevel != null && Singleton<BossLairManager>.Instance.bossXPPerLevel.Length > 0)
        {
            combatant.gameObject.AddComponent<Reward>(rewardForLevel);
        }

        return combatant;
    }

    /// <summary>
    /// Must run as a coroutine. It instantiates the already loaded performerParent reference, or
    /// waits on Load with BossLairManager as the argument and then one more frame if loading is not
    /// Finished. onComplete receives null when no boss combatant is found.
    /// </summary>
    public IEnumerator GetBossPerformer(Card.ECardElement element, Action<GameObject> onComplete)
    {
        Combatant sourceCombatant = relatedBossMonsters[(int)element];
        if (sourceCombatant == null)
        {
            sourceCombatant = relatedBossMonsters[0];
        }

        GameObject performer = null;
        if (sourceCombatant != null)
        {
            if (sourceCombatant.performerParent.GetReference() != null)
            {
                performer = GameObject.Instantiate(sourceCombatant.performerParent.GetReference());
            }
            else
            {
                yield return sourceCombatant.performerParent.Load(Singleton<BossLairManager>.Instance);
                if (!sourceCombatant.performerParent.Finished)
                    yield return new WaitForEndOfFrame();
                performer = GameObject.Instantiate(sourceCombatant.performerParent.GetReference());
            }
        }

        if(onComplete != null)
        {
            onComplete(performer);
        }
    }

    /// <summary>
    /// Empty string when the minion pool is empty.
    /// </summary>
    public string GetMinionTitle(int minionIndex)
    {
        Combatant minion = GetMinion(minionIndex);
        if (minion == null) return string.Empty;
        return minion.Title.Localise();
    }

    /// <summary>
    /// Follows the same load-then-instantiate steps as GetBossPerformer, but uses the minion chosen
    /// by GetMinion.
    /// </summary>
    public IEnumerator GetMinionPerformer(int minionIndex, Action<GameObject> onComplete)
    {
        Combatant sourceCombatant = GetMinion(minionIndex);
        GameObject performer = null;
        if (sourceCombatant != null)
        {
            if (sourceCombatant.performerParent.GetReference() != null)
            {
                performer = GameObject.Instantiate(sourceCombatant.performerParent.GetReference());
            }
            else
            {
                yield return sourceCombatant.performerParent.Load(Singleton<BossLairManager>.Instance);
                if (!sourceCombatant.performerParent.Finished)
                    yield return new WaitForEndOfFrame();
                performer = GameObject.Instantiate(sourceCombatant.performerParent.GetReference());
            }
        }
        if (onComplete != null)
        {
            onComplete(performer);
        }
    }

    /// <summary>
    /// On first call it filters relatedBossMinions, dropping null entries, monsters whose
    /// MonsterInfo marks them as bosses, titles with the excluded marker, any combatant whose Id
    /// matches a boss slot, and names ending in an excluded suffix. The index wraps, e.g. index 4
    /// with 3 valid minions returns entry 1.
    /// </summary>
    private Combatant GetMinion(int minionIdx)
    {
        if (validMinions == null)
        {
            validMinions = new List<Combatant>(relatedBossMinions);
            // Walking backwards keeps RemoveAt from shifting entries that have not been checked
            // yet.
            for (int i = validMinions.Count - 1; i >= 0; i--)
            {
                if (validMinions[i] == null)
                {
                    validMinions.RemoveAt(i);
                    continue;
                }
                MonsterInfo monsterInfo = validMinions[i].GetComponent<MonsterInfo>();
                // ignore boss monsters and halloween monsters from being chosen as Minions
                if ((monsterInfo != null && monsterInfo.Data.Boss == MonsterInfo.MonsterBoss.Yes) || validMinions[i].Title.Contains("HALLOWEEN"))
                {
                    validMinions.RemoveAt(i);
                    continue;
                }

                // Break only leaves the inner loop, so the flag is needed to skip the suffix
                // check; otherwise that check would read validMinions[i] after it was removed.
                bool isAssignedAsBoss = false;
                for (int j = 0; j < relatedBossMonsters.Length; j++)
                {
                    if (relatedBossMonsters[j] != null && relatedBossMonsters[j].Id == validMinions[i].Id)
                    {
                        validMinions.RemoveAt(i);
                        isAssignedAsBoss = true;
                        break;
                    }
                }
                if (isAssignedAsBoss)
                {
                    continue;
                }

                for (int j = 0; j < BossLairManager.EXCLUDED_PREFAB_SUFFIXES.Length; ++j)
                {
                    // skip some special combatant prefabs
                    if (validMinions[i].name.EndsWith(BossLairManager.EXCLUDED_PREFAB_SUFFIXES[j]))
                    {
                        validMinions.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        if (validMinions == null || validMinions.Count == 0)
        {
            return null;
        }
        return validMinions[(minionIdx) % validMinions.Count];
    }

}
