/*
 * Shows the localised Text as a generic floating text when applied. With OnTarget set, the text
 * goes over a combatant found from the target. Otherwise it goes over the card's Owner, if there
 * is one. Only OnTarget and Text are saved and loaded through config. TextColor is set to white in
 * the constructor and is not read here.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/Create Floaty Text")]
public partial class CreateFloatyText : CardEffectBase
{
    public CreateFloatyText()
    {
        this.TextColor = Color.white;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CreateFloatyTextConfig();
        }
        base.GetConfig(ref o);
        CreateFloatyTextConfig createFloatyTextConfig = o as CreateFloatyTextConfig;
        createFloatyTextConfig.onTarget = this.OnTarget;
        createFloatyTextConfig.text = this.Text;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CreateFloatyTextConfig createFloatyTextConfig = o as CreateFloatyTextConfig;
        this.OnTarget = createFloatyTextConfig.onTarget;
        this.Text = createFloatyTextConfig.text;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CreateFloatyTextConfig>(this, false);
        }
    }

    /// <summary>
    /// The combatant is searched in order: a Combatant on the target itself, then the Owner of a
    /// Card on the target, then a Combatant among the target's parents. If none is found, nothing
    /// is shown.
    /// </summary>
    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
        if (this.OnTarget)
        {
            Combatant combatant = target.GetComponent<Combatant>();
            if (combatant)
            {
                CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, this.Text.Localise());
            }
            else
            {
                Card component = target.GetComponent<Card>();
                if (component)
                {
                    CombatantLog.CreateFloater(Game.FloatyTextType.Generic, component.Owner, this.Text.Localise());
                }
                else
                {
                    combatant = target.GetComponentInParent<Combatant>();
                    if (combatant)
                    {
                        CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, this.Text.Localise());
                    }
                }
            }
        }
        else if (this.Owner)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.Generic, this.Owner, this.Text.Localise());
        }
    }

    /// <summary>
    /// Returns an empty string, so this effect adds no description text.
    /// </summary>
    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        return string.Empty;
    }

    /// <summary>
    /// The body is empty, so finishing this effect runs no base logic.
    /// </summary>
    public override void OnFinished()
    {
    }

    private partial class CreateFloatyTextConfig : CardEffectBaseConfig
    {
        public CreateFloatyTextConfig()
        {
        }

        public bool onTarget;
        public string text;
    }

    /// <summary>Localisation key of the text to float.</summary>
    public string Text = string.Empty;

    /// <summary>Over the target rather than over the card's owner.</summary>
    public bool OnTarget;

    public Color TextColor;
}
