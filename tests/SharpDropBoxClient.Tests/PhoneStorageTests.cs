/*
 * Checks the PSFile, PSFileInfo, PSDirectory and PSDirectoryInfo wrappers over isolated storage:
 * writing, reading, copying, moving, deleting, open modes, wildcard listing, and the
 * callback-based CopyToFileSystem and MoveToFileSystem between two file objects. Each test first
 * empties its own root folder with FreshFolder, so reruns start from a clean tree and tests don't
 * see each other's files. FreshFolder and ReadText are internal because other test classes use
 * them to look at what the app left in phone storage. OtherFileSystemInfo is a PSFileInfo whose
 * capabilities can be switched off, used to drive the refusal, synchronous-only and
 * deferred-creation paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SharpDropBoxClient.Tests
{
    public class PhoneStorageTests
    {
        /// <summary>
        /// Makes an empty folder at the store's root for one test.
        /// </summary>
        internal static void FreshFolder(string name)
        {
            // Recursive delete, so leftovers from an earlier run, nested folders included, are
            // gone before the folder is made again.
            if (PSDirectory.Exists(name))
            {
                PSDirectory.Delete(name, true);
            }
            PSDirectory.CreateDirectory(name);
        }

        private static void WriteText(string path, string text)
        {
            // Disposing the writer flushes the text and releases the file before the next call
            // opens it.
            using (var writer = PSFile.CreateText(path))
            {
                writer.Write(text);
            }
        }

        internal static string ReadText(string path)
        {
            using (var reader = PSFile.OpenText(path))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void PSFileAndPSFileInfoWriteReadCopyMoveAndDelete()
        {
            FreshFolder(@"\psfile");
            WriteText(@"\psfile\a.txt", "hello");
            PSFile.Copy(@"\psfile\a.txt", @"\psfile\b.txt");
            // The destination uses forward slashes and no leading backslash; the reads below
            // expect that form and the backslash form to reach the same file.
            PSFile.Move(@"\psfile\b.txt", "psfile/c.txt");

            Assert.False(PSFile.Exists(@"\psfile\b.txt"));
            Assert.Equal("hello", ReadText(@"psfile\c.txt"));

            var info = new PSFileInfo(@"\psfile\c.txt");
            Assert.Equal(5, info.Length);
            Assert.Equal("c.txt", info.Name);
            // DirectoryName and FullName are expected without a trailing backslash, unlike the
            // GetDirectories results further down.
            Assert.Equal(@"\psfile", info.DirectoryName);
            Assert.Equal(@"\psfile\c.txt", info.FullName);
            using (var writer = info.AppendText())
            {
                writer.Write(" world");
            }
            Assert.Equal("hello world", ReadText(@"\psfile\c.txt"));
            // Copying onto an existing file with overwrite false must throw and leave the target's
            // content as it was.
            Assert.Throws<IOException>(() => PSFile.Copy(@"\psfile\a.txt", @"\psfile\c.txt", false));
            Assert.Equal("hello world", ReadText(@"\psfile\c.txt"));

            var copy = info.CopyTo(@"\psfile\d.txt", true);
            // MoveTo updates the info object itself, so Name reads e.txt afterwards and Delete
            // removes the moved file.
            info.MoveTo(@"\psfile\e.txt");
            Assert.True(copy.Exists);
            Assert.Equal("e.txt", info.Name);
            info.Delete();
            Assert.False(info.Exists);
            Assert.False(PSFile.Exists(@"\psfile\c.txt"));
        }

        [Fact]
        public void PSFileModesOnMissingAndExistingFiles()
        {
            FreshFolder(@"\psmodes");
            WriteText(@"\psmodes\a.txt", "xx");

            // CreateText on an existing file must truncate: the two characters are replaced by
            // one, leaving only "y".
            WriteText(@"\psmodes\a.txt", "y");
            Assert.Equal("y", ReadText(@"\psmodes\a.txt"));
            PSFile.WriteAllBytes(@"\psmodes\a.txt", new byte[] { 1 });
            Assert.Equal(1, PSFile.FileLength(@"\psmodes\a.txt"));
            // AppendText creates the file when it does not exist.
            using (var writer = PSFile.AppendText(@"\psmodes\appended.txt"))
            {
                writer.Write("new");
            }
            Assert.Equal("new", ReadText(@"\psmodes\appended.txt"));

            Assert.Throws<IOException>(() => PSFile.Open(@"\psmodes\a.txt", FileMode.CreateNew));
            Assert.Throws<FileNotFoundException>(() => PSFile.Open(@"\psmodes\none.txt", FileMode.Open));
            Assert.Throws<FileNotFoundException>(() => PSFile.Move(@"\psmodes\none.txt", @"\psmodes\b.txt"));
            Assert.Throws<FileNotFoundException>(() => PSFile.Copy(@"\psmodes\none.txt", @"\psmodes\b.txt"));

            PSFile.WriteAllBytes(@"\psmodes\new.bin", new byte[] { 1, 2, 3 });
            Assert.Equal(3, PSFile.FileLength(@"\psmodes\new.bin"));
        }

        [Fact]
        public void PSDirectoryListsWithWildcardsMovesAndDeletesNestedFolders()
        {
            FreshFolder(@"\psdir");
            var root = new PSDirectoryInfo(@"\psdir");
            var docs = root.CreateSubdirectory("docs");
            docs.CreateSubdirectory(@"deep\deeper");
            root.CreateSubdirectory("data");
            WriteText(@"\psdir\docs\one.txt", "1");
            WriteText(@"\psdir\docs\two.TXT", "2");
            WriteText(@"\psdir\docs\three.doc", "3");
            WriteText(@"\psdir\docs\deep\deeper\four.txt", "4");

            // Wildcard matching is expected to ignore case, so two.TXT matches *.txt, and not to
            // descend into subfolders, so four.txt is left out.
            Assert.Equal(new[] { @"\psdir\docs\one.txt", @"\psdir\docs\two.TXT" },
                         PSDirectory.GetFiles(@"\psdir\docs\", "*.txt").OrderBy(f => f).ToArray());
            Assert.Equal(new[] { "one.txt", "three.doc", "two.TXT" },
                         docs.GetFiles().Select(f => f.Name).OrderBy(n => n).ToArray());
            // Folder listings give full paths ending in a backslash.
            Assert.Equal(new[] { @"\psdir\data\", @"\psdir\docs\" },
                         PSDirectory.GetDirectories(@"\psdir").OrderBy(d => d).ToArray());
            Assert.Equal(new[] { "docs" }, root.GetDirectories("do*").Select(d => d.Name).ToArray());
            // Four entries: the three files and the deep folder.
            Assert.Equal(4, ((PSDirectoryInfo)docs).GetFileSystemInfos().Length);
            Assert.Equal("psdir", docs.Parent.Name);
            Assert.Equal(@"\psdir\docs", docs.FullName);
            // A search pattern that contains a folder separator is refused with IOException.
            Assert.Throws<IOException>(() => PSDirectory.GetFiles(@"\psdir", @"docs\*"));

            docs.MoveTo(@"\psdir\moved");
            Assert.False(PSDirectory.Exists(@"\psdir\docs"));
            Assert.True(PSFile.Exists(@"\psdir\moved\deep\deeper\four.txt"));

            // A plain delete of a folder that still has content must fail; Delete(true) then
            // removes the whole subtree while the sibling data folder stays.
            Assert.ThrowsAny<IOException>(() => PSDirectory.Delete(@"\psdir\moved"));
            new PSDirectoryInfo(@"\psdir\moved").Delete(true);
            Assert.False(PSDirectory.Exists(@"\psdir\moved"));
            Assert.True(PSDirectory.Exists(@"\psdir\data"));
        }

        [Fact]
        public void CopyAndMoveToFileSystemBetweenTwoPSFileInfos()
        {
            FreshFolder(@"\pscopy");
            WriteText(@"\pscopy\source.txt", "payload");
            var source = new PSFileInfo(@"\pscopy\source.txt");
            var copy = new PSFileInfo(@"\pscopy\copy.txt");
            var moved = new PSFileInfo(@"\pscopy\moved.txt");

            // Seeded with a non-null exception, so the assert proves the callback ran and passed
            // null.
            Exception copyError = new Exception("no callback");
            source.CopyToFileSystem(copy, ex => copyError = ex);
            Assert.Null(copyError);
            Assert.Equal("payload", ReadText(@"\pscopy\copy.txt"));

            Exception refused = null;
            // With overwrite false onto the existing copy, the error comes through the callback
            // with this message rather than as a throw.
            source.CopyToFileSystem(copy, false, ex => refused = ex);
            Assert.Equal("Destination already exists", refused.Message);

            Exception moveError = new Exception("no callback");
            copy.MoveToFileSystem(moved, ex => moveError = ex);
            Assert.Null(moveError);
            Assert.False(copy.Exists);
            Assert.Equal("payload", ReadText(@"\pscopy\moved.txt"));

            var copyRefusals = new List<Exception>();
            // A destination that reports no write support: the callback gets exactly one
            // IOException and no file is created.
            source.CopyToFileSystem(new OtherFileSystemInfo(@"\pscopy\refused.txt") { Writes = false }, copyRefusals.Add);
            Assert.IsType<IOException>(Assert.Single(copyRefusals));
            Assert.False(PSFile.Exists(@"\pscopy\refused.txt"));
            var moveRefusals = new List<Exception>();
            // Moving from a source that reports no write support is refused the same way, and the
            // source file stays.
            new OtherFileSystemInfo(@"\pscopy\source.txt") { Writes = false }.MoveToFileSystem(new PSFileInfo(@"\pscopy\kept.txt"), moveRefusals.Add);
            Assert.IsType<IOException>(Assert.Single(moveRefusals));
            Assert.True(source.Exists);

            // A synchronous-only source copies into a destination that creates its file on a
            // worker thread; Call waits for the callback, after which the content must be
            // complete.
            var syncOnlySource = new OtherFileSystemInfo(@"\pscopy\source.txt") { Async = false };
            Assert.Null(StorageServerFixture.Call<Exception>(done => syncOnlySource.CopyToFileSystem(new OtherFileSystemInfo(@"\pscopy\later.txt") { DeferCreates = true }, done)));
            Assert.Equal("payload", ReadText(@"\pscopy\later.txt"));
        }

        /// <summary>
        /// A phone-storage file standing for another file system: one that takes no writes, has
        /// no async calls, or creates files asynchronously as a remote one would.
        /// </summary>
        private class OtherFileSystemInfo : PSFileInfo
        {
            /// <summary>
            /// Switches read by the overrides below; the defaults describe an ordinary writable
            /// file with async calls.
            /// </summary>
            public bool Writes = true;
            public bool Async = true;
            public bool DeferCreates;

            public OtherFileSystemInfo(string fileName) : base(fileName)
            {
            }

            public override bool SupportsWrites
            {
                get { return Writes; }
            }

            public override bool SupportsAsync
            {
                get { return Async; }
            }

            /// <summary>
            /// With DeferCreates the base creation runs in a thread-pool task, so the callback
            /// arrives after this method returns, as it would from a remote file system.
            /// </summary>
            public override void CreateAsync(Action<Stream, Exception> callback)
            {
                if (DeferCreates)
                {
                    Task.Run(() => base.CreateAsync(callback));
                }
                else
                {
                    base.CreateAsync(callback);
                }
            }
        }
    }
}
