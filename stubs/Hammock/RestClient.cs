// Stand-in for the Hammock REST client library: sends a RestRequest over HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Hammock.Authentication.OAuth;
using Hammock.Caching;
using Hammock.Web;

namespace Hammock
{
    /// <summary>
    /// The URL is Authority and the request's Path joined by one "/". Parameters go in the query
    /// for GET, in a form body for POST, and in a multipart/form-data body when a file was added.
    /// </summary>
    public class RestClient
    {
        private static readonly HttpClient http = new HttpClient();

        public string Authority { get; set; }

        public OAuthCredentials Credentials { get; set; }

        public CacheOptions CacheOptions { get; set; }

        /// <summary>
        /// Neither overload returns anything, unlike Hammock, whose BeginRequest returns an
        /// IAsyncResult; here only the callback reports the outcome.
        /// </summary>
        public void BeginRequest(RestRequest request, RestCallback callback)
        {
            BeginRequest(request, callback, null);
        }

        /// <summary>
        /// Runs the request and then the callback, once, on a pool thread.
        /// </summary>
        public void BeginRequest(RestRequest request, RestCallback callback, object userState)
        {
            Task.Run(async () =>
            {
                var response = new RestResponse();
                try
                {
                    using (var message = BuildMessage(request))
                    using (var reply = await http.SendAsync(message))
                    {
                        var body = await reply.Content.ReadAsByteArrayAsync();
                        response.StatusCode = reply.StatusCode;
                        response.Content = Encoding.UTF8.GetString(body);
                        response.ContentStream = new MemoryStream(body);
                    }
                }
                catch (Exception ex)
                {
                    response.InnerException = ex;
                }
                callback(request, response, userState);
            });
        }

        private HttpRequestMessage BuildMessage(RestRequest request)
        {
            var url = Authority ?? "";
            if (!string.IsNullOrEmpty(request.Path))
            {
                url = url.TrimEnd('/') + "/" + request.Path.TrimStart('/');
            }

            var parameters = request.Parameters.ToList();
            var credentials = request.Credentials ?? Credentials;
            if (credentials != null)
            {
                var method = request.Method == WebMethod.Post ? "POST" : "GET";
                parameters.AddRange(credentials.Sign(method, url, parameters));
            }

            if (request.Method != WebMethod.Post)
            {
                var query = EncodeParameters(parameters);
                return new HttpRequestMessage(HttpMethod.Get, query.Length > 0 ? url + (url.Contains("?") ? "&" : "?") + query : url);
            }

            var post = new HttpRequestMessage(HttpMethod.Post, url);
            if (request.Files.Count == 0)
            {
                post.Content = new StringContent(EncodeParameters(parameters), Encoding.UTF8, "application/x-www-form-urlencoded");
                return post;
            }

            var multipart = new MultipartFormDataContent();
            foreach (var parameter in parameters)
            {
                multipart.Add(new StringContent(parameter.Value ?? ""), parameter.Key);
            }
            foreach (var file in request.Files)
            {
                multipart.Add(new StreamContent(file.Stream), file.Name, file.FileName);
            }
            post.Content = multipart;
            return post;
        }

        private static string EncodeParameters(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            return string.Join("&", parameters.Select(p => OAuthCredentials.Escape(p.Key) + "=" + OAuthCredentials.Escape(p.Value)));
        }
    }
}
