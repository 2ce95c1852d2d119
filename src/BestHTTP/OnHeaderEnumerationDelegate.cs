/*
 * Callback that receives one header name together with the List of its string values.
 */
using System.Collections.Generic;

namespace BestHTTP
{
	public delegate void OnHeaderEnumerationDelegate(string header, List<string> values);
}
