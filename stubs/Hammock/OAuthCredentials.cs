// Stand-in for Hammock's OAuth 1.0 credentials: HMAC-SHA1 signing of a request's parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Hammock.Authentication.OAuth
{
    public enum OAuthType
    {
        AccessToken,
        ProtectedResource
    }

    public enum OAuthParameterHandling
    {
        UrlOrPostParameters
    }

    public enum OAuthSignatureMethod
    {
        HmacSha1
    }

    public enum OAuthSignatureTreatment
    {
        Escaped
    }

    /// <summary>
    /// Signs with the consumer key and secret and, when a token is set, the token and its secret.
    /// The oauth_* parameters travel with the request's own parameters.
    /// </summary>
    public class OAuthCredentials
    {
        /// <summary>
        /// Type, ParameterHandling, SignatureMethod and SignatureTreatment are stored, but Sign
        /// never reads them. It always signs with HMAC-SHA1 and returns the oauth_* values as
        /// ordinary parameters, while Hammock's credentials use these settings to pick the flow,
        /// the method and where the values go.
        /// </summary>
        public OAuthType Type { get; set; }
        public OAuthParameterHandling ParameterHandling { get; set; }
        public OAuthSignatureMethod SignatureMethod { get; set; }
        public OAuthSignatureTreatment SignatureTreatment { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string Token { get; set; }
        public string TokenSecret { get; set; }

        /// <summary>
        /// Returns the oauth_* parameters, oauth_signature included, for a request to url (without
        /// its query) carrying parameters.
        /// </summary>
        internal List<KeyValuePair<string, string>> Sign(string method, string url, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var oauth = new List<KeyValuePair<string, string>>
                            {
                                Pair("oauth_consumer_key", ConsumerKey),
                                Pair("oauth_nonce", Guid.NewGuid().ToString("N")),
                                Pair("oauth_signature_method", "HMAC-SHA1"),
                                Pair("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()),
                                Pair("oauth_version", "1.0")
                            };
            if (!string.IsNullOrEmpty(Token))
            {
                oauth.Add(Pair("oauth_token", Token));
            }

            var normalized = parameters.Concat(oauth)
                .Select(p => new KeyValuePair<string, string>(Escape(p.Key), Escape(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value);
            var signatureBase = method.ToUpperInvariant() + "&" + Escape(url) + "&" + Escape(string.Join("&", normalized));
            var key = Escape(ConsumerSecret) + "&" + Escape(TokenSecret);
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
            {
                oauth.Add(Pair("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureBase)))));
            }
            return oauth;
        }

        internal static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        private static KeyValuePair<string, string> Pair(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value ?? "");
        }
    }
}
