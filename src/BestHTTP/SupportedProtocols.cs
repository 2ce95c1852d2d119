/*
 * Protocol kinds HTTP, WebSocket and ServerSentEvents, with Unknown as zero and so the default.
 */
namespace BestHTTP
{
	public enum SupportedProtocols
	{
		Unknown,
		HTTP,
		WebSocket,
		ServerSentEvents
	}
}
