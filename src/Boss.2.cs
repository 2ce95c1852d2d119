/*
 * Converts a Boss's linked combatants, scale range, HP archetype and camera positions to and from
 * a BossConfig made of id strings and float arrays, and turns those ids back into Combatant
 * references through ConfigResourceManager. At runtime a card element indexes relatedBossMonsters,
 * and slot 0 is the fallback when that slot is empty. GetBossCombatant clones the chosen combatant
 * and rebuilds its scale, rewards and health from BossLairManager tables, scaled by level. The
 * performer coroutines instantiate a performer prefab, loading it first when no reference is held
 * yet, and pass the result to a callback. Minion lookups go through a filtered list that is built
 * once and cached in validMinions.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public partial class Boss : MonoBehaviour, IConfigResource
{
    /// <summary>
    /// Returns null until a ConfigId has been assigned, for example by ResetId.
    /// </summary>
    public string Id { get { return configId != null ? configId.Value : null; } }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so every new Boss gets
    /// a fresh id this way.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    private partial class BossConfig : ConfigBase
    {

    }
    /// <summary>
    /// When o is null a new BossConfig is created, so the caller's reference is filled in through
    /// ref.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new BossConfig();

        BossConfig boss = o as BossConfig;

        // A null slot is written as an empty string rather than skipped, so each id keeps the
        // index of its slot, and LoadConfig and the element-indexed lookups depend on that
        // position.
        boss.relatedBossMonsterConfigIds  = new string[relatedBossMonsters.Length];
        for (int i = 0; i < relatedBossMonsters.Length; i++)
            boss.relatedBossMonsterConfigIds[i] = relatedBossMonsters[i] != null ? relatedBossMonsters[i].Id : string.Empty;

        boss.relatedBossMinionConfigIds = new string[relatedBossMinions.Length];
        for (int i = 0; i < relatedBossMinions.Length; i++)
            boss.relatedBossMinionConfigIds[i] = relatedBossMinions[i] != null ? relatedBossMinions[i].Id : string.Empty;

        boss.minGameObjectScaleModifier = minGameObjectScaleModifier;
        boss.maxGameObjectScaleModifier = maxGameObjectScaleModifier;

        boss.hpArchetype = (int)bossHPArchetype;
        boss.healthBonusPerLevel = healthBonusPerLevel;

        // Each Vector3 is flattened to an x, y, z array, and LoadConfig only reads it back when
        // the array has exactly three entries.
        boss.bossLongshotCamPos = new float[] { bossLongshotCamPos.x, bossLongshotCamPos.y, bossLongshotCamPos.z };
        boss.bossHeadshotCamPos = new float[] { bossHeadshotCamPos.x, bossHeadshotCamPos.y, bossHeadshotCamPos.z };
        boss.bossDeadshotCamPos = new float[] { bossDeadshotCamPos.x, bossDeadshotCamPos.y, bossDeadshotCamPos.z };
        boss.bossCombatCamHeightMultiplier = bossCombatCamHeightMultiplier;
    }

    public void LoadConfig(object o)
    {
        BossConfig boss = o as BossConfig;

        // The old references are copied into the resized array so that matching slots keep their
        // object without a lookup. For example, with 3 old entries and 5 ids, slots 0 to 2 are
        // copied and slots 3 and 4 start null, so they are resolved below.
        Combatant[] combatants = relatedBossMonsters;
        relatedBossMonsters = new Combatant[boss.relatedBossMonsterConfigIds.Length];
        Array.Copy(combatants, relatedBossMonsters, Mathf.Min(combatants.Length, relatedBossMonsters.Length));

        for (int i = 0; i < relatedBossMonsters.Length; i++)
        {
            // A slot is fetched from the manager only when it is empty or its id differs from the
            // stored id.
            if (relatedBossMonsters[i] == null || relatedBossMonsters[i].Id != boss.relatedBossMonsterConfigIds[i])
                relatedBossMonsters[i] = ConfigResourceManager.Instance.GetResource<Combatant>(boss.relatedBossMonsterConfigIds[i]);
        }

        Combatant[] minions = relatedBossMinions;
        relatedBossMinions = new Combatant[boss.relatedBossMinionConfigIds.Length];
        Array.Copy(minions, relatedBossMinions, Mathf.Min(minions.Length, relatedBossMinions.Length));

        for (int i = 0; i < relatedBossMinions.Length; i++)
        {
            if (relatedBossMinions[i] == null || relatedBossMinions[i].Id != boss.relatedBossMinionConfigIds[i])
                relatedBossMinions[i] = ConfigResourceManager.Instance.GetResource<Combatant>(boss.relatedBossMinionConfigIds[i]);
        }

        minGameObjectScaleModifier = boss.minGameObjectScaleModifier;
        maxGameObjectScaleModifier = boss.maxGameObjectScaleModifier;

        // The archetype is stored as an int and cast straight back to the enum.
        bossHPArchetype = (EBossHPArchetype)boss.hpArchetype;
        healthBonusPerLevel = boss.healthBonusPerLevel;

        // Update our cam variables
        if (boss.bossHeadshotCamPos != null && boss.bossHeadshotCamPos.Length == 3)
        {
            // This runs only for a three-element array; a missing or differently sized array
            // leaves the current position unchanged, and the same holds for the two blocks below.
            bossHeadshotCamPos.x = boss.bossHeadshotCamPos[0];
            bossHeadshotCamPos.y = boss.bossHeadshotCamPos[1];
            bossHeadshotCamPos.z = boss.bossHeadshotCamPos[2];
        }
        if (boss.bossLongshotCamPos != null && boss.bossLongshotCamPos.Length == 3)
        {
            bossLongshotCamPos.x = boss.bossLongshotCamPos[0];
            bossLongshotCamPos.y = boss.bossLongshotCamPos[1];
            bossLongshotCamPos.z = boss.bossLongshotCamPos[2];
        }
        if (boss.bossDeadshotCamPos != null && boss.bossDeadshotCamPos.Length == 3)
        {
            bossDeadshotCamPos.x = boss.bossDeadshotCamPos[0];
            bossDeadshotCamPos.y = boss.bossDeadshotCamPos[1];
            bossDeadshotCamPos.z = boss.bossDeadshotCamPos[2];
        }
        bossCombatCamHeightMultiplier = boss.bossCombatCamHeightMultiplier;
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<BossConfig>(this, false);
    }

    /// <summary>
    /// Counts only the non-null boss monster slots; minions are not included.
    /// </summary>
    public int NumAssignedCombatants()
    {
        int result = 0;
        for (int i = 0; i < relatedBossMonsters.Length; i++)
        {
            if (relatedBossMonsters[i] != null)
                result++;
        }
        return result;
    }

    /// <summary>
    /// The element's integer value selects the slot, and an empty slot falls back to slot 0. An
    /// empty string is returned when the array is missing or empty, or when both slots are null.
    /// </summary>
    public string GetLocName(Card.ECardElement element = Card.ECardElement.Neutral)
    {
        if (relatedBossMonsters == null ||
            relatedBossMonsters.Length == 0)
            return string.Empty;

        Combatant combatant = relatedBossMonsters[(int)element];
        if (combatant == null)
            combatant = relatedBossMonsters[0];

        return combatant != null ? combatant.Title.Localise() : string.Empty;
    }

    /// <summary>
    /// Matches by config Id over the non-null boss monster slots only.
    /// </summary>
    public bool DoesMatchBoss(string monsterConfigId)
    {
        if (relatedBossMonsters.Length == 0)
            return false;

        for (int i = 0; i < relatedBossMonsters.Length; i++)
        {
            if (relatedBossMonsters[i] != null &&
                relatedBossMonsters[i].Id == monsterConfigId)
                return true;
        }
        return false;
    }

    public Combatant GetBossCombatant(int level, int maxLevel, Card.ECardElement element)
    {
        Combatant matchingCombatant = relatedBossMonsters[(int)element];

        // Some bosses, like Soulsteel Kai Boss, don't actually make use of the element type of the 
        // player's card. Because of this, we need to use the base card in most cases
        if (matchingCombatant == null)
            matchingCombatant = relatedBossMonsters[0];

        if (matchingCombatant == null)
            return null;

        // For example, level 5 with maxLevel 10 gives 0.5, level 12 is clamped to 1, and maxLevel
        // 0 gives 0 instead of dividing by zero.
        float colorRatio = maxLevel > 0 ? Mathf.Clamp01(level / (float)maxLevel) : 0.0f;

        // Spawn fake prefab so we can mod their HP
        if (BossLairManager.DO_DEBUG) Debug.Log(BossLairManager.LOG_PREFIX + "Boss Level [" + level + "]. Max Level [" + maxLevel + "]. Ratio [" + colorRatio + "]");
        // Every change below is made to this inactive copy, not to the source combatant.
        GameObject currentPerformerInstance = UnityEngine.Object.Instantiate<GameObject>(matchingCombatant.gameObject);
        currentPerformerInstance.gameObject.SetActive(false);
        matchingCombatant = currentPerformerInstance.GetComponent<Combatant>();

        // Visual Scaling
        ScaleModifier scaleModifier = matchingCombatant.gameObject.AddComponent<ScaleModifier>();
        // For example, with a min of 1, a max of 2 and a ratio of 0.5, the scale modifier is 1.5.
        scaleModifier.scaleModifier = Mathf.Lerp(minGameObjectScaleModifier, maxGameObjectScaleModifier, colorRatio);

        // Remove unneeded components
        Reward[] rewards = matchingCombatant.gameObject.GetComponentsInChildren<Reward>(true);
        // Passing true also finds Reward components on inactive children.
        foreach (Reward reward in rewards)
            UnityEngine.Object.Destroy(reward);

        // HP
        HealthData hd = matchingCombatant.gameObject.GetComponent<HealthData>();
        if (hd != null)
            UnityEngine.Object.Destroy(hd);
        // Object.Destroy only takes effect at the end of the frame, so the old and new HealthData
        // exist together briefly. The new one is built from the archetype table entry chosen by
        // bossHPArchetype.
        matchingCombatant.gameObject.AddComponent<HealthData>(BossLairManager.Instance.bossHPArchetypes[(int)bossHPArchetype]);

        // Add XP for defeating this ( HealthData class won't allow this for boss HP Archetypes )
        Reward xpReward = BossLairManager.Instance.bossXPPerLevel[Mathf.Clamp(level, 0, BossLairManager.Instance.bossXPPerLevel.Length - 1)];
        if (xpReward != null &&
            BossLairManager.Instance.bossXPPerLevel != null &&
            BossLairManager.Instance.bossXPPerLevel.Length > 0)
        {
            matchingCombatant.gameObject.AddComponent<Reward>(xpReward);
        }
        // The caller receives the inactive clone and is responsible for activating or destroying
        // it.
        return matchingCombatant;
    }

    /// <summary>
    /// When the performer reference is already held, the result is instantiated at once. Otherwise
    /// the coroutine waits on Load and, if loading is still unfinished, waits one more end of frame
    /// before instantiating.
    /// </summary>
    public IEnumerator GetBossPerformer(Card.ECardElement element, Action<GameObject> onComplete)
    {
        Combatant sourceCombatant = relatedBossMonsters[(int)element];
        if (sourceCombatant == null)
            sourceCombatant = relatedBossMonsters[0];

        GameObject result = null;
        if (sourceCombatant != null)
        {
            if (sourceCombatant.performerParent.GetReference() != null)
                result = Instantiate(sourceCombatant.performerParent.GetReference()) as GameObject;
            else
            {
                yield return sourceCombatant.performerParent.Load(BossLairManager.Instance);

                // Wait a frame if it isn't Finished yet, because some monster asset bundles might take
                // multiple frames to be loaded
                if (!(sourceCombatant.performerParent.Finished))
                    yield return new WaitForEndOfFrame();

                result = Instantiate(sourceCombatant.performerParent.GetReference()) as GameObject;
            }
        }

        // The callback runs on every path, with null when no source combatant was found.
        if (onComplete != null)
            onComplete.Invoke(result);
    }

    /// <summary>
    /// Uses the same filtered, wrapping minion lookup as GetMinionPerformer.
    /// </summary>
    public string GetMinionTitle(int minionIndex)
    {
        Combatant matchingCombatant = GetMinion(minionIndex);
        return matchingCombatant != null ? matchingCombatant.Title.Localise() : string.Empty;
    }

    /// <summary>
    /// Follows the same load-then-instantiate steps as GetBossPerformer, but takes its source from
    /// the filtered minion list.
    /// </summary>
    public IEnumerator GetMinionPerformer(int minionIndex, Action<GameObject> onComplete)
    {
        Combatant sourceCombatant = GetMinion(minionIndex);
        GameObject result = null;
        if (sourceCombatant != null)
        {
            if (sourceCombatant.performerParent.GetReference() != null)
                result = Instantiate(sourceCombatant.performerParent.GetReference()) as GameObject;
            else
            {
                yield return sourceCombatant.performerParent.Load(BossLairManager.Instance);
                if (!(sourceCombatant.performerParent.Finished))
                    yield return new WaitForEndOfFrame();

                result = Instantiate(sourceCombatant.performerParent.GetReference()) as GameObject;
            }
        }

        if (onComplete != null)
            onComplete.Invoke(result);
    }

    /// <summary>
    /// The filtered list is built on the first call and reused afterwards; LoadConfig here does not
    /// clear it, so later changes to relatedBossMinions are not picked up by this cache.
    /// </summary>
    private Combatant GetMinion(int minionIdx)
    {
        if (validMinions == null)
        {
            validMinions = new List<Combatant>(relatedBossMinions);
            // The loop runs backwards so that RemoveAt only shifts entries that have already been
            // checked.
            for (int i = validMinions.Count - 1; i >= 0; i--)
            {
                // Shouldn't be relevant, unless a previous GLE misconfigured this minion as a boss
                // typing it still as a minion, remove now to prevent future misconfig issues.
                if (validMinions[i] == null)
                {
                    validMinions.RemoveAt(i);
                    continue;
                }
                MonsterInfo eInfo = validMinions[i].GetComponent<MonsterInfo>();
                // Because && binds tighter than ||, the title check applies even when MonsterInfo
                // is missing.
                if (eInfo != null && eInfo.Data.Boss == MonsterInfo.MonsterBoss.Yes ||
                    validMinions[i].Title.Contains("HALLOWEEN"))
                {
                    validMinions.RemoveAt(i);
                    continue;
                }
                // Remove any Combatants that are spawned differently. ie. VertMinusKaiBossOverride
                bool removedCombatant = false;
                // A minion whose Id also appears among the boss monster slots is dropped.
                for (int j = 0; j < relatedBossMonsters.Length; j++)
                {
                    if (relatedBossMonsters[j] == null ||
                        relatedBossMonsters[j].Id != validMinions[i].Id)
                        continue;

                    validMinions.RemoveAt(i);
                    removedCombatant = true;
                    break;
                }

                if (removedCombatant)
                    continue;

                // Remove any Combatants that end in "_HalloweenSkin" as they need to
                // be spawned with their prefab's name + "_HalloweenSkin"...
                for (int j = 0; j < BossLairManager.EXCLUDED_PREFAB_SUFFIXES.Length; ++j)
                    if (validMinions[i].name.EndsWith(BossLairManager.EXCLUDED_PREFAB_SUFFIXES[j]))
                    {
                        // After the removal, index i no longer refers to this minion, so the
                        // suffix loop stops.
                        validMinions.RemoveAt(i);
                        break;
                    }
            }
        }

        if (validMinions == null ||
            validMinions.Count == 0)
            return null;

        // The index wraps around; with 3 valid minions, index 4 returns entry 1.
        return validMinions[minionIdx % validMinions.Count];
    }
}
