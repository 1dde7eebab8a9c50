/*
 * Checks how DropBoxApp's file operations keep the local copies under dbox\dropbox in phone
 * storage in step with the server. Each test signs in through the shared fixture helpers
 * (SignedInApp, MakeFolder, Upload, GetFile, List, Call), runs one operation and then looks at
 * phone storage directly through PSFile and PSDirectory. Tests about offline behaviour pass a
 * SwitchableDetector and switch it off only after the online steps, so the calls that follow must
 * be answered from what was kept locally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using Xunit;
using static SharpDropBoxClient.Tests.StorageServerFixture;

namespace SharpDropBoxClient.Tests
{
    /// <summary>
    /// The cache entries and local copies that the file operations keep, against the storage
    /// server stand-in.
    /// </summary>
    public class CacheAndLocalCopyTests
    {
        [Fact]
        public void DeletingAMissingPathCallsBackOnceWithFileNotFound()
        {
            var app = SignedInApp();
            var errors = new List<Exception>();
            var first = new ManualResetEventSlim();
            app.DeletePathOrFile("never/there.txt", ex =>
            {
                // The lock guards the list because the callback can run on a thread other than the
                // test's.
                lock (errors)
                {
                    errors.Add(ex);
                }
                first.Set();
            });

            // The first callback must arrive within 20 seconds; the 300 ms sleep then gives a
            // second callback time to land, so that Assert.Single would catch a duplicate report.
            Assert.True(first.Wait(TimeSpan.FromSeconds(20)));
            Thread.Sleep(300);
            Assert.IsType<FileNotFoundException>(Assert.Single(errors));
        }

        [Fact]
        public void CopyAndMoveKeepLocalCopiesThatOfflineGetFileHandsBack()
        {
            var detector = new StorageJobTests.SwitchableDetector();
            var app = SignedInApp(detector);
            MakeFolder(app, "local copies");
            Upload(app, "local copies", "a.txt", "local bytes");
            var original = GetFile(app, "local copies/a.txt");

            Assert.Null(Call<MetadataCallResult>(done => app.CopyPathOrFile("local copies/a.txt", "local copies/b.txt", done)).Error);
            Assert.Null(Call<MetadataCallResult>(done => app.MovePathOrFile("local copies/a.txt", "local copies/c.txt", done)).Error);
            // Going offline only after the copy and the move means the GetFile calls below can
            // only be served from local copies those operations kept.
            detector.Switch(false);

            Assert.Equal("local bytes", PhoneStorageTests.ReadText(GetFile(app, "local copies/b.txt")));
            Assert.Equal("local bytes", PhoneStorageTests.ReadText(GetFile(app, "local copies/c.txt")));
            // The move is expected to take away the original's local copy, not just add one at the
            // new path.
            Assert.False(PSFile.Exists(original));
        }

        [Fact]
        public void CreateDirectoryMakesTheLocalFolderAtTheDownloadLayoutOnly()
        {
            var app = SignedInApp();
            // Root folders other than dbox, recorded before the call to show that creating a
            // folder adds nothing outside that tree.
            var before = PSDirectory.GetDirectories(@"\").Where(d => d != @"\dbox\").ToArray();

            MakeFolder(app, "made locally");

            // The space in the folder name is expected to stay escaped as %20 in the local folder
            // name.
            Assert.True(PSDirectory.Exists(@"dbox\dropbox\made%20locally"));
            Assert.Equal(before, PSDirectory.GetDirectories(@"\").Where(d => d != @"\dbox\").ToArray());
        }

        [Fact]
        public void ListingAfterRemoteDeletesRemovesTheirLocalCopies()
        {
            var app = SignedInApp();
            MakeFolder(app, "prune");
            MakeFolder(app, "prune/sub/inner");
            Upload(app, "prune", "f.txt", "f");
            Upload(app, "prune/sub/inner", "g.txt", "g");
            // Listing and downloading first makes local copies of f.txt and of the nested folders
            // exist before the remote deletes.
            List(app, "prune");
            var file = GetFile(app, "prune/f.txt");
            GetFile(app, "prune/sub/inner/g.txt");
            Assert.True(PSDirectory.Exists(@"dbox\dropbox\prune\sub\inner"));

            Assert.Null(Call<Exception>(done => app.DeletePathOrFile("prune/f.txt", done)));
            Assert.Null(Call<Exception>(done => app.DeletePathOrFile("prune/sub", done)));
            // This second listing is the step that prunes: it returns no entries and must remove
            // the local copies of the deleted file and folder.
            Assert.Empty(List(app, "prune").DirInfo.Contents);

            Assert.False(PSFile.Exists(file));
            Assert.False(PSDirectory.Exists(@"dbox\dropbox\prune\sub"));
        }

        [Fact]
        public void OfflineListingOfAPathNeverListedThrows()
        {
            var detector = new StorageJobTests.SwitchableDetector();
            var app = SignedInApp(detector);
            // Switched off before any listing, so no cached listing exists for the path.
            detector.Switch(false);

            Assert.Throws<DropboxNetworkNotAvailableAndNoCacheValueAvailable>(() => List(app, "never/listed/offline"));
        }
    }
}
