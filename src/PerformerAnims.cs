/*
 * Caches Unity Animator hashes for a fixed set of state, transition and parameter names, and
 * builds a readable text dump of an Animator's current layers and parameters. Names are string
 * constants; InitHashes passes each one through AddHash, which computes Animator.StringToHash,
 * writes the result into a matching static field and records the pair in two shared dictionaries.
 * The reverse dictionary lets GetAnimatorDebugString turn the hashes Unity reports back into
 * names. InitHashes must run before any HASH_ field is read, since until then they hold -1, and
 * the dump prints "Unknown" for any hash that was never registered.
 */
using UnityEngine;
using System.Text;
using System.Collections.Generic;


/// <summary>
/// Every member is static, so the class acts as a process-wide registry and is used without
/// creating an instance.
/// </summary>
public class PerformerAnims
{
    /// <summary>
    /// State names are full paths written as "Layer.State". Their hashes therefore compare against
    /// AnimatorStateInfo.fullPathHash, and the layer prefix must match the layer name in the
    /// controller.
    /// </summary>
    public const string NAME_STATE_COMBAT_ATTACK = "Combat.Attack";
    public const string NAME_STATE_COMBAT_ATTACK_BLOCKED = "Combat.AttackBlocked";
    public const string NAME_STATE_COMBAT_CHARGE = "Combat.Charge";
    public const string NAME_STATE_COMBAT_INTRO = "Combat.Intro";
    /// <summary>
    /// The string, not the constant's name, is what gets hashed, so it must match the controller's
    /// state name exactly as written here.
    /// </summary>
    public const string NAME_STATE_COMBAT_CHARGE_INTRO = "Combat.ChargeInto";
    public const string NAME_STATE_COMBAT_IDLE = "Combat.Idle";
    public const string NAME_STATE_COMBAT_DRAW = "Combat.Draw";
    public const string NAME_STATE_COMBAT_SHEATHE_SHIELD_CHARGE = "Combat.SheatheShieldFromCharge";
    public const string NAME_STATE_COMBAT_SHEATHE_SHIELD = "Combat.SheatheShield";
    public const string NAME_STATE_COMBAT_LOOP = "Combat.LoopedAction";
    public const string NAME_STATE_COMBAT_DRAW_SHIELD = "Combat.DrawShield";
    /// <summary>
    /// Transition names join a source and a destination full path with " -&gt; ", so their hashes
    /// can be compared against the full-path hash in AnimatorTransitionInfo.
    /// </summary>
    public const string NAME_TRANS_IDLE_CHARGE = "Combat.Idle -> Combat.Charge";
    public const string NAME_TRANS_IDLE_CHARGE_INTRO = "Combat.Idle -> Combat.ChargeInto";
    public const string NAME_TRANS_CHARGE_INTRO_CHARGE = "Combat.ChargeInto -> Combat.Charge";
    public const string NAME_TRANS_CHARGE_ATTACK = "Combat.Charge -> Combat.Attack";
    public const string NAME_TRANS_CHARGE_ATTACK_BLOCKED = "Combat.Charge -> Combat.AttackBlocked";

    public const string NAME_STATE_HIT_IDLE = "HitReact.Idle";
    public const string NAME_STATE_HIT_CELEBRATE = "HitReact.Celebrate";
    public const string NAME_STATE_HIT_CELEBRATE_INTRO = "HitReact.CelebrateInto";
    public const string NAME_STATE_HIT_REACT = "HitReact.HitReact";
    public const string NAME_STATE_HIT_DEATH = "HitReact.Death";
    public const string NAME_STATE_HIT_BREAK_SHIELD = "HitReact.BreakShield";
    /// <summary>
    /// Unlike the other state names this one has no layer prefix, so its hash is that of the bare
    /// string.
    /// </summary>
    public const string NAME_STATE_HIT_SLEEPING = "Sleeping";

    public const string NAME_STATE_R_ARM_IDLE = "RightArm.Idle";

    /// <summary>
    /// "New State" is the flinch layer's resting state as it is named in the controller; the flinch
    /// transitions below reuse that exact text.
    /// </summary>
    public const string NAME_STATE_FLINCH_IDLE = "Flinch.New State";
    public const string NAME_STATE_FLINCH_LOOP = "Flinch.FlinchLoop";
    public const string NAME_STATE_FLINCH = "Flinch.Flinch";

