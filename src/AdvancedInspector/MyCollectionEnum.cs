/*
 * Five values numbered 0 to 4 in order, so ZeroValue is the default.
 */
namespace AdvancedInspector
{
    public enum MyCollectionEnum
    {
        ZeroValue,
        FirstValue,
        SecondValue,
        ThirdValue,
        ForthValue
    }
}
