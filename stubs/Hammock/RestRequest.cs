// Stand-in for the Hammock REST client library: one request, its parameters and files.
using System.Collections.Generic;
using System.IO;
using Hammock.Authentication.OAuth;
using Hammock.Web;

namespace Hammock
{
    /// <summary>
    /// Path is joined to the client's Authority; the request's credentials win over the client's.
    /// </summary>
    public class RestRequest
    {
        internal readonly List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>();
        internal readonly List<RestFile> Files = new List<RestFile>();

        public string Path { get; set; }

        public WebMethod Method { get; set; }

        public OAuthCredentials Credentials { get; set; }

        public void AddParameter(string name, string value)
        {
            Parameters.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddFile(string name, string fileName, Stream stream)
        {
            Files.Add(new RestFile { Name = name, FileName = fileName, Stream = stream });
        }
    }

    internal class RestFile
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public Stream Stream { get; set; }
    }

    /// <summary>
    /// What came back: an HTTP error status is a normal response; InnerException is set only when
    /// no response came back.
    /// </summary>
    public class RestResponse
    {
        public System.Net.HttpStatusCode StatusCode { get; internal set; }

        public string Content { get; internal set; }

        public Stream ContentStream { get; internal set; }

        public System.Exception InnerException { get; internal set; }
    }

    public delegate void RestCallback(RestRequest request, RestResponse response, object userState);
}

namespace Hammock.Web
{
    public enum WebMethod
    {
        Get,
        Post
    }
}

namespace Hammock.Caching
{
    public enum CacheMode
    {
        AbsoluteExpiration,
        SlidingExpiration
    }

    /// <summary>
    /// Accepted for the callers' sake; no cache store is ever given, so nothing is cached.
    /// </summary>
    public class CacheOptions
    {
        public CacheMode Mode { get; set; }

        public System.TimeSpan Duration { get; set; }
    }
}