    public const string NAME_TRANS_IDLE_LOOP = "Flinch.New State -> Flinch.FlinchLoop";
    public const string NAME_TRANS_IDLE_FLINCH = "Flinch.New State -> Flinch.Flinch";
    public const string NAME_TRANS_LOOP_IDLE = "Flinch.FlinchLoop -> Flinch.New State";
    public const string NAME_TRANS_FLINCH_IDLE = "Flinch.Flinch -> Flinch.New State";

    /// <summary>
    /// Parameter names carry no layer prefix, because the Animator's SetX and GetX calls take the
    /// plain parameter name or its hash.
    /// </summary>
    public const string NAME_PARAM_TRANSITION_WEAPON = "TransitionWeapon";
    public const string NAME_PARAM_EQUIPPED_WEAPON = "EquippedWeapon";
    public const string NAME_PARAM_EQUIPPED_SHIELD = "EquippedShield";
    public const string NAME_PARAM_ATTACK_TYPE = "AttackType";
    public const string NAME_PARAM_WEAPON_TRAIL = "WeaponTrail";
    public const string NAME_PARAM_SECONDARY_WEAPON_TRAIL = "SecondaryWeaponTrail";
    public const string NAME_PARAM_CAMERA_SHAKE = "CameraShake";
    public const string NAME_PARAM_THEME_INTENSITY = "ThemeIntensity";
    public const string NAME_PARAM_DIM_LIGHTS = "DimLights";
    public const string NAME_PARAM_HIT_REACT = "HitReact";
    public const string NAME_PARAM_FLINCH_LOOP = "LoopedFlinchStop";
    public const string NAME_PARAM_DEATH = "Death";
    public const string NAME_PARAM_SHIELD_BREAK = "ShieldBreak";
    public const string NAME_PARAM_ATTACK = "Attack";
    public const string NAME_PARAM_BLOCKED_ATTACK = "BlockedAttack";
    public const string NAME_PARAM_CHARGE = "Charge";
    public const string NAME_PARAM_DRAW = "Draw";
    public const string NAME_PARAM_FLINCH = "Flinch";

    /// <summary>
    /// Shared mutable state. NAME_TO_HASH also serves as the "already initialized" flag for
    /// InitHashes, and HASH_TO_NAME is the lookup used when printing state names.
    /// </summary>
    public static Dictionary<string, int> NAME_TO_HASH = new Dictionary<string, int>();
    public static Dictionary<int, string> HASH_TO_NAME = new Dictionary<int, string>();

    /// <summary>
    /// Each HASH_ field holds -1 until InitHashes assigns it; code that reads one earlier gets -1
    /// rather than a real hash.
    /// </summary>
    public static int HASH_STATE_COMBAT_ATTACK = -1;
    public static int HASH_STATE_COMBAT_ATTACK_BLOCKED = -1;
    public static int HASH_STATE_COMBAT_CHARGE = -1;
    public static int HASH_STATE_COMBAT_INTRO = -1;
    public static int HASH_STATE_COMBAT_CHARGE_INTRO = -1;
    public static int HASH_STATE_COMBAT_IDLE = -1;
    public static int HASH_STATE_COMBAT_DRAW = -1;
    public static int HASH_STATE_COMBAT_SHEATHE_SHIELD_CHARGE = -1;
    public static int HASH_STATE_COMBAT_SHEATHE_SHIELD = -1;
    public static int HASH_STATE_COMBAT_LOOP = -1;
    public static int HASH_STATE_COMBAT_DRAW_SHIELD = -1;

    public static int HASH_TRANS_IDLE_CHARGE = -1;
    public static int HASH_TRANS_IDLE_CHARGE_INTRO = -1;
    public static int HASH_TRANS_CHARGE_INTRO_CHARGE = -1;
    public static int HASH_TRANS_CHARGE_ATTACK = -1;
    public static int HASH_TRANS_CHARGE_ATTACK_BLOCKED = -1;

    public static int HASH_STATE_HIT_IDLE = -1;
    public static int HASH_STATE_HIT_CELEBRATE = -1;
    public static int HASH_STATE_HIT_CELEBRATE_INTRO = -1;
    public static int HASH_STATE_HIT_REACT = -1;
    public static int HASH_STATE_HIT_DEATH = -1;
    public static int HASH_STATE_HIT_BREAK_SHIELD = -1;
    public static int HASH_STATE_HIT_SLEEPING = -1;

