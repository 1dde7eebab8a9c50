// Stand-in for the phone's IsolatedStorageFile: the application's store is one folder on this machine's disk.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Store paths take '\' and '/' alike as separators, a leading separator is ignored, and no
    /// path leaves the store folder.
    /// </summary>
    public sealed class IsolatedStorageFile : IDisposable
    {
        private readonly string root;

        private IsolatedStorageFile(string root)
        {
            this.root = root;
        }

        /// <summary>
        /// One store folder per application, under the user's local application data.
        /// </summary>
        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            // On the phone each installed application has its own sandbox. Here the store is a
            // folder named after the entry assembly, so two programs whose assemblies share a name
            // share one store.
            var application = (Assembly.GetEntryAssembly() ?? typeof(IsolatedStorageFile).Assembly).GetName().Name;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                                    "IsolatedStorage", application);
            Directory.CreateDirectory(root);
            return new IsolatedStorageFile(Path.GetFullPath(root));
        }

        private string MapPath(string path)
        {
            var relative = (path ?? "").Replace('\\', '/').TrimStart('/');
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new IsolatedStorageException("Path is outside the store: " + path);
            }
            return full;
        }

        public void CreateDirectory(string dir)
        {
            Directory.CreateDirectory(MapPath(dir));
        }

        public FileStream CreateFile(string path)
        {
            return OpenFile(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        public void DeleteDirectory(string dir)
        {
            Directory.Delete(MapPath(dir));
        }

        public void DeleteFile(string file)
        {
            var full = MapPath(file);
            if (!File.Exists(full))
            {
                throw new IsolatedStorageException("Unable to delete file: " + file);
            }
            File.Delete(full);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(MapPath(path));
        }

        public bool FileExists(string path)
        {
            return File.Exists(MapPath(path));
        }

        /// <summary>
        /// "dir\" lists all of dir, "dir\*.txt" filters by wildcard; names come back bare.
        /// </summary>
        public string[] GetDirectoryNames(string searchPattern)
        {
            string pattern;
            var dir = SplitPattern(searchPattern, out pattern);
            return Directory.GetDirectories(dir, pattern, MatchOptions).Select(Path.GetFileName).ToArray();
        }

        public string[] GetFileNames(string searchPattern)
        {
            string pattern;
            var dir = SplitPattern(searchPattern, out pattern);
            return Directory.GetFiles(dir, pattern, MatchOptions).Select(Path.GetFileName).ToArray();
        }

        private static readonly EnumerationOptions MatchOptions = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };

        private string SplitPattern(string searchPattern, out string pattern)
        {
            var path = (searchPattern ?? "").Replace('\\', '/');
            var slash = path.LastIndexOf('/');
            pattern = path.Substring(slash + 1);
            if (pattern.Length == 0)
            {
                pattern = "*";
            }
            return MapPath(slash < 0 ? "" : path.Substring(0, slash));
        }

        public void MoveDirectory(string sourceDirectoryName, string destinationDirectoryName)
        {
            Directory.Move(MapPath(sourceDirectoryName), MapPath(destinationDirectoryName));
        }

        public FileStream OpenFile(string path, FileMode mode, FileAccess access)
        {
            return OpenFile(path, mode, access, access == FileAccess.Read ? FileShare.Read : FileShare.None);
        }

        public FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            // This returns a plain FileStream, where the phone's class returns an
            // IsolatedStorageFileStream.
            return new FileStream(MapPath(path), mode, access, share);
        }

        public void Dispose()
        {
        }
    }
}
