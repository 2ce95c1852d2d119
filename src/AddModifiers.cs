/*
 * Card effect that holds a list of modifier tags, rebuilt from buff types passed in followed by
 * its own ModifierTypes. UpdateModifiers reports whether the rebuilt list differs from the old
 * one. The config saves and loads the tag list as copies. DataChanged is an empty handler for the
 * inspector interface.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

[AddComponentMenu ("Card/Effects/AddModifiers")]
public partial class AddModifiers : CardEffectBase, AdvancedInspector.IDataChanged {
    protected partial class AddModifiersConfig : CardEffectBaseConfig
    {
        public List<string> modifierTypes = new List<string>();
    }

    public event AdvancedInspector.GenericEventHandler OnDataChanged;
    public void DataChanged()
    {        
    }

    public AddModifiers() : base()
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new AddModifiersConfig();
        }
		base.GetConfig(ref o);
		var c = o as AddModifiersConfig;
		c.modifierTypes = new List<string>(Modifiers);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
		var c = o as AddModifiersConfig;
		Modifiers = new List<string>(c.modifierTypes);
    }

    public override void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)
		            
            ConfigPatchManager.Instance.ApplyConfigPatches<AddModifiersConfig>(this);
    }

    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        // The snapshot is taken before clearing, because the comparison at the end needs the old
        // list.
        List<string> before = new List<string>();
        before.AddRange(Modifiers);
        Modifiers.Clear();
        foreach (BuffType bt in buff_types)
        {
            string tag = bt.GetTag();
            // Buff types with an empty tag add nothing to the list.
            if (tag != string.Empty)
            {
                Modifiers.Add(tag);
            }
        }
        foreach (BuffType bt in ModifierTypes)
        {
            string tag = bt.GetTag();
            if (tag != string.Empty)
            {
                Modifiers.Add(tag);
            }
        }

        bool result = false;

        // SequenceEqual checks order as well: before [A, B] and after [B, A] returns true, as does
        // any added or dropped tag.
        if (!Modifiers.SequenceEqual(before))
        {
            result = true;
        }

        return result;
    }

    /// <summary>The tags this effect adds, rebuilt by UpdateModifiers.</summary>
    public List<string> Modifiers = new List<string>();

    /// <summary>The effect's own buff types, whose tags follow those passed in.</summary>
    public List<BuffType> ModifierTypes = new List<BuffType>();
}
