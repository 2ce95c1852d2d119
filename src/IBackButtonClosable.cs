/// <summary>
/// Single-method contract under which implementers supply a parameterless Close.
/// </summary>
public interface IBackButtonClosable
{
	void Close();
}
