using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Threading.Tasks;
using DropboxServer;
using Xunit;

namespace SharpDropBoxClient.Tests
{
    /// <summary>
    /// One storage server stand-in for the whole test run, with the library pointed at it, and
    /// the helpers that wait on the library's callbacks.
    /// </summary>
    internal static class StorageServerFixture
    {
        internal const string Email = "tester@example.com";
        internal const string Password = "s3cret pass";

        /// <summary>
        /// A base URL on this machine where no server listens.
        /// </summary>
        internal const string NoServer = "http://127.0.0.1:1/0";

        private static readonly Lazy<StorageServer> server = new Lazy<StorageServer>(() =>
        {
            var storage = Path.Combine(Path.GetTempPath(), "dropbox-server-" + Guid.NewGuid().ToString("N"));
            var started = new StorageServer(0, storage, Email, Password);
            started.Start();
            DropBoxApp.APIBASEURL = started.BaseUrl;
            DropBoxApp.APISUBDOMAINBASEURL = started.BaseUrl;
            if (PSDirectory.Exists("dbox"))
            {
                PSDirectory.Delete("dbox", true);
            }
            return started;
        });

        internal static StorageServer Server
        {
            get { return server.Value; }
        }

        /// <summary>
        /// A DropBoxApp as the program makes it, signed in to the test account.
        /// </summary>
        internal static DropBoxApp SignedInApp(NetworkDetection.INetworkDetector detector = null)
        {
            var app = NewApp(detector: detector);
            Assert.Null(Call<Exception>(done => app.LoginAndGetAuthCredentials(Email, Password, (ok, ex) => done(ex))));
            return app;
        }

        internal static DropBoxApp NewApp(string apiKey = "test-key", NetworkDetection.INetworkDetector detector = null)
        {
            Assert.NotNull(Server);
            var db = new SterlingDbCache();
            return detector == null ? new DropBoxApp(apiKey, "test-secret", db) : new DropBoxApp(apiKey, "test-secret", db, detector);
        }

        /// <summary>
        /// Starts a call and waits for its first callback.
        /// </summary>
        internal static T Call<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            start(result => done.TrySetResult(result));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), "the callback never came");
            return done.Task.Result;
        }

        internal static void Upload(DropBoxApp app, string folder, string name, string text)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                Assert.Null(Call<Exception>(done => app.UploadFile(folder, name, stream, done)));
            }
        }

        internal static MetadataCallResult MakeFolder(DropBoxApp app, string path)
        {
            var result = Call<MetadataCallResult>(done => app.CreateDirectory(path, done));
            Assert.Null(result.Error);
            return result;
        }

        /// <summary>
        /// GetFile's local path, after asserting that it called back without an error.
        /// </summary>
        internal static string GetFile(DropBoxApp app, string path)
        {
            string localPath = null;
            Assert.Null(Call<Exception>(done => app.GetFile(path, (local, ex) =>
            {
                localPath = local;
                done(ex);
            })));
            return localPath;
        }

        /// <summary>
        /// Runs a call with the library's base URLs pointed elsewhere, then points them back at
        /// the stand-in.
        /// </summary>
        internal static T Through<T>(string apiBaseUrl, string contentBaseUrl, Func<T> call)
        {
            try
            {
                DropBoxApp.APIBASEURL = apiBaseUrl;
                DropBoxApp.APISUBDOMAINBASEURL = contentBaseUrl;
                return call();
            }
            finally
            {
                DropBoxApp.APIBASEURL = Server.BaseUrl;
                DropBoxApp.APISUBDOMAINBASEURL = Server.BaseUrl;
            }
        }

        internal static MetadataCallResult List(DropBoxApp app, string path)
        {
            return Call<MetadataCallResult>(done => app.ListDirContexts(path, new System.Collections.Generic.List<string>(), done));
        }
    }
}
