/*
 * Targeting whose GetTargets builds its own cached list. A synced random targeting shares
 * SyncWith's list; otherwise combatant candidates are tag-filtered and cut down at random to
 * MaxTargets. OnValidate logs an error when Multi mode has a cap other than -1, and the config
 * adds no fields.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class CombatantTargeting : Targeting {

    private class CombatantTargetingConfig : TargetingConfig
    {
    }
	
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CombatantTargetingConfig();
        }
        base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)                
            ConfigPatchManager.Instance.ApplyConfigPatches<CombatantTargetingConfig>(this);
    }

    public override void OnValidate()
    {
        base.OnValidate();

        if (TargetMode == Targeting.ETargetMode.Multi && MaxTargets != -1)
        {            
            // The parent's name is logged when there is one, with this object given as the log
            // context.
            string name = this.name;
            if (this.transform.parent)
            {
                name = this.transform.parent.name;
            }
            Debug.LogError("CombatantTargeting Mode is Multi but MaxTargets isnt -1 : " + name, this.gameObject);
        }
    }
    public override List<GameObject> GetTargets()
    {		
		// A cached list, even an empty one, is returned as is until ClearCachedTargets sets it to
		// null.
		if(CachedTargetList != null)
		{
			return CachedTargetList;
		}
		
		List<GameObject> combatantTargets = GetCombatantTargets();
        CachedTargetList = new List<GameObject>();
	
		if(IsRandom() && SyncWith != null)
		{
			CachedTargetList = SyncWith.GetTargets();
		}
		else
		{
	        foreach (GameObject candidate in combatantTargets)
	        {
	            bool isValidCategory = CategoryMatch(candidate);
	            if (isValidCategory)
	            {
	                CachedTargetList.Add(candidate);                
	            }
	        }
			
			// custom non-random max target limitations
	        if (MaxTargets > 0)
	        {
				// Entries are removed at random: five matches with MaxTargets 2 take three
				// removals, leaving two.
				if(CachedTargetList.Count > MaxTargets)
				{
		            while (CachedTargetList.Count > MaxTargets && CachedTargetList.Count > 0)
		            {
		                CachedTargetList.RemoveAt(UnityEngine.Random.Range(0, CachedTargetList.Count));
		            }
				}
	        }
		}

        return CachedTargetList;
    }
}