    public static int HASH_STATE_R_ARM_IDLE = -1;

    public static int HASH_STATE_FLINCH_IDLE = -1;
    public static int HASH_STATE_FLINCH_LOOP = -1;
    public static int HASH_STATE_FLINCH = -1;

    public static int HASH_TRANS_IDLE_LOOP = -1;
    public static int HASH_TRANS_IDLE_FLINCH = -1;
    public static int HASH_TRANS_LOOP_IDLE = -1;
    public static int HASH_TRANS_FLINCH_IDLE = -1;

    public static int HASH_WEAPON_TRAIL = -1;
    public static int HASH_SECONDARY_WEAPON_TRAIL = -1;
    public static int HASH_CAMERA_SHAKE = -1;
    public static int HASH_THEME_INTENSITY = -1;
    public static int HASH_DIM_LIGHTS = -1;

    public static int HASH_PARAM_TRANSITION_WEAPON = -1;
    public static int HASH_PARAM_EQUIPPED_WEAPON = -1;
    public static int HASH_PARAM_EQUIPPED_SHIELD = -1;
    public static int HASH_PARAM_ATTACK_TYPE = -1;
    public static int HASH_PARAM_HIT_REACT = -1;
    public static int HASH_PARAM_FLINCH_LOOP = -1;
    public static int HASH_PARAM_DEATH = -1;
    public static int HASH_PARAM_SHIELD_BREAK = -1;
    public static int HASH_PARAM_ATTACK = -1;
    public static int HASH_PARAM_BLOCKED_ATTACK = -1;
    public static int HASH_PARAM_CHARGE = -1;
    public static int HASH_PARAM_DRAW = -1;
    public static int HASH_PARAM_FLINCH = -1;


