/*
 * Holds the outcome of one request: a result object, raw content text, HTTP status code and an API
 * error. Values are set once in the constructor and read through get-only properties, so callers
 * cannot change them.
 */
using System.Net;

namespace SharpDropBoxClient
{
    /// <summary>
    /// This is just a helper class to make it look like RestAsyncResult
    /// in CalmenoLabs
    /// </summary>
    public class CalmenoStyleRestAsyncResult
    {
        object result;
        string content;
        DropBoxApiException error;
        HttpStatusCode statusCode;

        /// <summary>
        /// Arguments are stored as given, with no null checks, so any property can return null if
        /// the caller passed null.
        /// </summary>
        public CalmenoStyleRestAsyncResult(object result, string content, HttpStatusCode statusCode, DropBoxApiException error)
        {
            this.statusCode = statusCode;
            this.result = result;
            this.content = content;
            this.error = error;
        }

        public DropBoxApiException Error { get { return error; } }

        public object Result { get { return result; } }

        public string Content { get { return content; } }

        public HttpStatusCode StatusCode { get { return statusCode; } }


    }
}
