/*
 * Callback signature that receives an HTTPRequest and returns nothing.
 */
namespace BestHTTP
{
	public delegate void OnBeforeHeaderSendDelegate(HTTPRequest req);
}