    /// <summary>
    /// Fills every HASH_ field and both dictionaries in one pass. Because the guard below only
    /// checks whether NAME_TO_HASH is non-empty, any earlier AddHash call makes this method return
    /// at once and leaves every field at -1, so it must run before any other registration.
    /// </summary>
    public static void InitHashes()
    {
        // only initialize once ;)
        if (NAME_TO_HASH.Count > 0)
        {
            return;
        }

        // Call order has no effect on results: each call writes its own field through the out
        // parameter, and the dictionaries are keyed, not ordered.
        AddHash(NAME_STATE_COMBAT_ATTACK, out HASH_STATE_COMBAT_ATTACK);
        AddHash(NAME_STATE_COMBAT_ATTACK_BLOCKED, out HASH_STATE_COMBAT_ATTACK_BLOCKED);
        AddHash(NAME_STATE_COMBAT_CHARGE, out HASH_STATE_COMBAT_CHARGE);
        AddHash(NAME_STATE_COMBAT_INTRO, out HASH_STATE_COMBAT_INTRO);
        AddHash(NAME_STATE_COMBAT_CHARGE_INTRO, out HASH_STATE_COMBAT_CHARGE_INTRO);
        AddHash(NAME_STATE_COMBAT_IDLE, out HASH_STATE_COMBAT_IDLE);
        AddHash(NAME_STATE_COMBAT_DRAW, out HASH_STATE_COMBAT_DRAW);
        AddHash(NAME_STATE_COMBAT_SHEATHE_SHIELD, out HASH_STATE_COMBAT_SHEATHE_SHIELD);
        AddHash(NAME_STATE_COMBAT_SHEATHE_SHIELD_CHARGE, out HASH_STATE_COMBAT_SHEATHE_SHIELD_CHARGE);
        AddHash(NAME_STATE_COMBAT_LOOP, out HASH_STATE_COMBAT_LOOP);
        AddHash(NAME_STATE_COMBAT_DRAW_SHIELD, out HASH_STATE_COMBAT_DRAW_SHIELD);

        AddHash(NAME_TRANS_IDLE_CHARGE, out HASH_TRANS_IDLE_CHARGE);
        AddHash(NAME_TRANS_IDLE_CHARGE_INTRO, out HASH_TRANS_IDLE_CHARGE_INTRO);
        AddHash(NAME_TRANS_CHARGE_INTRO_CHARGE, out HASH_TRANS_CHARGE_INTRO_CHARGE);
        AddHash(NAME_TRANS_CHARGE_ATTACK, out HASH_TRANS_CHARGE_ATTACK);
        AddHash(NAME_TRANS_CHARGE_ATTACK_BLOCKED, out HASH_TRANS_CHARGE_ATTACK_BLOCKED);

        AddHash(NAME_STATE_HIT_IDLE, out HASH_STATE_HIT_IDLE);
        AddHash(NAME_STATE_HIT_CELEBRATE, out HASH_STATE_HIT_CELEBRATE);
        AddHash(NAME_STATE_HIT_CELEBRATE_INTRO, out HASH_STATE_HIT_CELEBRATE_INTRO);
        AddHash(NAME_STATE_HIT_REACT, out HASH_STATE_HIT_REACT);
        AddHash(NAME_STATE_HIT_DEATH, out HASH_STATE_HIT_DEATH);
        AddHash(NAME_STATE_HIT_BREAK_SHIELD, out HASH_STATE_HIT_BREAK_SHIELD);
        AddHash(NAME_STATE_HIT_SLEEPING, out HASH_STATE_HIT_SLEEPING);

        AddHash(NAME_STATE_R_ARM_IDLE, out HASH_STATE_R_ARM_IDLE);

        AddHash(NAME_STATE_FLINCH_IDLE, out HASH_STATE_FLINCH_IDLE);
        AddHash(NAME_STATE_FLINCH_LOOP, out HASH_STATE_FLINCH_LOOP);
        AddHash(NAME_STATE_FLINCH, out HASH_STATE_FLINCH);

        AddHash(NAME_TRANS_IDLE_LOOP, out HASH_TRANS_IDLE_LOOP);
        AddHash(NAME_TRANS_IDLE_FLINCH, out HASH_TRANS_IDLE_FLINCH);
        AddHash(NAME_TRANS_LOOP_IDLE, out HASH_TRANS_LOOP_IDLE);
        AddHash(NAME_TRANS_FLINCH_IDLE, out HASH_TRANS_FLINCH_IDLE);

        AddHash(NAME_PARAM_TRANSITION_WEAPON, out HASH_PARAM_TRANSITION_WEAPON);
        AddHash(NAME_PARAM_EQUIPPED_WEAPON, out HASH_PARAM_EQUIPPED_WEAPON);
        AddHash(NAME_PARAM_EQUIPPED_SHIELD, out HASH_PARAM_EQUIPPED_SHIELD);
        AddHash(NAME_PARAM_ATTACK_TYPE, out HASH_PARAM_ATTACK_TYPE);
        // From here through DimLights the out targets are the HASH_ fields without the PARAM_
        // infix.
        AddHash(NAME_PARAM_WEAPON_TRAIL, out HASH_WEAPON_TRAIL);
        AddHash(NAME_PARAM_SECONDARY_WEAPON_TRAIL, out HASH_SECONDARY_WEAPON_TRAIL);
        AddHash(NAME_PARAM_CAMERA_SHAKE, out HASH_CAMERA_SHAKE);
        AddHash(NAME_PARAM_THEME_INTENSITY, out HASH_THEME_INTENSITY);
        AddHash(NAME_PARAM_DIM_LIGHTS, out HASH_DIM_LIGHTS);
        AddHash(NAME_PARAM_HIT_REACT, out HASH_PARAM_HIT_REACT);
        AddHash(NAME_PARAM_FLINCH_LOOP, out HASH_PARAM_FLINCH_LOOP);
        AddHash(NAME_PARAM_DEATH, out HASH_PARAM_DEATH);
        AddHash(NAME_PARAM_SHIELD_BREAK, out HASH_PARAM_SHIELD_BREAK);
        AddHash(NAME_PARAM_ATTACK, out HASH_PARAM_ATTACK);
        AddHash(NAME_PARAM_BLOCKED_ATTACK, out HASH_PARAM_BLOCKED_ATTACK);
        AddHash(NAME_PARAM_CHARGE, out HASH_PARAM_CHARGE);
        AddHash(NAME_PARAM_DRAW, out HASH_PARAM_DRAW);
        AddHash(NAME_PARAM_FLINCH, out HASH_PARAM_FLINCH);
    }

