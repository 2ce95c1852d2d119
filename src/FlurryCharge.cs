/*
 * Rolls in advance which strikes of a multi-hit flurry land, then reports each strike's result as
 * charge advances. CalculateHits fills Hits with one entry per strike, using the rounded charge
 * end value as the strike count, and passes the hit fraction to a DealDamage effect. OnFlurry adds
 * one charge per strike. OnActionComplete marks the flurry finished, tops the charge up and
 * terminates the damage components. chanceToHit is carried through config save, load and patching.
 */
using UnityEngine;

[AddComponentMenu("Card/FlurryCharge")]
public class FlurryCharge : Charge 
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new FlurryChargeConfig();
        }

        base.GetConfig(ref o);

        FlurryChargeConfig flurryConfig = o as FlurryChargeConfig;
        flurryConfig.chanceToHit = chanceToHit;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        FlurryChargeConfig flurryConfig = o as FlurryChargeConfig;
        chanceToHit = flurryConfig.chanceToHit;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<FlurryChargeConfig>(this, false);
        }
    }

    public void OnActionComplete(Combatant action_performer)
    {
        // flurry cards only get to flurry once
        Finished = true;

        // Fills the remaining charge only when the card's owner performed the action and charge is
        // short of its end value, so a charge at 2 of 5 gets 3 added.
        if (_Card != null && action_performer != null && action_performer == _Card.Owner && ChargeCounter.EndValue > ChargeCounter.CurrentValue)
        {
            AddCharge(ChargeCounter.EndValue - ChargeCounter.CurrentValue);

            DealDamageBase[] dealDamage = GetComponents<DealDamageBase>();
            foreach (DealDamageBase dd in dealDamage)
            {
                dd.Terminate(EStatusEffectDestroyMode.Terminate, string.Empty, null);
            }
        }
    }

    public void CalculateHits(CardEffectBase effect, GameObject target)
    {
        int flurryCount = (int)Mathf.Round(ChargeCounter.EndValue);
        Hits = new bool[flurryCount];

        float accuracy = 1.0f;
        if (effect && effect.Owner)
        {
            accuracy = effect.Owner.GetAccuracy();
        }

        float agility = 0.0f;
        if (target)
        {
            Combatant targetStats = target.GetComponent<Combatant>();
            if (targetStats)
            {
                agility = targetStats.GetAgility();
            }
        }

        int hitCount = 0;
        for (int i = 0; i < flurryCount; ++i)
        {
            // A strike hits when a 0-100 roll is within chanceToHit scaled by accuracy, so 80 with
            // accuracy 0.5 hits on rolls up to 40. Target agility then acts as a separate 0-1
            // chance to dodge.
            bool hit = Random.value * 100 <= (chanceToHit * accuracy);
            if (agility > Random.value)
            {
                hit = false;
            }

            Hits[i] = hit;
            if (Hits[i])
                hitCount++;
        }

        // Fraction of strikes that landed, so 3 hits out of 4 gives 0.75.
        var hitPercent = hitCount / (float)flurryCount;

        // Notify the damage that the chance to hit the target has changed
        DealDamage dd = effect as DealDamage;
        if (dd)
        {
            dd.NotifyOfDamageChange(hitPercent);
        }
    }

    public void OnFlurry()
    {
        AddCharge(1.0f);
    }

    public bool IsHit(int hit_i)
    {
        return hit_i >= 0 && hit_i < Hits.Length && Hits[hit_i];
    }

    protected override void SendNotificationToCallbacks(bool effective)
    {
        // Strikes are counted from 1, so the index is the rounded current charge minus one. An
        // index outside the array counts as a miss, and once the flurry is finished every
        // notification reports a miss.
        var w = IsHit((int)Mathf.Round(ChargeCounter.CurrentValue) - 1);
        base.SendNotificationToCallbacks(Finished ? false : w);
    }

    public override string GetDurationTag()
    {
        return "FLURRY_DURATION";
    }

    private class FlurryChargeConfig : Charge.ChargeConfig
    {
        public float chanceToHit;
    }

    /// <summary>Percent chance (0-100) each strike of the flurry hits, before accuracy.</summary>
    public float chanceToHit = 100f;

    /// <summary>Which strikes hit, rolled when the effect is applied.</summary>
    private bool[] Hits = new bool[0];

    /// <summary>Set once the flurry's action has completed.</summary>
    private bool Finished;
}
