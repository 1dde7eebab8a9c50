using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Threading.Tasks;
using NetworkDetection;
using SharpDropBoxClient;

namespace DropBoxExample
{
    /// <summary>
    /// The app's part: detect the network, sign in, make a folder, upload a file into it, list the
    /// folder, and download the file to phone storage.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: DropBoxExample BASE_URL EMAIL PASSWORD LOCAL_FILE");
                return 2;
            }

            DropBoxApp.APIBASEURL = args[0];
            DropBoxApp.APISUBDOMAINBASEURL = args[0];
            var app = new DropBoxApp("example-app-key", "example-app-secret");

            var detected = new ManualResetEventSlim();
            NetworkDetector.Instance.OnAsyncGetNetworkTypeCompleted += (sender, e) => detected.Set();
            NetworkDetector.Instance.AsyncGetNetworkType();
            detected.Wait();
            Console.WriteLine("Network: " + NetworkDetector.Instance.GetCurrentNetworkType() + ", connected: " + app.IsConnected);

            var loginError = Call<Exception>(done => app.LoginAndGetAuthCredentials(args[1], args[2], (ok, ex) => done(ex)));
            if (loginError != null)
            {
                Console.Error.WriteLine("Sign-in failed: " + loginError.Message);
                return 1;
            }

            Call<MetadataCallResult>(done => app.CreateDirectory("example", done));
            var fileName = Path.GetFileName(args[3]);
            using (var file = File.OpenRead(args[3]))
            {
                var uploadError = Call<Exception>(done => app.UploadFile("example", fileName, file, done));
                if (uploadError != null)
                {
                    Console.Error.WriteLine("Upload failed: " + uploadError.Message);
                    return 1;
                }
            }

            var listing = Call<MetadataCallResult>(done => app.ListDirContexts("example", new List<string>(), done));
            if (listing.Error != null)
            {
                Console.Error.WriteLine("Listing failed: " + listing.Error.Message);
                return 1;
            }
            Console.WriteLine("Listing of " + listing.DirInfo.FullPath + ":");
            foreach (var entry in listing.DirInfo.Contents)
            {
                Console.WriteLine("  " + entry.Name + (entry.IsDirectory ? "/" : "  " + entry.Size));
            }

            string localPath = null;
            var downloadError = Call<Exception>(done => app.GetFile("example/" + fileName, (path, ex) =>
            {
                localPath = path;
                done(ex);
            }));
            if (downloadError != null)
            {
                Console.Error.WriteLine("Download failed: " + downloadError.Message);
                return 1;
            }
            Console.WriteLine("Downloaded to phone storage: " + localPath);
            using (var reader = PSFile.OpenText(localPath))
            {
                Console.WriteLine("First line: " + reader.ReadLine());
            }
            return 0;
        }

        /// <summary>
        /// Starts a call and waits for its callback.
        /// </summary>
        private static T Call<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            start(result => done.TrySetResult(result));
            return done.Task.Result;
        }
    }
}
