/*
 * Imitates the static System.IO.Directory methods on top of the application's isolated storage,
 * taking backslash-separated paths that are either rooted at "\" or relative to a shared
 * CurrentDirectory. FixRelativePath makes a path absolute and FixPath then drops the leading
 * backslash to give the form the store expects, while the listing methods turn the bare names the
 * store returns back into absolute paths through EnsureDirNamesHaveSearchPath, with directory
 * entries ending in "\". Each method that touches storage opens the user store for the
 * application, does its work and disposes the store. Search patterns are checked and turned into
 * anchored, case-insensitive regular expressions by the wildcard helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;

using System.Text.RegularExpressions;

namespace System.IO.IsolatedStorage
{
    public static class PSDirectory
    {
        private const string BaseIsoStorePath = "";
        /// <summary>
        /// Process-wide current directory shared by every caller; relative paths resolve against
        /// it, and SetCurrentDirectory replaces it.
        /// </summary>
        internal static string CurrentDirectory = @"\";

        #region Path helper methods

        /// <summary>
        /// With current "\a", path "b" gives "\a\b", and current "\a\" gives the same without a
        /// doubled slash; rooted paths pass through unchanged and segments such as ".." are kept as
        /// they are.
        /// </summary>
        internal static string FixRelativePath(string path)
        {
            if (!path.StartsWith(@"\"))
            {
                return CurrentDirectory + (CurrentDirectory.EndsWith(@"\") ? "" : @"\") + path;
            }
            return path;
        }

        /// <summary>
        /// Store paths have no leading backslash: "\a\b" becomes "a\b" and the root "\" becomes the
        /// empty string.
        /// </summary>
        internal static string FixPath(string path)
        {
            var fixedPath = FixRelativePath(path);
            if (fixedPath.StartsWith(@"\"))
            {
                fixedPath = fixedPath.Substring(1) ?? "";
            }
            return fixedPath;
        }

        #endregion

        #region IO.Directory emulation methods

        /// <summary>
        /// An existing directory is not an error; either way the returned info is for the path with
        /// a trailing backslash.
        /// </summary>
        public static PSDirectoryInfo CreateDirectory(string path)
        {
            var isoPath = FixPath(path);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.DirectoryExists(isoPath))
                {
                    store.CreateDirectory(isoPath);
                    return new PSDirectoryInfo(EnsureDirEndsWithSlash(path));
                }
                return new PSDirectoryInfo(FixRelativePath(EnsureDirEndsWithSlash(path)));
            }
        }

        public static void Delete(string path)
        {
            var isoPath = FixPath(path);

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Trailing backslashes are trimmed before the store call, so "a\b\" deletes "a\b".
                store.DeleteDirectory(removeTrailingSlash(isoPath));
            }
        }

        private static string removeTrailingSlash(string cleanedDir)
        {
            if (cleanedDir.EndsWith(@"\"))
            {
                return cleanedDir.TrimEnd(new char[] { '\\' });
            }
            return cleanedDir;
        }

        public static void Delete(string path, bool recursive)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            if (!recursive)
            {
                Delete(path);
            }
            else
            {
                // Files go first, then each subdirectory recursively, and the directory itself
                // last, because the store deletes only empty directories.
                foreach (var file in GetFiles(path))
                {
                    PSFile.Delete(file);
                }

                foreach (var dir in GetDirectories(path))
                {
                    Delete(dir, true);
                }

                var isoPath = FixPath(path);
                using (var storeGen = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    storeGen.DeleteDirectory(isoPath);
                }
            }
        }

        public static bool Exists(string path)
        {
            var isoPath = FixPath(path);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.DirectoryExists(isoPath);
            }
        }

        public static DateTime GetCreationTime(string path)
        {
            return DateTime.Now;
        }

        public static string GetCurrentDirectory()
        {
            return EnsureDirEndsWithSlash(CurrentDirectory);
        }

        public static string[] GetDirectories(string path)
        {
            // fixedRelativePath keeps the leading backslash and is used only to rebuild full
            // names; isopath is the store form used for the query.
            var fixedRelativePath = EnsureDirEndsWithSlash(FixRelativePath(path));

            var isopath = FixPath(path);
            isopath = (isopath.EndsWith(@"\") ? isopath : isopath + @"\");//GetFileNames fails if it does not end with \

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var dirsfound = store.GetDirectoryNames(isopath);
                // With current directory "\" and path "a", a stored subdirectory "b" comes back as
                // "\a\b\".
                return EnsureDirsEndWithSlash(EnsureDirNamesHaveSearchPath(fixedRelativePath, dirsfound));
            }
        }

        public static string[] GetDirectories(string path, string searchPattern)
        {
            if (searchPattern == null)
            {
                throw new ArgumentNullException("searchPattern");
            }

            // A backslash in the pattern is refused, so a pattern matches names within the one
            // directory only.
            if (searchPattern.Contains(@"\"))
            {
                throw new IOException(@"Search pattern cannot contain a \");
            }

            var fixedPath = EnsureDirEndsWithSlash(FixRelativePath(path));

            var isopath = FixPath(path);
            isopath = (isopath.EndsWith(@"\") ? isopath : isopath + @"\");//GetFileNames fails if it does not end with \

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var dirsfound = store.GetDirectoryNames(isopath);

                // Names are filtered before the prefix is added, so the pattern is tested against
                // bare names.
                return
                    EnsureDirsEndWithSlash(EnsureDirNamesHaveSearchPath(fixedPath,
                                                                        WildcardMatch(dirsfound, searchPattern)
                                                                            .ToArray()));
            }
        }

        private static string[] EnsureDirsEndWithSlash(string[] dirs)
        {
            for (int i = 0; i < dirs.Length; i++)
            {
                dirs[i] = EnsureDirEndsWithSlash(dirs[i]);
            }
            return dirs;
        }
        
        private static string EnsureDirEndsWithSlash(string dir)
        {
            if (dir.EndsWith(@"\"))
            {
                return dir;
            }
            return dir + @"\";
        }

        /// <summary>
        /// Cuts searchPath at its last backslash, drops one trailing "*", then makes it begin and
        /// end with "\": "\a\" and "\a\*" both give "\a\", and "\" stays "\". The array is changed
        /// in place, and it is left alone when empty or when its first entry already starts with
        /// the prefix, which is then taken to hold for every entry.
        /// </summary>
        private static string[] EnsureDirNamesHaveSearchPath(string searchPath, string[] dirs)
        {
            var lastslash = searchPath.LastIndexOf('\\');


            if (lastslash != -1)
            {
                searchPath = searchPath.Substring(0, lastslash);
            }

            if (searchPath.EndsWith("*"))
            {
                searchPath = searchPath.Substring(0, searchPath.Length - 1);
            }
            
            if (!searchPath.StartsWith(@"\"))
            {
                searchPath = @"\" + searchPath;
            }

            if (!searchPath.EndsWith(@"\"))
            {
                searchPath = searchPath + @"\";
            }
            if (dirs.Length < 1 || dirs[0].StartsWith(searchPath))
            {
                return dirs;
            }

            for (int i = 0; i < dirs.Length; i++)
            {
                dirs[i] = searchPath + dirs[i];
            }

            return dirs;
        }

        public static string GetDirectoryRoot()
        {
            return @"\";
        }

        /// <summary>
        /// Unlike GetDirectories, file names get no trailing backslash.
        /// </summary>
        public static string[] GetFiles(string path)
        {
            var fixedPath = EnsureDirEndsWithSlash(FixRelativePath(path));

            var isopath = FixPath(path);
            isopath = (isopath.EndsWith(@"\") ? isopath : isopath + @"\");//GetFileNames fails if it does not end with \

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var filesfound = store.GetFileNames(isopath);
                return EnsureDirNamesHaveSearchPath(fixedPath, filesfound);
            }
        }

        public static string[] GetFiles(string path, string searchPattern)
        {
            if (searchPattern == null)
            {
                throw new ArgumentNullException("searchPattern");
            }

            if (searchPattern.Contains(@"\"))
            {
                throw new IOException(@"Search pattern cannot contain a \");
            }

            var fixedPath = EnsureDirEndsWithSlash(FixRelativePath(path));
            var isopath = FixPath(path);
            isopath = (isopath.EndsWith(@"\") ? isopath : isopath + @"\");//GetFileNames fails if it does not end with \

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var filesfound = store.GetFileNames(isopath);

                return
                    EnsureDirNamesHaveSearchPath(fixedPath,
                                                 WildcardMatch(filesfound, searchPattern).
                                                     ToArray());
            }
        }

        /// <summary>
        /// Directories come first, then files, each wrapped in its info type.
        /// </summary>
        public static AbstractFileSystemInfo[] GetFileSystemEntries(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            var dirs = GetDirectories(path).Select(item => (AbstractFileSystemInfo)new PSDirectoryInfo(item)).ToList();
            var files = GetFiles(path);

            dirs.AddRange(files.Select(item => (AbstractFileSystemInfo)new PSFileInfo(item)));
            return dirs.ToArray();
        }

        public static AbstractFileSystemInfo[] GetFileSystemEntries(string path, string searchPattern)
        {
            if (searchPattern == null)
            {
                throw new ArgumentNullException("searchPattern");
            }
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            var dirs =
                GetDirectories(path, searchPattern).Select(item => (AbstractFileSystemInfo) new PSDirectoryInfo(item))
                    .ToList();
            dirs.AddRange(
                GetFiles(path, searchPattern).Select(item => (AbstractFileSystemInfo) new PSFileInfo(item)));
            return dirs.ToArray();
        }

        public static DateTime GetLastAccessTime(string path)
        {

            return DateTime.Now;
        }
        
        public static DateTime GetLastWriteTime(string path)
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Both names are resolved against the current directory before the store moves the
        /// directory.
        /// </summary>
        public static void Move(string sourceDirName, string destDirName)
        {
            var sPath = FixPath(sourceDirName);
            var destPath = FixPath(destDirName);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.MoveDirectory(sPath, destPath);
            }
        }

        /// <summary>
        /// Stores the absolute form without checking that the directory exists, so later relative
        /// paths can point into a missing directory.
        /// </summary>
        public static void SetCurrentDirectory(string path)
        {
            path = FixRelativePath(path);

            CurrentDirectory = path;
        }

        #endregion

        #region Wildcard matching

        /// <summary>
        /// Escapes the pattern, then turns the escaped "*" and "?" into ".*" and ".", anchored at
        /// both ends: "*.txt" becomes "^.*\.txt$" and matches "A.TXT" because case is ignored.
        /// </summary>
        private static Regex WildcardToRegEx(string pattern)
        {
            return new Regex("^" + Regex.Escape(pattern).
                                    Replace(@"\*", ".*").
                                    Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }
        
        /// <summary>
        /// Returns a new list in input order and leaves the input array unchanged.
        /// </summary>
        public static List<string> WildcardMatch(string[] filterthis, string pattern)
        {
            if (filterthis == null)
            {
                throw new ArgumentNullException("filterthis");
            }

            var matchedItems = new List<string>(filterthis.Length);
            var wildcardToRegEx = WildcardToRegEx(pattern);

            for (int i = 0; i < filterthis.Length; i++)
            {
                if (wildcardToRegEx.IsMatch(filterthis[i]))
                {
                    matchedItems.Add(filterthis[i]);
                }
            }
            return matchedItems;
        }
        #endregion
    }
}
