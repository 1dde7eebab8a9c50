using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace SharpDropBoxClient
{
    /// <summary>
    /// Reads the service's error reply ({"error": ...}) out of a failed web request.
    /// </summary>
    internal static class ExceptionFactory
    {
        /// <summary>
        /// Null when the exception carries no response or the response holds no error JSON.
        /// </summary>
        internal static DropBoxApiException GetGraphException(WebException ex)
        {
            if (ex.Response == null)
            {
                return null;
            }

            using (var reader = new StreamReader(ex.Response.GetResponseStream()))
            {
                IDictionary<string, object> reply;
                try
                {
                    reply = JsonSerializer.DeserializeObject(reader.ReadToEnd()) as IDictionary<string, object>;
                }
                catch (JsonException)
                {
                    return null;
                }

                if (reply == null || !reply.ContainsKey("error"))
                {
                    return null;
                }

                var error = reply["error"] as string ?? JsonSerializer.SerializeObject(reply["error"]);
                return new DropBoxApiException(error, ex);
            }
        }
    }
}