    /// <summary>
    /// Returns the cached hash for a name already registered, without touching the dictionaries
    /// again. Otherwise it hashes the name and stores both directions, so repeating a name is
    /// harmless.
    /// </summary>
    public static void AddHash(string name, out int hash)
    {
        if (NAME_TO_HASH.ContainsKey(name))
        {
            hash = NAME_TO_HASH[name];
            return;
        }

        hash = Animator.StringToHash(name);
        // Dictionary.Add throws on an existing key. If a different name already produced this same
        // hash, the call on the next line throws after this line has stored the name, so the two
        // dictionaries no longer match.
        NAME_TO_HASH.Add(name, hash);
        HASH_TO_NAME.Add(hash, name);
    }

    /// <summary>
    /// Same registration as the overload above, but without an out field. It suits names that only
    /// need to resolve in debug output, and any call made before InitHashes trips its guard.
    /// </summary>
    public static void AddHash(string name)
    {
        if (NAME_TO_HASH.ContainsKey(name))
        {
            return;
        }

        int hash = Animator.StringToHash(name);
        NAME_TO_HASH.Add(name, hash);
        HASH_TO_NAME.Add(hash, name);
    }

    /// <summary>
    /// Builds one line per layer with its index, layer name, current state name and the fractional
    /// part of normalized time, plus the transition target and progress when the layer is blending.
    /// With includeParams it adds one line per non-trigger parameter. Names come from HASH_TO_NAME,
    /// so InitHashes should have run first.
    /// </summary>
    public static string GetAnimatorDebugString(string prefix, Animator animator, bool includeParams = false)
    {
        StringBuilder builder = new StringBuilder();

        builder.Append(prefix);

        for (int a = 0; a < animator.layerCount; a++)
        {
            // Reports the state the layer is in now, not the next state of an active transition.
            AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(a);

            builder.Append('\n');
            builder.Append("Layer [");
            builder.Append(a);
            builder.Append("] [");
            builder.Append(animator.GetLayerName(a));
            builder.Append("]: State [");
            // Only names registered as full paths resolve here; others print as "Unknown".
            builder.Append(GetStateNameFromHash(stateInfo.fullPathHash));
            builder.Append("]. Norm Time [");
            // The modulo drops completed loops, e.g. a normalizedTime of 2.37 prints as 0.37. "N2"
            // follows the current culture, so the decimal mark may be a comma.
            builder.Append((stateInfo.normalizedTime % 1).ToString("N2"));
            builder.Append("]. ");

            // With no active transition the line ends here, and continue moves on to the next
            // layer.
            if (!animator.IsInTransition(a))
            {
                builder.Append("No Trans.");
                continue;
            }
            // Only the " -> " transition names above resolve to text; any other transition prints
            // as "Unknown".
            AnimatorTransitionInfo transInfo = animator.GetAnimatorTransitionInfo(a);
            builder.Append("Trans => [");
            builder.Append(GetStateNameFromHash(transInfo.fullPathHash));
            builder.Append("]. Progress [");
            builder.Append((transInfo.normalizedTime % 1).ToString("N2"));
            builder.Append("].");
        }

        if (includeParams)
        {
            AnimatorControllerParameter param = null;
            for (int i = 0; i < animator.parameterCount; i++)
            {
                param = animator.parameters[i];
                // Triggers are skipped, but i still counts them, so the printed index is the
                // parameter's position in the full list and can have gaps.
                if (param.type == AnimatorControllerParameterType.Trigger) { continue; }
                builder.Append('\n');
                builder.Append("Param [");
                builder.Append(i);
                builder.Append("] [");
                builder.Append(param.name);
                builder.Append("]: Value [");

                // Only the three value types have cases; for any other type the value brackets
                // stay empty. Bools print as "True" or "False".
                switch (param.type)
                {
                    case AnimatorControllerParameterType.Bool:
                        builder.Append(animator.GetBool(param.nameHash));
                        break;
                    case AnimatorControllerParameterType.Int:
                        builder.Append(animator.GetInteger(param.nameHash));
                        break;
                    case AnimatorControllerParameterType.Float:
                        builder.Append(animator.GetFloat(param.nameHash));
                        break;
                }

                builder.Append("].");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns "Unknown" for any hash not in HASH_TO_NAME, which covers every hash when InitHashes
    /// has not run.
    /// </summary>
    private static string GetStateNameFromHash(int hash)
    {
        if (HASH_TO_NAME.ContainsKey(hash))
        {
            return HASH_TO_NAME[hash];
        }

        return "Unknown";
    }
}
