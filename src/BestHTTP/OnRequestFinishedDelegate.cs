/*
 * Callback signature that receives the original HTTPRequest together with its HTTPResponse.
 */
namespace BestHTTP
{
	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);
}
