// Stand-in for the AdvancedInspector editor asset's attributes. They only told Unity's inspector how
// to draw the game's fields, so here they have the constructors and properties the game writes and
// keep nothing else.
using System;

namespace AdvancedInspector
{
    public enum ControlType
    {
        Integer
    }

    public class AdvancedInspectorAttribute : Attribute
    {
        public AdvancedInspectorAttribute()
        {
        }

        public AdvancedInspectorAttribute(bool inspectDefaultItems)
        {
            InspectDefaultItems = inspectDefaultItems;
        }

        public bool InspectDefaultItems { get; set; }
    }

    public class InspectAttribute : Attribute
    {
        public InspectAttribute()
        {
        }

        public InspectAttribute(string condition)
        {
        }
    }

    public class GroupAttribute : Attribute
    {
        public GroupAttribute(string name)
        {
        }

        public int Priority { get; set; }

        public bool Expandable { get; set; }
    }

    public class CollectionAttribute : Attribute
    {
        public CollectionAttribute(Type enumType)
        {
        }
    }

    public class BackgroundAttribute : Attribute
    {
        public BackgroundAttribute(float r, float g, float b)
        {
        }
    }

    public class ReadOnlyAttribute : Attribute
    {
    }

    public class ExpandableAttribute : Attribute
    {
    }

    public class DefaultValueAttribute : Attribute
    {
        public DefaultValueAttribute(object value)
        {
        }
    }

    public class MinMaxValueAttribute : Attribute
    {
        public MinMaxValueAttribute(float min, float max, ControlType type)
        {
        }
    }

    public class LabelAttribute : Attribute
    {
        public LabelAttribute(string a, string b, string c)
        {
        }
    }

    public class InspectAsAttribute : Attribute
    {
        public InspectAsAttribute(Type type)
        {
        }
    }
}
