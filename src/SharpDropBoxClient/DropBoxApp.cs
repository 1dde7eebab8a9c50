/*
 * Wraps the Dropbox version 0 REST endpoints: sign-in, account info and creation, folder listings,
 * file download, thumbnails, upload, and copy, move, delete and create-folder. Listings are stored
 * in a metadata cache as JSON plus a hash. The next listing for the same key sends that hash so
 * the server can answer NotModified, and the cached listing is then returned. Paths go through
 * cleanPath and are combined with the current DropBoxArea to form cache keys and local store
 * paths. Copy, move and create-folder mirror their results into the local store and the cache.
 * Calls that need the network check a connectivity flag kept current by the network detector;
 * offline, they throw synchronously, except listings, which fall back to the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.IO.IsolatedStorage;
using System.Web;
using System.Windows;
using SharpDropBoxClient.db;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;


namespace SharpDropBoxClient
{
    /// <summary>
    /// Implements INotifyPropertyChanged so bound views learn about IsConnected changes reported by
    /// the network detector.
    /// </summary>
    public class DropBoxApp : CalmenoStyleRestClientApiWithSignedOAuthUsingAppTokensAndUserTokens, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The member names are sent as-is through ToString in the "size=" query parameter, so
        /// renaming a member changes the request.
        /// </summary>
        public enum ThumbnailSize
        {
            ///<summary>
            /// small = 32×32
            ///</summary>
            small,
            ///<summary>
            /// medium = 64×64
            ///</summary>
            medium,
            ///<summary>
            /// large = 640×480
            ///</summary>
            large
        };

        /// <summary>
        /// The member name is sent through ToString in the "format=" query parameter, e.g.
        /// "format=PNG".
        /// </summary>
        public enum ThumbnailFormat
        {
            ///<summary>
            ///JPEG format
            ///</summary>
            JPEG,
            ///<summary>
            /// PNG format
            ///</summary>
            PNG
        };

        /// <summary>
        /// Metadata, account and fileops calls use this host; file downloads, thumbnails and
        /// uploads use APISUBDOMAINBASEURL.
        /// </summary>
        public static string APIBASEURL = "https://api.dropbox.com/0";
        public static string APISUBDOMAINBASEURL = "https://api-content.dropbox.com/0";

        /// <summary>
        /// Each command is appended to one of the two base URLs, e.g. APIBASEURL + LISTCOMMAND
        /// gives ".../0/metadata".
        /// </summary>
        protected const string TOKENCOMMAND = "/token";
        protected const string ACCOUNTINFOCOMMAND = "/account/info";
        protected const string ACCOUNTCOMMAND = "/account";

        protected const string FILESCOMMAND = "/files";
        protected const string LISTCOMMAND = "/metadata";
        protected const string THUMBNAILSCOMMAND = "/thumbnails";

        protected const string COPYCOMMAND = "/fileops/copy";
        protected const string MAKEDIRCOMMAND = "/fileops/create_folder";
        protected const string DELETECOMMAND = "/fileops/delete";
        protected const string MOVECOMMAND = "/fileops/move";

        /// <summary>
        /// The metadata cache, keyed by strings from getDbPathFromAreaAndPath; entries hold the
        /// listing JSON and its hash.
        /// </summary>
        private ISterlingDbCache db;
        private NetworkDetection.INetworkDetector netDetector;

        /// <summary>
        /// Creates a new SterlingDbCache and, through the next overload, uses the shared
        /// NetworkDetector.Instance.
        /// </summary>
        public DropBoxApp(string apiKey, string apiSecret)
            : this(apiKey, apiSecret, new SterlingDbCache())
        {
        }

        public DropBoxApp(string apiKey, string apiSecret,ISterlingDbCache db) 
            :this(apiKey,apiSecret,db,NetworkDetection.NetworkDetector.Instance)
        {
        }

        public DropBoxApp(string apiKey, string apiSecret, NetworkDetection.NetworkDetector netDetector)
            :this(apiKey,apiSecret,new SterlingDbCache(),netDetector)
        { }

        /// <summary>
        /// Every other constructor ends here. The credentials go into inherited fields, and
        /// subscribing to OnNetworkChanged is what keeps networkIsConnected current.
        /// </summary>
        public DropBoxApp(string apiKey, string apiSecret, ISterlingDbCache db, NetworkDetection.INetworkDetector netDetector)
        {
            this.apiSecret = apiSecret;
            this.apiKey = apiKey;
            this.db = db;
            this.netDetector = netDetector;
            netDetector.OnNetworkChanged += new EventHandler<NetworkDetection.NetworkAvailableEventArgs>(netDetector_OnNetworkChanged);
        }

        /// <summary>
        /// Starts true, so calls are attempted before the detector has reported any change.
        /// </summary>
        bool networkIsConnected = true;

        public bool IsConnected
        {
            get
            {
                return networkIsConnected;
            }
        }

        /// <summary>
        /// Stores the detector's online state first, then notifies listeners, so handlers that read
        /// IsConnected see the new value.
        /// </summary>
        void netDetector_OnNetworkChanged(object sender, NetworkDetection.NetworkAvailableEventArgs e)
        {
            networkIsConnected = e.IsOnline;
            RaisePropertyChanged("IsConnected");
        }

        public DropBoxAreas DropBoxArea { get; set; }

        /// <summary>
        /// Returns a slash plus the enum member name of DropBoxArea. It serves as the URL segment
        /// for file calls and as the area part of cache keys; fileops strip the slash to send it as
        /// "root=".
        /// </summary>
        private string getDropboxSubDir()
        {
            return "/" + DropBoxArea.ToString();
        }



        /// <summary>
        /// True when either the user secret or the token is missing. A successful
        /// LoginAndGetAuthCredentials sets both from the response.
        /// </summary>
        public bool NeedAuthInfo
        {
            get
            {
                return (!HaveUserSecret || !HaveToken);
            }
        }

        #region Core Methods


        /// <summary>
        /// Gets the authentication credentials for the dropbox account provided
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="completeCallback"></param>
        public void LoginAndGetAuthCredentials(
            string userName,
            string password,
            Action<bool, Exception> completeCallback
            )
        {
            // When offline, this throws to the caller instead of invoking completeCallback.
            if (networkIsConnected)
            {
                DBXxAuth(APIBASEURL, TOKENCOMMAND, userName, password, result =>
                {

                    // Status codes are checked before result.Error, so a 400 or 401 is reported as
                    // a DropBoxApiException whether or not Error is also set.
                    if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        completeCallback(
                            false,
                            new DropBoxApiException(
                                "Need Mobile Permission",
                                "APP PERMISSION"));

                    }
                    else if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // Clears the stored token and secret before reporting, so a 401 leaves the
                        // app needing a fresh login.
                        this.Token = "";
                        this.UserSecret = "";

                        completeCallback(
                            false,
                            new DropBoxApiException(
                                "Need To Re-Login;Stored Credentials have been cleared",
                                "RE-AUTH"));

                    }
                    else if (result.Error != null)
                    {
                        completeCallback(false, result.Error);
                    }
                    else
                    {
                        // Only the keys present update Token and UserSecret; a missing key keeps
                        // the previous value, and success is still reported.
                        IDictionary<string, object> resultvalue = (IDictionary<string, object>)result.Result;
                        if (resultvalue.ContainsKey("token"))
                            Token = (string)resultvalue["token"];
                        if (resultvalue.ContainsKey("secret"))
                            UserSecret = (string)resultvalue["secret"];

                        completeCallback(true, null);
                    }
                });
            }
            else
                throw new DropboxNetworkNotAvailable();
        }

        /// <summary>
        /// Returns the parsed response as a dictionary. The result is not cached, and offline calls
        /// throw.
        /// </summary>
        public void GetAccountInfo(Action<IDictionary<string, object>, Exception> callback)
        {
            if (networkIsConnected)
            {
                this.DoAsyncRetrieve(APIBASEURL + ACCOUNTINFOCOMMAND, "", new List<string>(), "GET", result =>
                {
                    if (result.Error != null)
                        callback(null, result.Error);
                    else
                        callback((IDictionary<string, object>)result.Result, null);

                });
            }
            else
                throw new DropboxNetworkNotAvailable();
        }

        /// <summary>
        /// Clears Token and userSecret before the network check, so even an offline call that
        /// throws has already dropped the stored credentials.
        /// </summary>
        public void CreateAccount(string email, string pwd, string firstName, string lastName, Action<string, Exception> callback)
        {
            this.Token = "";
            this.userSecret = "";
            if (networkIsConnected)
            {
                // The form values are joined as "name=value" strings. On success, the callback
                // receives the raw response text rather than parsed data.
                this.DoAsyncRetrieve(APIBASEURL + ACCOUNTCOMMAND,
                       "",
                       (new string[] {
                            "email=" + email,
                            "first_name=" + firstName,
                            "last_name="+lastName,
                            "password="+pwd
                        }).ToList<string>(),
                       "POST",
                       result =>
                       {
                           if (result.Error != null)
                               callback(null, result.Error);
                           else
                               callback(result.Content, null);
                       });
            }
            else
                throw new DropboxNetworkNotAvailable();
        }

        /// <summary>
        /// The parms list is changed in place: when a cached hash exists, "hash=..." is appended. A
        /// list reused across calls keeps that entry.
        /// </summary>
        public void ListDirContexts(string path, List<string> parms, Action<MetadataCallResult> callback)
        {
            string area = "";
            // path is replaced by its cleaned form through ref; that cleaned path labels every
            // MetadataCallResult and is the path sent to the server.
            var dbPath = GetDbPathAndCleansePath(ref path, out area);

            var cachedValue = db.getMetaDataEntry(dbPath);
            // With no cache entry, a placeholder with no JSON stands in, so the later JSON checks
            // treat the folder as uncached. The placeholder itself is never saved.
            if (cachedValue == null)
            {
                cachedValue = new MetaDataEntry() { Path = path };
            }
            else if (!string.IsNullOrEmpty(cachedValue.Hash))
            {
                //only retrieve if its not in cache
                parms.Add("hash=" + cachedValue.Hash);
            }
            // Offline, the cached listing is returned if one exists; otherwise the call throws
            // synchronously.
            if (networkIsConnected)
            {
                this.DoAsyncRetrieve(APIBASEURL + LISTCOMMAND + area,
                path,
                parms,
                "GET",
                result =>
                {
                    // Either a NotModified status or an empty body while a listing is cached counts as
                    // "unchanged", and the listing stored in the cache is returned with Cached set to
                    // true.
                    if (result.StatusCode == System.Net.HttpStatusCode.NotModified || (string.IsNullOrEmpty(result.Content) && !string.IsNullOrEmpty(cachedValue.JSON)))
                    {
                        //no change in remote data
                        useCachedVersion(path, callback, cachedValue);
                    }
                    else if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        //no permission for this operation
                        callback(new MetadataCallResult(path, false, null, null, new DropBoxApiException(
                        "This app does not have the necessary permissions to do this.",
                        "APP PERMISSIONS")));
                    }
                    else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        //file or directory not found
                        callback(
                            new MetadataCallResult(path,
                                false, null, null, new FileNotFoundException()));
                    }
                    else if (result.StatusCode == System.Net.HttpStatusCode.NotAcceptable)
                    {
                        //Error message for too large of a directory
                        callback(
                            new MetadataCallResult(
                            path,
                            false,
                            null,
                            null,
                            new IOException("Too many files to return")
                            ));

                    }
                    else if (result.Error != null)
                    {
                        //some other problem
                        callback(
                            new MetadataCallResult(
                            path,
                            false,
                            null,
                            null,
                            result.Error
                            )
                            );

                    }
                    else
                    {
                        // The result is serialized to a JSON string, which is both stored in the
                        // cache and parsed back into a plain dictionary for DBoxListing.
                        var json = JsonSerializer.SerializeObject((JsonObject)result.Result);
                        var contexts = (IDictionary<string, Object>)JsonSerializer.DeserializeObject(json);

                        var listing = DBoxListing.FromDictionary(contexts);

                        // Stale local copies are removed only when there was an earlier listing to
                        // compare with the new one.
                        if (!string.IsNullOrEmpty(cachedValue.JSON))
                            CleanupCachedFiles(listing, cachedValue);


                        // The entry is replaced under the same key. A null hash is stored as "",
                        // which IsNullOrEmpty treats as absent, so the next call sends no hash.
                        db.SaveMetaDataEntry(
                            new MetaDataEntry()
                            {
                                Path = dbPath,
                                JSON = json,
                                Hash = listing.Hash ?? ""
                            });

                        // Cached is false here, marking data fresh from the server.
                        callback(
                            new MetadataCallResult(
                                path,
                                false,
                                (IDictionary<string, object>)result.Result,
                                listing,
                                null)
                                );
                    }
                });

            }
            else if (!string.IsNullOrEmpty(cachedValue.JSON))
            {
                //return cached value
                useCachedVersion(path, callback, cachedValue);

            }
            else
            {
                // Thrown to the caller synchronously, not delivered through the callback.
                throw new DropboxNetworkNotAvailableAndNoCacheValueAvailable();
            }
        }

        /// <summary>
        /// Compares the earlier cached listing with the new one by name, ignoring case. Local
        /// copies of files, and whole local folders, whose names no longer appear are deleted. For
        /// example, old "a.txt" and "Docs" against new "A.TXT" keeps a.txt and deletes the Docs
        /// folder.
        /// </summary>
        private void CleanupCachedFiles(DBoxListing listingNew, MetaDataEntry cachedValue)
        {
            var dataold = (IDictionary<string, Object>)JsonSerializer.DeserializeObject(cachedValue.JSON);

            var listOld = DBoxListing.FromDictionary(dataold);

            if (listOld == null || listOld.Contents == null)
                return;
            foreach (var item in listOld.Contents)
            {
                if (!item.IsDirectory)
                {
                    //make sure the file exists, if not, delete it from cache
                    if (listingNew.Contents.Where(di => (di.Name ?? "").Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)).Count() == 0)
                    {
                        try
                        {
                            // The local copy sits at the store path derived from the item's full
                            // path, the same path GetFile downloads to. Failures, such as a file
                            // never downloaded, are ignored.
                            PSFile.Delete(getLocalPath(item.FullPath));
                        }
                        catch (Exception)
                        { }     // doesn't exist
                    }
                }
                else
                {
                    //make sure the dir exists, if not, delete it (and all files) from cache
                    if (listingNew != null && listingNew.Contents != null
                        && listingNew.Contents.Where(di => di.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)).Count() == 0)
                    {
                        DeleteLocalFolder(new PSDirectoryInfo(getLocalPath(item.FullPath)));

                    }
                }
            }
        }

        /// <summary>
        /// Deletes depth-first: the files, then each subfolder recursively, then the emptied folder
        /// itself. Any single failed delete is ignored and the walk continues.
        /// </summary>
        private void DeleteLocalFolder(PSDirectoryInfo dir)
        {
            if (dir.Exists)
            {
                foreach (var f in dir.GetFiles())
                {
                    try
                    {
                        f.Delete();
                    }
                    catch (Exception)
                    { }     // doesn't exist
                }

                foreach (var d in dir.GetDirectories())
                {
                    DeleteLocalFolder((PSDirectoryInfo)d);
                }

                //now that we have folder empty, delete it
                try
                {
                    dir.Delete();
                }
                catch (Exception)
                { }     // doesn't exist
            }
        }

        /// <summary>
        /// Gets the last results for a directory listing request
        /// Useful for refreshing a browse dialog without reverting to the http service
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IDictionary<string,Object> GetLastDirInfoResults(string path)
        {
            string area = "";
            var dbPath = GetDbPathAndCleansePath(ref path, out area);

            var cachedValue = db.getMetaDataEntry(dbPath);
            if (cachedValue == null)
            {
                cachedValue = new MetaDataEntry() { Path = path };
            }

            return (IDictionary<string, Object>)JsonSerializer.DeserializeObject(cachedValue.JSON);

         }

        /// <summary>
        /// Gets the last results for a directory listing request
        /// Useful for refreshing a browse dialog without reverting to the http service
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public DBoxListing GetLastListingResults(string path)
        {
          // Builds a DBoxListing from the cached dictionary that GetLastDirInfoResults returns.
          return  DBoxListing.FromDictionary(GetLastDirInfoResults(path));
         
                
        }

        /// <summary>
        /// Rebuilds both the raw dictionary and the DBoxListing from the stored JSON and marks the
        /// result as Cached.
        /// </summary>
        private static void useCachedVersion(string path, Action<MetadataCallResult> callback, MetaDataEntry cachedValue)
        {
            var dataold = (IDictionary<string, Object>)JsonSerializer.DeserializeObject(cachedValue.JSON);

            callback(new MetadataCallResult(path, true, dataold, DBoxListing.FromDictionary(dataold), null));
        }


        /// <summary>
        /// First runs ListDirContexts on the file's own path. When that answer is cached
        /// (NotModified, or offline with a stored entry), it returns the local store path without
        /// downloading. Otherwise it downloads to that same store path.
        /// </summary>
        public void GetFile(string path, Action<string, Exception> callback)
        {
            var area = getDropboxSubDir();
            // ListDirContexts receives the already encoded path; it decodes before cleaning again,
            // so segments are not encoded twice.
            path = cleanPath(path);

            var dbPath = db.getDbPathFromAreaAndPath(area, path);

            ListDirContexts(path, new List<string>(), (MetadataCallResult dirInfo) =>
            {
                if (dirInfo.Error != null)
                {
                    callback("", dirInfo.Error);
                }
                else if (dirInfo.Cached)
                {
                    // Returns the store path without checking that a downloaded copy is there.
                    callback(getIsoFilePath(dbPath), null);
                }
                else
                {
                    if (networkIsConnected)
                    {

                        // cleanPath never returns a leading slash and an area never ends in one,
                        // so a slash is inserted. Area "/X" with path "docs/a.txt" gives
                        // "/X/docs/a.txt".
                        DoAsyncRetrieveToFile(
                        APISUBDOMAINBASEURL + FILESCOMMAND,
                        area + (path.StartsWith("/") || area.EndsWith("/") ? "" : "/") + path,
                        new List<string>(),
                        "GET",
                        dbPath,
                        result =>
                        {
                            if (result.Error != null)
                                callback("", result.Error);
                            else
                                callback((string)result.Result, null);
                        });
                    }
                    else
                    {
                        throw new DropboxNetworkNotAvailableAndNoCacheValueAvailable();
                    }
                }
            });
        }

        /// <summary>
        /// Has no network check and no cache step; the callback gets the string result of
        /// DoAsyncRetrieveURI.
        /// </summary>
        public void GetFileURI(string path, Action<string, Exception> callback)
        {
            var area = getDropboxSubDir();
            path = cleanPath(path);

            DoAsyncRetrieveURI(
            APISUBDOMAINBASEURL + FILESCOMMAND,
            area + (path.StartsWith("/") || area.EndsWith("/") ? "" : "/") + path,
            new List<string>(),
            "GET",
            result =>
            {
                if (result.Error != null)
                    callback("", result.Error);
                else
                    callback((string)result.Result, null);
            });
        }

        /// <summary>
        /// Uses small JPEG thumbnails; the next two overloads fill in whichever of size or format
        /// is not given.
        /// </summary>
        public void GetThumbbnail(string path, Action<Stream, Exception> callback)
        {
            GetThumbbnail(path,ThumbnailSize.small,ThumbnailFormat.JPEG, callback);

        }

        public void GetThumbbnail(string path, ThumbnailSize size, Action<Stream, Exception> callback)
        {
            GetThumbbnail(path, size, ThumbnailFormat.JPEG, callback);
        }

        public void GetThumbbnail(string path, ThumbnailFormat format, Action<Stream, Exception> callback)
        {
            GetThumbbnail(path,ThumbnailSize.small,format, callback);
        }

        /// <summary>
        /// Thumbnails are fetched every time and never cached. Offline calls throw synchronously.
        /// </summary>
        public void GetThumbbnail(string path, ThumbnailSize size, ThumbnailFormat format, Action<Stream, Exception> callback)
        {
            var area = getDropboxSubDir();
            path = cleanPath(path);

            
            var dbPath = db.getDbPathFromAreaAndPath(area, path);


            if (networkIsConnected)
            {

                // Sends the enum names as query values, e.g. "size=medium" and "format=JPEG".
                this.DoAsyncRetrieveStream(
                    APISUBDOMAINBASEURL + THUMBNAILSCOMMAND,
                    area + (path.StartsWith("/") || area.EndsWith("/") ? "" : "/") + path,
                    (new string[] { "size=" + size.ToString(), "format=" + format.ToString() }).ToList(),
                    "GET",
                    result =>
                    {
                        // Here result.Error is checked before the status codes, so a set Error
                        // wins over the specific 404, 415 and 500 messages.
                        if (result.Error != null)
                            callback(null, result.Error);
                        else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                            callback(null, new Exception("Can not create thumbnail for file"));
                        else if (result.StatusCode == System.Net.HttpStatusCode.UnsupportedMediaType)
                            callback(null, new Exception("Source Image is Invalid"));
                        else if (result.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            callback(null, new Exception("System Error"));
                        else
                            callback((Stream)result.Result, null);
                    });
            }
            else
                throw new DropboxNetworkNotAvailableAndNoCacheValueAvailable();

        }

        /// <summary>
        /// The upload goes to the string the cache derives from the area and the cleaned folder
        /// path. Neither the cache nor the local store is updated afterwards.
        /// </summary>
        public void UploadFile(string dirPath, string fileName, Stream file, Action<Exception> callback)
        {

            var area = getDropboxSubDir();

            dirPath = cleanPath(dirPath);
            var psPath = db.getDbPathFromAreaAndPath(area, dirPath);

            if (networkIsConnected)
            {
                PostFile(
                    APISUBDOMAINBASEURL + FILESCOMMAND,
                    psPath,
                    file,
                    fileName,
                    result =>
                    {

                        // Error is checked first; the 400, 404 and 411 codes are mapped only when
                        // no Error is set.
                        if (result.Error != null)
                            callback(result.Error);
                        else if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            callback(new InvalidOperationException("Not allowed"));
                        else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                            callback(new DirectoryNotFoundException());
                        else if (result.StatusCode == System.Net.HttpStatusCode.LengthRequired)
                            callback(new IOException("Chunked Encoding Not Supported"));
                        else
                            callback(null);
                    });
            }
            else
                throw new DropboxNetworkNotAvailable();
        }

        public void DeletePathOrFile(string path, Action<Exception> callback)
        {

            // The area without its slash is sent as the "root" value, e.g. "/X" becomes "X".
            var area = getDropboxSubDir().Replace("/", "");
            path = cleanPath(path);

            // The cache key uses the area with its slash, matching the keys written by the listing
            // and fileops calls.
            var dbPath = db.getDbPathFromAreaAndPath(getDropboxSubDir(), path);

            if (networkIsConnected)
            {

                this.DoAsyncRetrieve(
                    APIBASEURL + DELETECOMMAND,
                    "",
                    new List<string>(new string[] { "path=" + path, "root=" + area }),
                    "POST",
                    result =>
                    {

                        if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        {
                            callback(new FileNotFoundException("Root Path Not Found"));
                        }
                        else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            callback(new FileNotFoundException());
                        }
                        else if (result.Error != null)
                        {
                            callback(result.Error);
                        }
                        else
                        {
                            // Only the metadata entry at this exact key is removed. Local stored
                            // files and entries for children stay. Cache failures are ignored
                            // after the remote delete succeeds.
                            try
                            {
                                MetaDataEntry mde = db.getMetaDataEntry(dbPath);
                                if (mde != null)
                                    db.DeleteMetaDataEntry(mde);
                            }
                            catch (Exception)
                            { }

                            callback(null);
                        }

                    });
            }
            else
                throw new DropboxNetworkNotAvailable();
        }

        /// <summary>
        /// After the server copies, the local stored file is copied too if the source has a cache
        /// entry and the result is not a folder. The destination's metadata is saved either way.
        /// </summary>
        public void CopyPathOrFile(string srcPath, string destPath, Action<MetadataCallResult> callback)
        {

            var area = getDropboxSubDir().Replace("/", "");
            srcPath = cleanPath(srcPath);
            destPath = cleanPath(destPath);

            var dbsrcPath = db.getDbPathFromAreaAndPath(getDropboxSubDir(), srcPath);
            var dbPath = db.getDbPathFromAreaAndPath(getDropboxSubDir(), destPath);

            if (networkIsConnected)
            {
                this.DoAsyncRetrieve(
                    APIBASEURL + COPYCOMMAND,
                    "",
                    new List<string>(new string[] { "from_path=" + srcPath, "to_path=" + destPath, "root=" + area }),
                    "POST",
                    result =>
                    {

                        if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        {
                            callback(new MetadataCallResult(destPath,false, null, null,
                                new FileNotFoundException("Root Path Not Found")));
                        }
                        else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            callback(new MetadataCallResult(destPath, false, null, null,
                                new FileNotFoundException()));
                        }
                        else if (result.Error != null)
                        {
                            callback(new MetadataCallResult(destPath, false, null, null,
                                result.Error));
                        }
                        else
                        {
                            // The JSON describes the new item, and its FullPath sets the local
                            // destination path.
                            var json = JsonSerializer.SerializeObject((JsonObject)result.Result);
                            var listing = DBoxListing.FromDictionary(
                                (IDictionary<string, Object>)JsonSerializer.DeserializeObject(json));

                            //do copy in isolated storage
                            var mde = db.getMetaDataEntry(dbsrcPath);
                            if (mde != null)
                            {
                                try
                                {
                                    var path = getIsoFilePath(mde.Path);
                                    var dest = getLocalPath(listing.FullPath);

                                    // Folders are not copied locally; only their metadata entry is
                                    // saved below.
                                    if (!listing.IsDirectory)
                                        //Copy File
                                        PSFile.Copy(path, dest);
                                }
                                catch (Exception)
                                {
                                }

                            }

                            // Saved under the destination key even when the local copy failed or
                            // the source had no cache entry.
                            db.SaveMetaDataEntry(
                                new MetaDataEntry()
                                {
                                    Path = dbPath,
                                    JSON = json,
                                    Hash = listing.Hash ?? ""
                                });

                            callback(new MetadataCallResult(destPath, false, (IDictionary<string, object>)result.Result,
                                listing,               
                                null));
                        }
                    });

            }
            else
                throw new DropboxNetworkNotAvailable();

        }

        /// <summary>
        /// Like the copy, except that when the source has a cache entry, the local file or folder
        /// is moved, the source entry is removed and the destination entry saved. Without a source
        /// entry, the cache is left unchanged.
        /// </summary>
        public void MovePathOrFile(string srcPath, string destPath, Action<MetadataCallResult> callback)
        {

            var area = getDropboxSubDir().Replace("/", "");
            srcPath = cleanPath(srcPath);
            destPath = cleanPath(destPath);

            var dbsrcPath = db.getDbPathFromAreaAndPath(getDropboxSubDir(), srcPath);
            var dbPath = db.getDbPathFromAreaAndPath(getDropboxSubDir(), destPath);

            if (networkIsConnected)
            {
                this.DoAsyncRetrieve(
                    APIBASEURL + MOVECOMMAND,
                    "",
                    new List<string>(new string[] { "from_path=" + srcPath, "to_path=" + destPath, "root=" + area }),
                    "POST",
                    result =>
                    {
                        if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        {
                            callback(new MetadataCallResult(destPath, false, null, null,
                                new FileNotFoundException("Root Path Not Found")));
                        }
                        else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            callback(new MetadataCallResult(destPath, false, null, null, 
                                new FileNotFoundException()));
                        }
                        else if (result.Error != null)
                        {
                            callback(new MetadataCallResult(destPath, false, null, null,result.Error));
                        }
                        else
                        {
                            var json = JsonSerializer.SerializeObject((JsonObject)result.Result);
                            var listing = DBoxListing.FromDictionary((IDictionary<string, Object>)JsonSerializer.DeserializeObject(json));


                            //do move in isolated storage
                            var mde = db.getMetaDataEntry(dbsrcPath);
                            if (mde != null)
                            {
                                try
                                {
                                    var path = getIsoFilePath(mde.Path);
                                    var dest = getLocalPath(listing.FullPath);

                                    if (!listing.IsDirectory)
                                        //Move File
                                        PSFile.Move(path, dest);
                                    else
                                        //Move Folder
                                        PSDirectory.Move(path, dest);
                                }
                                catch (Exception)
                                {
                                }

                                // Runs even if the local move failed, since failures above are
                                // ignored.
                                db.DeleteMetaDataEntry(mde);

                                db.SaveMetaDataEntry(
                                    new MetaDataEntry() { Path = dbPath, JSON = json, Hash = listing.Hash ?? "" });
                            }

                            callback(
                                new MetadataCallResult(destPath, false,
                                (IDictionary<string, object>)result.Result,
                                listing,
                                    null));
                        }
                    });
            }
            else
                throw new DropboxNetworkNotAvailable();
        }

        /// <summary>
        /// After the server creates the folder, the matching local store folder is created and its
        /// metadata saved. A failed local create is ignored.
        /// </summary>
        public void CreateDirectory(string path, Action<MetadataCallResult> callback)
        {

            var area = getDropboxSubDir().Replace("/", "");
            path = cleanPath(path);

            var dbPath = db.getDbPathFromAreaAndPath(getDropboxSubDir(), path);

            if (networkIsConnected)
            {

                this.DoAsyncRetrieve(
                    APIBASEURL + MAKEDIRCOMMAND,
                    "",
                    new List<string>(new string[] { "path=" + path, "root=" + area }),
                    "POST",
                    result =>
                        {
                            if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                callback(new MetadataCallResult(path, false, null, null, 
                                    new FileNotFoundException("Root Path Not Found")));
                            }
                            else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                callback(new MetadataCallResult(path,false, null, null,
                                new FileNotFoundException()));
                            }
                            else if (result.Error != null)
                            {
                                callback(new MetadataCallResult(path, false, null, null,
                                    result.Error));
                            }
                            else
                            {
                                var json = JsonSerializer.SerializeObject((JsonObject)result.Result);
                                var listing = DBoxListing.FromDictionary((IDictionary<string, object>)
                                    JsonSerializer.DeserializeObject(json));

                                try
                                {
                                    PSDirectory.CreateDirectory(getLocalPath(listing.FullPath));
                                }
                                catch (Exception)
                                {
                                }

                                db.SaveMetaDataEntry(
                                    new MetaDataEntry()
                                    {
                                        Path = dbPath,
                                        JSON = json,
                                        Hash = listing.Hash ?? ""
                                    });

                                callback(new MetadataCallResult(path, false,
                                    (IDictionary<string, object>)result.Result, listing, null));
                            }

                        });

            }
            else
                throw new DropboxNetworkNotAvailable();
        }

        /// <summary>
        /// The store path where the local copy of a remote item is kept, as GetFile downloads it.
        /// </summary>
        private string getLocalPath(string remotePath)
        {
            // Cleans the remote path, turns it into a cache key for the current area, then maps
            // that key to a store path, the same chain GetFile uses.
            return getIsoFilePath(db.getDbPathFromAreaAndPath(getDropboxSubDir(), cleanPath(remotePath)));
        }

        /// <summary>
        /// Splits on slashes after turning backslashes into slashes, drops empty segments and
        /// URL-encodes each segment. For example, "\My Docs\a+b.txt" becomes "My%20Docs/a%2bb.txt".
        /// A null or empty input returns "".
        /// </summary>
        protected string cleanPath(string path)
        {
            path = (path ?? "").Replace("\\", "/");
            path = path.StartsWith("/") ? path : "/" + path;
            StringBuilder sb = new StringBuilder();
            var srcPathParts = path.Split('/');
            foreach (var part in srcPathParts)
            {
                if (!string.IsNullOrEmpty(part))
                {
                    sb.Append("/" + HttpUtility.UrlEncode(part));
                }
            }

            // UrlEncode turns spaces into '+' and a literal '+' into "%2b" first, so this replace
            // only turns encoded spaces into "%20".
            var ret = sb.ToString().Replace("+", "%20");

            // Each segment was prefixed with a slash, so a non-empty result always starts with
            // one; removing it means cleaned paths have no leading slash.
            if (ret.StartsWith("/"))
                return ret.Substring(1);
            else
                return ret;
        }

        private string GetDbPathAndCleansePath(ref string path, out string area)
        {
            // Recorded before cleaning because cleanPath drops trailing slashes. It is added back
            // to the key, so "docs/" and "docs" are separate cache entries.
            var trailingSlash = path.EndsWith("/") || path.EndsWith("\\");
            // Decoding first means a path that arrives already encoded is not encoded twice:
            // "a%20b" becomes "a b" and then "a%20b" again, not "a%2520b". A '+' stays a plus.
            path = Uri.UnescapeDataString(path);

            area = getDropboxSubDir();
            path = cleanPath(path);

            var dbPath = db.getDbPathFromAreaAndPath(area, path);
            dbPath += (trailingSlash && !dbPath.EndsWith("/")) ? "/" : "";
            return dbPath;
        }

        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Ignores the old value, the new value and the broadcast flag, and raises the plain
        /// notification.
        /// </summary>
        protected virtual void RaisePropertyChanged<T>(string propertyName, T oldValue, T newValue, bool broadcast)
        {
            RaisePropertyChanged(propertyName);
        }

        protected virtual void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {

                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Calls to this method are removed unless DEBUG is defined, so the check only runs in
        /// debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (GetType().GetProperty(propertyName) == null)
            {
                throw new ArgumentException("Property not found", propertyName);
            }
        }

       
         
    }


    #region Exceptions

    /// <summary>
    /// Thrown synchronously by network calls made while IsConnected is false.
    /// </summary>
    public class DropboxNetworkNotAvailable : InvalidOperationException
    {
        public DropboxNetworkNotAvailable()
            : base("Can not make dropbox calls while network is offline")
        {

        }
    }
    /// <summary>
    /// Thrown by ListDirContexts when offline without a cached listing, by GetFile when offline and
    /// not cached, and by thumbnail requests when offline.
    /// </summary>
    public class DropboxNetworkNotAvailableAndNoCacheValueAvailable : InvalidOperationException
    {
        public DropboxNetworkNotAvailableAndNoCacheValueAvailable()
            : base("Can not make dropbox calls while network is offline and no cached value was found. Refresh needed while online")
        {

        }

    }

    #endregion
}
