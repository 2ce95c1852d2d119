/*
 * Progress callback that carries the request plus the downloaded amount and the total length, both
 * as long values.
 */
namespace BestHTTP
{
	public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, long downloaded, long downloadLength);
}
