/*
 * Drives each DropBoxApp operation end to end against the test storage server through the
 * StorageServerFixture helpers: sign-in and account creation, listing with cache reuse, downloads,
 * signed links, thumbnails, upload, delete, copy, move, folder creation and offline behaviour.
 * Most tests sign in a new app, build their own folder with MakeFolder and Upload, then run one
 * operation through Call, which turns the app's callback into a returned value. Some steps are
 * wrapped in Through with other addresses, NoServer among them, and are then expected to report an
 * error. SwitchableDetector replaces the real network detector so a test can take the app offline
 * when it chooses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Phone.Net.NetworkInformation;
using NetworkDetection;
using Xunit;
using static SharpDropBoxClient.Tests.StorageServerFixture;

namespace SharpDropBoxClient.Tests
{
    /// <summary>
    /// Each storage job through DropBoxApp, SterlingDbCache and phone storage, against the
    /// storage server stand-in.
    /// </summary>
    public class StorageJobTests
    {
        /// <summary>
        /// Fails the test if the call reported an error; otherwise returns the entry names sorted,
        /// so that comparisons don't depend on the order the server lists them in.
        /// </summary>
        private static string[] Names(MetadataCallResult result)
        {
            Assert.Null(result.Error);
            return result.DirInfo.Contents.Select(c => c.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void SignInStoresTheTokenAndAWrongPasswordClearsIt()
        {
            var app = SignedInApp();
            Assert.False(app.NeedAuthInfo);

            // A wrong password is expected to come back as a RE-AUTH error and to clear the stored
            // token, so NeedAuthInfo is true again.
            var refused = Call<Exception>(done => app.LoginAndGetAuthCredentials(Email, "wrong", (ok, ex) => done(ex)));
            Assert.Equal("RE-AUTH", ((DropBoxApiException)refused).ErrorType);
            Assert.True(app.NeedAuthInfo);
            Assert.Equal("", app.Token);

            // An app built with an empty key is refused with APP PERMISSION.
            var noKey = Call<Exception>(done => NewApp("").LoginAndGetAuthCredentials(Email, Password, (ok, ex) => done(ex)));
            Assert.Equal("APP PERMISSION", ((DropBoxApiException)noKey).ErrorType);
        }

        [Fact]
        public void CreateAccountThenItsInfoCountsWhatItStores()
        {
            var app = NewApp();
            // The JSON returned by account creation must mention the new account's address.
            var created = Call<string>(done => app.CreateAccount("ada@example.com", "pw==", "Ada", "Lovelace", (json, ex) => done(json)));
            Assert.Contains("ada@example.com", created);

            Assert.Null(Call<Exception>(done => app.LoginAndGetAuthCredentials("ada@example.com", "pw==", (ok, ex) => done(ex))));
            Upload(app, "", "five.txt", "12345");
            var info = Call<IDictionary<string, object>>(done => app.GetAccountInfo((result, ex) => done(result)));
            Assert.Equal("Ada Lovelace", info["display_name"]);
            // Normal quota usage equals the five bytes uploaded and is read back as a long.
            Assert.Equal(5L, ((IDictionary<string, object>)info["quota_info"])["normal"]);

            // A captive portal answers with its own HTML page in place of the API.
            Upload(app, "", "portal.html", "<html><body>Sign in to the network</body></html>");
            // GetAccountInfo must report an error when the answer it gets is that uploaded HTML
            // instead of account JSON.
            Assert.NotNull(Through(Server.BaseUrl + "/files/dropbox/portal.html?", Server.BaseUrl, () => Call<Exception>(done => app.GetAccountInfo((result, ex) => done(ex)))));
        }

        [Fact]
        public void ListFolderFreshThenUnchangedByHashAndMissing()
        {
            var app = SignedInApp();
            MakeFolder(app, "listing");
            Upload(app, "listing", "a.txt", "a");
            Upload(app, "listing", "b b.txt", "bb");

            var fresh = List(app, "listing");
            // The first listing comes from the server; the second one, with nothing changed, must
            // be marked Cached.
            Assert.False(fresh.Cached);
            Assert.Equal(new[] { "a.txt", "b b.txt" }, Names(fresh));
            // The size comes from the server's byte count: two bytes for "bb".
            Assert.Equal(2, fresh.DirInfo.Contents.Single(c => c.Name == "b b.txt").SizeInBytes);

            var unchanged = List(app, "listing");
            Assert.True(unchanged.Cached);
            Assert.Equal(new[] { "a.txt", "b b.txt" }, Names(unchanged));

            Assert.IsType<FileNotFoundException>(List(app, "listing/missing").Error);
            // A path never listed, with the server unreachable, must give an error, because no
            // cached listing exists for it.
            Assert.NotNull(Through(NoServer, NoServer, () => List(app, "listing/never")).Error);

            MakeFolder(app, "listing+plus");
            // The plus sign must survive the path encoding and come back in FullPath.
            Assert.Equal("/listing+plus", List(app, "listing+plus").DirInfo.FullPath);
        }

        [Fact]
        public void LastListingComesFromTheCache()
        {
            var app = SignedInApp();
            MakeFolder(app, "lastlisting");
            Upload(app, "lastlisting", "kept.txt", "k");
            List(app, "lastlisting");

            Assert.Equal("kept.txt", app.GetLastListingResults("lastlisting").Contents.Single().Name);
            // A path never listed gives a listing whose Contents is null, not a null listing.
            Assert.Null(app.GetLastListingResults("never/listed").Contents);
        }

        [Fact]
        public void GetFileDownloadsToPhoneStorage()
        {
            var app = SignedInApp();
            MakeFolder(app, "download");
            Upload(app, "download", "notes.txt", "first line\nsecond line");

            Assert.Equal("first line\nsecond line", PhoneStorageTests.ReadText(GetFile(app, "download/notes.txt")));

            // A missing file is reported as FileNotFoundException through the callback.
            Assert.IsType<FileNotFoundException>(Call<Exception>(done => app.GetFile("download/none.txt", (local, ex) => done(ex))));
            Upload(app, "download", "unread.txt", "u");
            // With only this download step pointed at NoServer, GetFile must report an error.
            Assert.NotNull(Through(Server.BaseUrl, NoServer, () => Call<Exception>(done => app.GetFile("download/unread.txt", (local, ex) => done(ex)))));
        }

        [Fact]
        public void SignedLinkDownloadsTheFileAndCarriesAnHmacSha1Signature()
        {
            var app = SignedInApp();
            MakeFolder(app, "link");
            Upload(app, "link", "shared.txt", "shared bytes");

            // The returned link must be readable by a plain HttpClient that sends no app
            // credentials.
            var url = Call<string>(done => app.GetFileURI("link/shared.txt", (result, ex) => done(result)));
            using (var http = new HttpClient())
            {
                Assert.Equal("shared bytes", http.GetStringAsync(url).Result);
            }

            // Signed with the user's secret, and with none before one is stored.
            foreach (var userSecret in new[] { app.UserSecret, "" })
            {
                // The same check runs with the stored user secret and with an empty one.
                app.UserSecret = userSecret;
                var signed = app.OAuthRequestUrl(Server.BaseUrl + "/files/dropbox/link/shared.txt", new List<string> { "size=small" });
                // Splits off the query, then separates the signature from the parameters it signs.
                var parameters = signed.Split('?')[1].Split('&').ToList();
                var signature = parameters.Single(p => p.StartsWith("oauth_signature="));
                parameters.Remove(signature);
                // OAuth 1.0 builds its base string from the parameters in ordinal order: GET, the
                // escaped URL and the escaped parameter string, joined by "&".
                parameters.Sort(StringComparer.Ordinal);
                var signatureBase = "GET&" + Uri.EscapeDataString(signed.Split('?')[0]) + "&" + Uri.EscapeDataString(string.Join("&", parameters));
                // The HMAC-SHA1 key is the consumer secret and the user secret joined by "&"; with
                // an empty user secret the key ends in a bare "&".
                using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes("test-secret&" + userSecret)))
                {
                    var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureBase)));
                    // The signature is percent-encoded in the URL, so it is unescaped before it is
                    // compared with the Base64 digest.
                    Assert.Equal(expected, Uri.UnescapeDataString(signature.Substring("oauth_signature=".Length)));
                }
            }
        }

        [Fact]
        public void ThumbnailGivesTheImageAndRefusesOtherFiles()
        {
            var app = SignedInApp();
            MakeFolder(app, "thumbs");
            Upload(app, "thumbs", "pic.png", "png bytes");
            Upload(app, "thumbs", "text.txt", "text");

            // The server is expected to send back the uploaded bytes unchanged as the thumbnail
            // for pic.png.
            var image = Call<Stream>(done => app.GetThumbbnail("thumbs/pic.png", DropBoxApp.ThumbnailSize.medium, DropBoxApp.ThumbnailFormat.PNG, (stream, ex) => done(stream)));
            Assert.Equal("png bytes", new StreamReader(image).ReadToEnd());

            // A file that is not an image and a missing file fail with different messages, both
            // through the callback.
            var notImage = Call<Exception>(done => app.GetThumbbnail("thumbs/text.txt", (stream, ex) => done(ex)));
            Assert.Equal("Source Image is Invalid", notImage.Message);
            var missing = Call<Exception>(done => app.GetThumbbnail("thumbs/none.png", (stream, ex) => done(ex)));
            Assert.Equal("Can not create thumbnail for file", missing.Message);
        }

        [Fact]
        public void UploadStoresTheFileAndAMissingFolderIsRefused()
        {
            var app = SignedInApp();
            MakeFolder(app, "upload");
            Upload(app, "upload", "up.txt", "uploaded");
            // Eight bytes, the length of "uploaded".
            Assert.Equal(8, List(app, "upload").DirInfo.Contents.Single().SizeInBytes);

            using (var stream = new MemoryStream(new byte[] { 1 }))
            {
                // Uploading into a folder that does not exist is reported as
                // DirectoryNotFoundException.
                Assert.IsType<DirectoryNotFoundException>(Call<Exception>(done => app.UploadFile("upload/none", "x.bin", stream, done)));
            }
        }

        [Fact]
        public void DeleteRemovesTheFile()
        {
            var app = SignedInApp();
            MakeFolder(app, "delete");
            Upload(app, "delete", "gone.txt", "x");
            Upload(app, "delete", "stays.txt", "y");

            Assert.Null(Call<Exception>(done => app.DeletePathOrFile("delete/gone.txt", done)));
            Assert.Equal(new[] { "stays.txt" }, Names(List(app, "delete")));
        }

        [Fact]
        public void CopyMakesASecondFile()
        {
            var app = SignedInApp();
            MakeFolder(app, "copy");
            Upload(app, "copy", "a.txt", "copied");

            var copied = Call<MetadataCallResult>(done => app.CopyPathOrFile("copy/a.txt", "copy/b.txt", done));
            Assert.Null(copied.Error);
            Assert.Equal("/copy/b.txt", copied.DirInfo.FullPath);
            Assert.Equal(new[] { "a.txt", "b.txt" }, Names(List(app, "copy")));
            // Copying onto a path that now exists must fail.
            Assert.NotNull(Call<MetadataCallResult>(done => app.CopyPathOrFile("copy/a.txt", "copy/b.txt", done)).Error);
        }

        [Fact]
        public void MoveTakesTheFileToItsNewPath()
        {
            var app = SignedInApp();
            MakeFolder(app, "move");
            MakeFolder(app, "move/into");
            Upload(app, "move", "a.txt", "moved");

            var moved = Call<MetadataCallResult>(done => app.MovePathOrFile("move/a.txt", "move/into/a.txt", done));
            Assert.Null(moved.Error);
            Assert.Equal("/move/into/a.txt", moved.DirInfo.FullPath);
            // The source folder keeps only the subfolder once the file has moved into it.
            Assert.Equal(new[] { "into" }, Names(List(app, "move")));
            Assert.Equal(new[] { "a.txt" }, Names(List(app, "move/into")));
        }

        [Fact]
        public void CreateFolderMakesAnEmptyFolder()
        {
            var app = SignedInApp();
            var created = MakeFolder(app, "made");
            Assert.True(created.DirInfo.IsDirectory);
            Assert.Equal("/made", created.DirInfo.FullPath);
            Assert.Empty(List(app, "made").DirInfo.Contents);
        }

        [Fact]
        public void OfflineFollowsTheDetectorAndListsFromTheCache()
        {
            var detector = new SwitchableDetector();
            var app = SignedInApp(detector);
            MakeFolder(app, "offline");
            Upload(app, "offline", "cached.txt", "c");
            List(app, "offline");
            var changed = new List<string>();
            // Records every property-change name, so the assert below can prove that only
            // IsConnected changed.
            app.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            detector.Switch(false);

            Assert.False(app.IsConnected);
            // Switching off raises exactly one change notification, for IsConnected.
            Assert.Equal(new[] { "IsConnected" }, changed);
            using (var stream = new MemoryStream(new byte[] { 1 }))
            {
                // While offline, UploadFile throws at once instead of reporting through its
                // callback.
                Assert.Throws<DropboxNetworkNotAvailable>(() => app.UploadFile("offline", "x.bin", stream, ex => { }));
            }
            var cached = List(app, "offline");
            // Offline, the listing comes from the cache built by the earlier online List call.
            Assert.True(cached.Cached);
            Assert.Equal(new[] { "cached.txt" }, Names(cached));
        }

        /// <summary>
        /// A detector whose availability the test sets.
        /// </summary>
        internal class SwitchableDetector : INetworkDetector
        {
#pragma warning disable CS0067
            public event EventHandler<NetworkAvailableEventArgs> OnNetworkON;
            public event EventHandler<NetworkAvailableEventArgs> OnNetworkOFF;
            public event EventHandler<NetworkAvailableEventArgs> OnNetworkChanged;
            public event EventHandler<NetworkDetectorEventArgs> OnZuneConnected;
            public event EventHandler<NetworkDetectorEventArgs> OnZuneDisconnected;
            public event EventHandler<NetworkDetectorEventArgs> OnConnectedEthernet;
            public event EventHandler<NetworkDetectorEventArgs> OnConnectedWifi;
            public event EventHandler<NetworkDetectorEventArgs> OnConnectedNone;
            public event EventHandler<NetworkDetectorEventArgs> OnConnectedBroadbandGsm;
            public event EventHandler<NetworkDetectorEventArgs> OnConnectedBroadbandCdma;
            public event EventHandler<NetworkDetectorEventArgs> OnConnectedOther;
            public event EventHandler<NetworkDetectorEventArgs> OnLostNetworkType;
            public event EventHandler<NetworkDetectorEventArgs> OnAsyncGetNetworkTypeCompleted;
#pragma warning restore CS0067

            public bool DetailedMode { get; set; }

            public void Switch(bool online)
            {
                // Invoked without a null check, so a subscriber must be attached first, here the
                // app that was given this detector.
                OnNetworkChanged(this, new NetworkAvailableEventArgs(online));
            }

            public NetworkInterfaceType GetCurrentNetworkType()
            {
                // The query and polling members all throw NotSupportedException, so code using
                // this detector can rely only on the change events.
                throw new NotSupportedException();
            }

            public NetworkTypeRequestStatus GetRequestStatus()
            {
                throw new NotSupportedException();
            }

            public void AsyncGetNetworkType()
            {
                throw new NotSupportedException();
            }

            public void SetNetworkPolling(int Minutes, int Seconds, int Milliseconds)
            {
                throw new NotSupportedException();
            }

            public void DisableNetworkPolling()
            {
                throw new NotSupportedException();
            }

            public bool GetZuneStatus()
            {
                throw new NotSupportedException();
            }
        }
    }
}
