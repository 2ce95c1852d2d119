/*
 * Each value is a separate bit, from 1 to 8, so they can be combined, and zero has no name.
 */
namespace AdvancedInspector
{
    public enum MyEnum
    {
        FirstValue = 1,
        SecondValue = 2,
        ThirdValue = 4,
        ForthValue = 8
    }
}
