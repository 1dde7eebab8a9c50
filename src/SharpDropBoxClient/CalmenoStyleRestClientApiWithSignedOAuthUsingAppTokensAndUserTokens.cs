/*
 * Signs and sends asynchronous HTTP calls through Hammock with OAuth 1.0 HMAC-SHA1 credentials
 * built from the consumer key and secret plus a user token and secret that persist in isolated
 * storage application settings. The DoAsyncRetrieve methods normalize the base URL and path, build
 * a client and request, add the caller's "name=value" parameters through applyParams, and hand the
 * response to one of two completion handlers, which wrap the outcome in a
 * CalmenoStyleRestAsyncResult and call the caller's callback. ResponseCallback parses JSON bodies,
 * while ResponseCallbackResultsToIsoFile copies raw bodies into a store file or a memory stream.
 * OAuthRequestUrl builds a signed URL by hand instead of sending a request, and DoAsyncRetrieveURI
 * returns that URL through the same callback shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Hammock;
using Hammock.Authentication.OAuth;
using Hammock.Caching;
using Hammock.Web;

namespace SharpDropBoxClient
{
    public class CalmenoStyleRestClientApiWithSignedOAuthUsingAppTokensAndUserTokens
    {
        /// <summary>
        /// Appended to IsoStoreSettingsPrefix to form the settings keys; with the default prefix
        /// the keys are "DROPBOXTOKEN" and "DROPBOXSECRET".
        /// </summary>
        private const string ISOSTORAGE_USERTOKEN_SUFFIX = "TOKEN";
        private const string ISOSTORAGE_USERSECRET_SUFFIX = "SECRET";

        /// <summary>
        /// Consumer key and secret, put into every OAuthCredentials and into the hand-built
        /// signature; they are only read in this class.
        /// </summary>
        protected string apiKey;
        protected string apiSecret;

        /// <summary>
        /// In-memory copies of the user token and secret; an empty value means not loaded yet and
        /// makes the property getter look in the settings.
        /// </summary>
        private string token = "";
        protected string userSecret = "";

        /// <summary>
        /// Virtual so a subclass can keep its token and secret under different settings keys.
        /// </summary>
        protected virtual string IsoStoreSettingsPrefix
        {
            get { return "DROPBOX"; }
        }

        public string Token
        {
            get
            {
                // Settings are read only while the cached field is empty, so after the first
                // successful read this instance keeps its own value until the setter runs.
                var key = IsoStoreSettingsPrefix + ISOSTORAGE_USERTOKEN_SUFFIX;
                if (string.IsNullOrEmpty(token) && IsolatedStorageSettings.ApplicationSettings.Contains(key))
                {
                    token = (string)IsolatedStorageSettings.ApplicationSettings[key];
                }
                return token;
            }
            set
            {
                // Writes through to the settings, so another instance with the same prefix reads
                // the same value.
                token = value;
                IsolatedStorageSettings.ApplicationSettings[IsoStoreSettingsPrefix + ISOSTORAGE_USERTOKEN_SUFFIX] = token;
            }
        }

        public string UserSecret
        {
            get
            {
                // Same lazy load as Token, under the secret key.
                var key = IsoStoreSettingsPrefix + ISOSTORAGE_USERSECRET_SUFFIX;
                if (string.IsNullOrEmpty(userSecret) && IsolatedStorageSettings.ApplicationSettings.Contains(key))
                {
                    userSecret = (string)IsolatedStorageSettings.ApplicationSettings[key];
                }
                return userSecret;
            }
            set
            {
                userSecret = value;
                IsolatedStorageSettings.ApplicationSettings[IsoStoreSettingsPrefix + ISOSTORAGE_USERSECRET_SUFFIX] = userSecret;
            }
        }

        /// <summary>
        /// Both go through the getters, so calling them also loads the stored values into the
        /// fields.
        /// </summary>
        public bool HaveToken
        {
            get { return !string.IsNullOrEmpty(Token); }
        }

        public bool HaveUserSecret
        {
            get { return !string.IsNullOrEmpty(UserSecret); }
        }

        /// <summary>
        /// Sends the consumer key, email and password as plain request parameters in the body of a
        /// POST to the sign-in endpoint, so the password stays out of the URL. The request is not
        /// OAuth-signed.
        /// </summary>
        protected void DBXxAuth(string baseUrl, string path, string email, string password, CalmenoStyleRestClientAsyncCallback callback)
        {
            var client = new RestClient { Authority = baseUrl };
            var request = new RestRequest
                              {
                                  Path = path,
                                  Method = WebMethod.Post
                              };
            request.AddParameter("oauth_consumer_key", apiKey);
            request.AddParameter("email", email);
            request.AddParameter("password", password);
            // The reply goes through ResponseCallback, so a sign-in response is parsed as JSON
            // like any other call.
            client.BeginRequest(request, (req, resp, state) => ResponseCallback(req, resp, state, callback));
        }

        /// <summary>
        /// Builds fresh credentials for each request from the current Token and UserSecret, typed
        /// as an access-token request; PostFile changes the type only on its own copy.
        /// </summary>
        private OAuthCredentials GetCredentials()
        {
            return new OAuthCredentials
                       {
                           Type = OAuthType.AccessToken,
                           ParameterHandling = OAuthParameterHandling.UrlOrPostParameters,
                           SignatureMethod = OAuthSignatureMethod.HmacSha1,
                           SignatureTreatment = OAuthSignatureTreatment.Escaped,
                           ConsumerKey = apiKey,
                           ConsumerSecret = apiSecret,
                           Token = Token,
                           TokenSecret = UserSecret
                       };
        }

        /// <summary>
        /// Only a case-insensitive "post" maps to POST; every other string, including "PUT" or
        /// "DELETE", becomes GET.
        /// </summary>
        private static WebMethod ToWebMethod(string httpMethod)
        {
            return httpMethod.Equals("post", StringComparison.InvariantCultureIgnoreCase) ? WebMethod.Post : WebMethod.Get;
        }

        protected void DoAsyncRetrieve(string baseUrl, List<string> parameters, string httpMethod, CalmenoStyleRestClientAsyncCallback callback)
        {
            // A "+" in the URL is sent as an encoded space "%20".
            baseUrl = baseUrl.Replace("+", "%20");
            var credentials = GetCredentials();
            // This overload sets the credentials on the client and sends no Path, so baseUrl must
            // hold the full resource address, and no cache options are set.
            var client = new RestClient
                             {
                                 Authority = baseUrl,
                                 Credentials = credentials
                             };
            var request = new RestRequest { Method = ToWebMethod(httpMethod) };
            applyParams(request, parameters);
            client.BeginRequest(request, (req, resp, state) => ResponseCallback(req, resp, state, callback));
        }

        /// <summary>
        /// Each entry has to look like "name=value", split at its first "=", so a value may hold
        /// "=" itself. An entry with no "=" is silently dropped.
        /// </summary>
        private void applyParams(RestRequest request, List<string> parameters)
        {
            // Every request carries oauth_callback=oob ahead of the caller's parameters.
            request.AddParameter("oauth_callback", "oob");
            foreach (var parameter in parameters)
            {
                var parts = parameter.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    request.AddParameter(parts[0], parts[1]);
                }
            }
        }

        protected void DoAsyncRetrieve(string baseUrl, string path, List<string> parameters, string httpMethod, CalmenoStyleRestClientAsyncCallback callback)
        {
            baseUrl = baseUrl.Replace("+", "%20");
            // Backslashes become forward slashes, so a store-style path such as "a\b.txt" is sent
            // as "a/b.txt".
            path = path.Replace("\\", "/").Replace("+", "%20");
            var credentials = GetCredentials();
            // Credentials sit on the client here, whereas DoAsyncRetrieveToFile,
            // DoAsyncRetrieveStream and PostFile put them on the request; cache options use
            // absolute expiration with a ten-second duration.
            var client = new RestClient
                             {
                                 Authority = baseUrl,
                                 Credentials = credentials,
                                 CacheOptions = new CacheOptions
                                                    {
                                                        Mode = CacheMode.AbsoluteExpiration,
                                                        Duration = new TimeSpan(0, 0, 10)
                                                    }
                             };
            var request = new RestRequest
                              {
                                  Path = path,
                                  Method = ToWebMethod(httpMethod)
                              };
            applyParams(request, parameters);
            client.BeginRequest(request, (req, resp, state) => ResponseCallback(req, resp, state, callback));
        }

        /// <summary>
        /// Always calls the callback exactly once from the finally block. An HTTP error status, a
        /// body that is not JSON or a failed request sets the error. When an error is set the
        /// result is null, and statusCode stays NoContent if no response status was read.
        /// </summary>
        protected void ResponseCallback(RestRequest request, RestResponse response, object state, CalmenoStyleRestClientAsyncCallback callback)
        {
            object result = null;
            string content = "";
            DropBoxApiException error = null;
            var statusCode = HttpStatusCode.NoContent;
            try
            {
                // A transport failure becomes the error, and the status code stays NoContent.
                if (response.InnerException != null)
                {
                    error = new DropBoxApiException("Error retrieving response", response.InnerException);
                }
                else
                {
                    // Status is read before parsing and content is assigned after it, so a body
                    // that fails to parse keeps the real status but leaves content empty.
                    statusCode = response.StatusCode;
                    result = JsonSerializer.DeserializeObject(response.Content);
                    content = response.Content;
                    // Any status of 400 or more is an error even when the body parsed; a 404 gives
                    // a DropBoxApiException with the body as message and "NotFound" as the second
                    // argument.
                    if ((int)statusCode >= 400)
                    {
                        error = new DropBoxApiException(content, statusCode.ToString());
                    }
                }
            }
            catch (DropBoxApiException ex)
            {
                error = ex;
            }
            catch (WebException ex)
            {
                // ExceptionFactory.GetGraphException may supply a more specific exception; when it
                // returns null the WebException is wrapped instead.
                error = ExceptionFactory.GetGraphException(ex) ?? new DropBoxApiException("Error retrieving response", ex);
            }
            catch (Exception ex)
            {
                error = new DropBoxApiException("Error While processing response", ex);
            }
            finally
            {
                callback(new CalmenoStyleRestAsyncResult(error == null ? result : null, content, statusCode, error));
            }
        }

        protected void DoAsyncRetrieveURI(string baseUrl, string path, List<string> parameters, string httpMethod, CalmenoStyleRestClientAsyncCallback callback)
        {
            try
            {
                baseUrl = baseUrl.Replace("+", "%20");
                path = path.Replace("\\", "/").Replace("+", "%20");
                var url = baseUrl + (baseUrl.EndsWith("/") ? "" : "/") + (path.StartsWith("/") ? path.Substring(1) : path);
                // No request is sent; the signed URL is handed back as both result and content,
                // with NoContent as the status.
                var signedUrl = OAuthRequestUrl(url, parameters, httpMethod);
                callback(new CalmenoStyleRestAsyncResult(signedUrl, signedUrl, HttpStatusCode.NoContent, null));
            }
            catch (Exception ex)
            {
                // A failure while building or signing the URL, a null argument included, arrives
                // as an error result rather than a thrown exception.
                callback(new CalmenoStyleRestAsyncResult(null, "", HttpStatusCode.NoContent, new DropBoxApiException("Cannot generate URI", ex)));
            }
        }

        protected void DoAsyncRetrieveToFile(string baseUrl, string path, List<string> parameters, string httpMethod, string IsoFilePath, CalmenoStyleRestClientAsyncCallback callback)
        {
            baseUrl = baseUrl.Replace("+", "%20");
            path = path.Replace("\\", "/").Replace("+", "%20");
            var credentials = GetCredentials();
            // No credentials on the client here; they go on the request instead.
            var client = new RestClient
                             {
                                 Authority = baseUrl,
                                 CacheOptions = new CacheOptions
                                                    {
                                                        Mode = CacheMode.AbsoluteExpiration,
                                                        Duration = new TimeSpan(0, 0, 10)
                                                    }
                             };
            var request = new RestRequest
                              {
                                  Path = path,
                                  Method = ToWebMethod(httpMethod),
                                  Credentials = credentials
                              };
            applyParams(request, parameters);
            // IsoFilePath travels as the request's user state, arrives in the lambda as
            // isoFilePath and is forwarded to the handler as its state.
            client.BeginRequest(request,
                                (req, resp, isoFilePath) => ResponseCallbackResultsToIsoFile(req, resp, isoFilePath, callback),
                                IsoFilePath);
        }

        protected void DoAsyncRetrieveStream(string baseUrl, string path, List<string> parameters, string httpMethod, CalmenoStyleRestClientAsyncCallback callback)
        {
            baseUrl = baseUrl.Replace("+", "%20");
            path = path.Replace("\\", "/").Replace("+", "%20");
            var credentials = GetCredentials();
            var client = new RestClient
                             {
                                 Authority = baseUrl,
                                 CacheOptions = new CacheOptions
                                                    {
                                                        Mode = CacheMode.AbsoluteExpiration,
                                                        Duration = new TimeSpan(0, 0, 10)
                                                    }
                             };
            var request = new RestRequest
                              {
                                  Path = path,
                                  Method = ToWebMethod(httpMethod),
                                  Credentials = credentials
                              };
            applyParams(request, parameters);
            // No user state is passed here, and a null or empty state sends
            // ResponseCallbackResultsToIsoFile to its in-memory branch.
            client.BeginRequest(request, (req, resp, state) => ResponseCallbackResultsToIsoFile(req, resp, state, callback));
        }

        /// <summary>
        /// Unlike ResponseCallback, the body is never parsed and a status of 400 or more is not
        /// turned into an error; only a failed request or a failed copy sets the error.
        /// </summary>
        private void ResponseCallbackResultsToIsoFile(RestRequest request, RestResponse response, object state, CalmenoStyleRestClientAsyncCallback callback)
        {
            // A null state counts as an empty path, which selects the in-memory branch.
            var isoFilePath = (string)(state ?? "");
            object result = "";
            string content = "";
            DropBoxApiException error = null;
            var statusCode = HttpStatusCode.NoContent;
            try
            {
                if (response.InnerException != null)
                {
                    throw new DropBoxApiException("Error retrieving response", response.InnerException);
                }
                statusCode = response.StatusCode;
                // The response stream is disposed once copying ends, in either branch.
                using (var responseStream = response.ContentStream)
                {
                    if (!string.IsNullOrEmpty(isoFilePath))
                    {
                        // An existing file at the target is deleted and recreated, so the copy
                        // always starts from an empty file.
                        using (var fileStream = createIsoPathAndFile(isoFilePath))
                        {
                            if (fileStream == null)
                            {
                                throw new IOException("Can not create cached file");
                            }
                            writeResponseToStream(responseStream, fileStream);
                        }
                        // Result and content name the store path of the written file, such as
                        // "dbox\dropbox\x\y.txt", not its contents; it is computed after the file
                        // stream has closed.
                        content = getIsoFilePath(isoFilePath);
                        result = content;
                    }
                    else
                    {
                        byte[] data;
                        // The body is copied into a byte array and wrapped in a new MemoryStream,
                        // so the caller gets a stream at position 0 that outlives the disposed
                        // response stream.
                        using (var memoryStream = new MemoryStream())
                        {
                            writeResponseToStream(responseStream, memoryStream);
                            data = memoryStream.ToArray();
                        }
                        result = new MemoryStream(data);
                    }
                }
            }
            catch (DropBoxApiException ex)
            {
                error = ex;
            }
            catch (WebException ex)
            {
                error = ExceptionFactory.GetGraphException(ex) ?? new DropBoxApiException("Error retrieving response", ex);
            }
            catch (Exception ex)
            {
                error = new DropBoxApiException("Error While processing response", ex);
            }
            finally
            {
                callback(new CalmenoStyleRestAsyncResult(error == null ? result : null, content, statusCode, error));
            }
        }

        protected void PostFile(string baseUrl, string path, Stream file, string fileName, CalmenoStyleRestClientAsyncCallback callback)
        {
            baseUrl = baseUrl.Replace("+", "%20");
            path = path.Replace("\\", "/").Replace("+", "%20");
            var credentials = GetCredentials();
            // Only file uploads use the ProtectedResource type; GetCredentials returns a new
            // object, so other requests keep AccessToken.
            credentials.Type = OAuthType.ProtectedResource;
            var client = new RestClient
                             {
                                 Authority = baseUrl,
                                 CacheOptions = new CacheOptions
                                                    {
                                                        Mode = CacheMode.AbsoluteExpiration,
                                                        Duration = new TimeSpan(0, 0, 10)
                                                    }
                             };
            var request = new RestRequest
                              {
                                  Path = path,
                                  Method = WebMethod.Post,
                                  Credentials = credentials
                              };
            // The stream goes up as a multipart part named "file", and the file name is also sent
            // as a "file" parameter.
            request.AddFile("file", fileName, file);
            request.AddParameter("file", fileName);
            // This handler ignores the body: result is null, content is empty, and the error is
            // set only for a transport failure, so a status of 400 or more arrives with a null
            // error and shows only in the status code.
            client.BeginRequest(request, (req, resp, state) =>
                                             {
                                                 try
                                                 {
                                                     callback(new CalmenoStyleRestAsyncResult(null, "", resp.StatusCode,
                                                                                            resp.InnerException == null ? null : new DropBoxApiException("Error retrieving response", resp.InnerException)));
                                                 }
                                                 catch (Exception ex)
                                                 {
                                                     callback(new CalmenoStyleRestAsyncResult(null, "", HttpStatusCode.BadRequest,
                                                                                            new DropBoxApiException("Error While processing response", ex)));
                                                 }
                                             });
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0; neither stream is flushed, repositioned
        /// or closed here.
        /// </summary>
        private static void writeResponseToStream(Stream responseStream, Stream createdFile)
        {
            var buffer = new byte[4096];
            var read = responseStream.Read(buffer, 0, buffer.Length);
            while (read > 0)
            {
                createdFile.Write(buffer, 0, read);
                read = responseStream.Read(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Works on the store path from getIsoFilePath: for "dbox\dropbox\x\y.txt" the loop checks
        /// "dbox", "dbox\dropbox" and "dbox\dropbox\x" in turn and creates any that are missing,
        /// skipping the last part, which is the file name.
        /// </summary>
        private Stream createIsoPathAndFile(string filePath)
        {
            var fullPath = getIsoFilePath(filePath);
            var parts = fullPath.Split(new[] { '\\' });
            var currentPath = "";
            for (int i = 0; i < parts.Length - 1; i++)
            {
                currentPath = currentPath + (currentPath.Length > 0 ? "\\" : "") + parts[i];
                var dirInfo = new PSDirectoryInfo(currentPath);
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }
            }

            var fileInfo = new PSFileInfo(fullPath);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }
            return fileInfo.Create();
        }

        /// <summary>
        /// The store path of the local copy kept for a cache key: "/dropbox/x/y.txt" gives
        /// "dbox\dropbox\x\y.txt".
        /// </summary>
        protected static string getIsoFilePath(string filePath)
        {
            // Collapsing doubled backslashes handles a leading slash: "/dropbox" becomes
            // "dbox\/dropbox", then "dbox\\dropbox", then "dbox\dropbox".
            return ("dbox\\" + filePath).Replace("/", "\\").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Draws four bytes from a cryptographic generator and reduces the unsigned value modulo
        /// 9876599 before adding 123400, so the nonce lies between 123400 and 9999998 and always
        /// has six or seven digits.
        /// </summary>
        public static string nonce()
        {
            var bytes = new byte[4];
            new RNGCryptoServiceProvider().GetBytes(bytes);
            var value = 123400 + (int)(BitConverter.ToUInt32(bytes, 0) % (uint)(9999999 - 123400));
            return value.ToString();
        }

        /// <summary>
        /// The OAuth fields and the signature are added to userParameters itself, so the caller's
        /// list still holds them after the call.
        /// </summary>
        public string OAuthRequestUrl(string url, List<string> userParameters, string mode = "GET")
        {
            url = url.Replace("+", "%20");
            userParameters.Add("oauth_consumer_key=" + HttpUtility.UrlEncode(apiKey));
            userParameters.Add("oauth_nonce=" + HttpUtility.UrlEncode(nonce()));
            userParameters.Add("oauth_signature_method=HMAC-SHA1");
            userParameters.Add("oauth_version=1.0");
            userParameters.Add("oauth_callback=oob");
            userParameters.Add("oauth_timestamp=" + HttpUtility.UrlEncode(timestamp()));
            if (HaveToken)
            {
                // The token goes in as stored, without URL encoding.
                userParameters.Add("oauth_token=" + Token);
            }
            // Whole "name=value" strings are sorted to give the parameter order of the signature
            // base; the signature is appended only after sorting.
            userParameters.Sort();

            var parameterString = string.Join("&", userParameters.ToArray());
            var signatureBase = mode + "&" +
                                HttpUtility.UrlEncode(url).Replace("%2f", "%2F").Replace("%3a", "%3A").Replace("%3d", "%3D") +
                                "&" +
                                HttpUtility.UrlEncode(parameterString).Replace("%2f", "%2F").Replace("%3a", "%3A").Replace("%3d", "%3D");

            // The signing key is "consumerSecret&tokenSecret". With no user secret it is the
            // consumer secret and the "&" alone.
            var key = Encoding.UTF8.GetBytes(apiSecret + "&");
            if (HaveUserSecret)
            {
                // Reads the userSecret field directly; HaveUserSecret has just gone through the
                // UserSecret getter, which loaded the field from settings if it was empty.
                key = Encoding.UTF8.GetBytes(apiSecret + "&" + userSecret);
            }

            var hmac = new HMACSHA1(key);
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureBase));
            // Base64 can contain "+", "/" and "=", so the signature is URL-encoded before it joins
            // the query.
            var signature = HttpUtility.UrlEncode(Convert.ToBase64String(hash));
            userParameters.Add("oauth_signature=" + signature);
            // The query repeats the sorted parameters as given, with oauth_signature last.
            return url + "?" + string.Join("&", userParameters.ToArray());
        }

        public static string timestamp()
        {
            // Seconds since the Unix epoch in UTC, rounded by Convert.ToInt64 to the nearest whole
            // second.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }
    }
}
