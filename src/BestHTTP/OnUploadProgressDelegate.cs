/*
 * Progress callback that carries the request plus the uploaded amount and the total upload length,
 * both as long values.
 */
namespace BestHTTP
{
	public delegate void OnUploadProgressDelegate(HTTPRequest originalRequest, long uploaded, long uploadLength);
}
