/*
 * Contract for objects that report whether they are closed and handle their events when called.
 */
namespace BestHTTP
{
	public interface IProtocol
	{
		bool IsClosed { get; }

		void HandleEvents();
	}
}
