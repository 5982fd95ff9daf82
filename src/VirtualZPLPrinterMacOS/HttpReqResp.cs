/*
 * Holds one HTTP request's path, parsed query, headers and body stream. A handler reads these
 * values, then builds its reply by appending text to an in-memory stream and setting response
 * headers.
 */
using System.Text;
using System.Collections.Specialized;
using System.Web;

namespace VirtualZPLPrinterMacOS
{
    class HttpReqResp
    {
        private readonly NameValueCollection _query;

        internal HttpReqResp(string resourceFile, string queryString, NameValueCollection headers, Stream body)
        {
            ResourceFile = resourceFile;
            // Query values come back URL-decoded, and a name given twice reads as both values
            // joined by a comma.
            _query = HttpUtility.ParseQueryString(queryString);
            Headers = headers;
            Body = body;
        }

        /// <summary>The query value of that name, or null.</summary>
        public string? this[string name] => _query[name];

        /// <summary>The request headers; a missing one reads as null.</summary>
        public NameValueCollection Headers { get; }

        public Stream Body { get; }

        /// <summary>The request path without its leading '/'.</summary>
        public string ResourceFile { get; }

        public MemoryStream Response { get; } = new MemoryStream();

        internal NameValueCollection ResponseHeaders { get; } = new NameValueCollection();

        public void SetHeader(string name, string value)
        {
            // The indexer replaces any earlier value of that name instead of adding a second one.
            ResponseHeaders[name] = value;
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Response.Write(bytes, 0, bytes.Length);
        }
    }
}
