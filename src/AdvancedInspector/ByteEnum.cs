/*
 * Three named values stored in a byte, numbered 1 to 3, so the default zero has no name.
 */
namespace AdvancedInspector
{
    public enum ByteEnum : byte
    {
        One = 1,
        Two = 2,
        Three = 3
    }
}
