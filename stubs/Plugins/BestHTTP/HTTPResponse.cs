// Stand-in for BestHTTP's HTTPResponse: the status, headers and body of an answer that came back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BestHTTP
{
    public class HTTPResponse
    {
        readonly List<KeyValuePair<string, string>> headers;
        string text;

        internal HTTPResponse(int statusCode, byte[] data, IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            StatusCode = statusCode;
            Data = data ?? new byte[0];
            this.headers = headers.SelectMany(h => h.Value.Select(v => new KeyValuePair<string, string>(h.Key, v))).ToList();
        }

        public int StatusCode { get; private set; }

        public byte[] Data { get; private set; }

        /// <summary>The body read as UTF-8 text.</summary>
        public string DataAsText
        {
            get { return text ?? (text = Encoding.UTF8.GetString(Data)); }
        }

        /// <summary>True for a 2xx status.</summary>
        public bool IsSuccess
        {
            get { return StatusCode >= 200 && StatusCode < 300; }
        }

        /// <summary>The first value of a header (names match case-insensitively); null when absent.</summary>
        public string GetFirstHeaderValue(string name)
        {
            foreach (KeyValuePair<string, string> h in headers)
            {
                if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return h.Value;
                }
            }
            return null;
        }
    }
}
