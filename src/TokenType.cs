/// <summary>
/// Token kinds Comma, Quote and Value, numbered 0 to 2.
/// </summary>
public enum TokenType
{
	Comma,
	Quote,
	Value
}
