/*
 * Presents a backslash-separated isolated-storage path as a directory object. Store operations go
 * to the static PSDirectory methods, while Name, FullName and Parent are worked out from the path
 * string alone. Listing results are wrapped in new PSDirectoryInfo or PSFileInfo objects. Each
 * async method runs synchronously on the caller's thread and reports through its callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;

namespace System.IO.IsolatedStorage
{
    public class PSDirectoryInfo : AbstractDirectoryInfo
    {
        /// <summary>
        /// This is the path that every store call and derived name uses. MoveTo replaces it.
        /// </summary>
        private string originalPath;
        private string cleanedPath;

        public PSDirectoryInfo(string path)
        {
            originalPath = path;
            cleanedPath = path.StartsWith(@"\") ? path.Substring(1) : path;
        }

        /// <summary>
        /// Drops at most one trailing backslash: "\docs\" becomes "\docs".
        /// </summary>
        private string removeTrailingSlash()
        {
            return originalPath.EndsWith(@"\") ? originalPath.Substring(0, originalPath.Length - 1) : originalPath;
        }

        private string[] pathExtractor()
        {
            return removeTrailingSlash().Split('\\');
        }

        public override bool Exists { get { return PSDirectory.Exists(originalPath); } }

        /// <summary>
        /// "\docs\notes\" splits into "", "docs" and "notes", giving "notes". The root "\" gives
        /// "".
        /// </summary>
        public override string Name
        {
            get
            {
                var array = pathExtractor();

                return array.Length > 0 ? array[array.Length - 1] : "";
            }
        }

        /// <summary>
        /// The whole path from the store's root, without a trailing backslash, e.g. "\docs\notes".
        /// </summary>
        public override string FullName { get { return PSDirectory.FixRelativePath(removeTrailingSlash()); } }



        /// <summary>
        /// "\docs\notes" cuts at index 5 and gives "\docs". A path with no backslash gives Root.
        /// "\docs" cuts at index 0 and gives a directory with an empty path.
        /// </summary>
        public override AbstractDirectoryInfo Parent
        {
            get
            {
                var thePath = removeTrailingSlash();

                if (thePath.Length < 1)
                    return this.Root;

                var lastIndex = thePath.LastIndexOf('\\');

                if (lastIndex == (-1))
                    return this.Root;

                return new PSDirectoryInfo(thePath.Substring(0, lastIndex));
            }
        }

        /// <summary>
        /// Builds a new instance on each call.
        /// </summary>
        public override AbstractDirectoryInfo Root { get { return new PSDirectoryInfo(@"\"); } }

        public override void Create()
        {
            PSDirectory.CreateDirectory(originalPath);
        }

        /// <summary>
        /// Adds a backslash only when neither side supplies one, so "\docs" and "notes" give
        /// "\docs\notes". The directory is created in the store before it is returned.
        /// </summary>
        public override AbstractDirectoryInfo CreateSubdirectory(string path)
        {
            var joinChar = "";
            if (originalPath.Length <= 0 ||
                !originalPath.EndsWith(@"\"))
            {
                if (!path.StartsWith(@"\"))
                    joinChar = @"\";
            }

            var newDir = new PSDirectoryInfo(originalPath + joinChar + path);
            newDir.Create();
            return newDir;
        }

        public override void Delete()
        {
            PSDirectory.Delete(originalPath);
        }

        public override void Delete(bool recursive)
        {
            PSDirectory.Delete(originalPath, recursive);
        }

        /// <summary>
        /// Listing calls always pass the path with a trailing separator: "\docs" becomes "\docs\".
        /// </summary>
        private string EnsurePathEndsInASlash()
        {
            return originalPath + (originalPath.EndsWith(@"\") ? "" : @"\");
        }

        public override AbstractDirectoryInfo[] GetDirectories()
        {
            return DirNamesArrayToISDirInfo(PSDirectory.GetDirectories(EnsurePathEndsInASlash()));
        }

        public override AbstractDirectoryInfo[] GetDirectories(string searchPattern)
        {
            return DirNamesArrayToISDirInfo(PSDirectory.GetDirectories(EnsurePathEndsInASlash(), searchPattern));
        }

        private AbstractDirectoryInfo[] DirNamesArrayToISDirInfo(string[] dirs)
        {
            // Each returned name is wrapped as is, so the new objects carry exactly the paths
            // PSDirectory returned.
            return dirs.Select(item => new PSDirectoryInfo(item)).ToArray();
        }

        public override AbstractFileInfo[] GetFiles()
        {
            var files = PSDirectory.GetFiles(EnsurePathEndsInASlash());
            return files.Select(item => new PSFileInfo(item)).ToArray();
        }

        public override AbstractFileInfo[] GetFiles(string searchPattern)
        {
            var files = PSDirectory.GetFiles(EnsurePathEndsInASlash(), searchPattern);
            return files.Select(item => new PSFileInfo(item)).ToArray();
        }

        /// <summary>
        /// Directories come first, then files, each in the order the store returned them. The store
        /// is queried twice.
        /// </summary>
        public AbstractFileSystemInfo[] GetFileSystemInfos()
        {
            var directories = GetDirectories().Select<AbstractDirectoryInfo, AbstractFileSystemInfo>(item => item).AsEnumerable();
            var files = GetFiles().Select<AbstractFileInfo, AbstractFileSystemInfo>(item => item).AsEnumerable();

            var list = new List<AbstractFileSystemInfo>();
            list.AddRange(directories);
            list.AddRange(files);
            return list.ToArray();
        }

        /// <summary>
        /// The same pattern filters both directories and files.
        /// </summary>
        public AbstractFileSystemInfo[] GetFileSystemInfos(string searchPattern)
        {
            var directories = GetDirectories(searchPattern).Select<AbstractDirectoryInfo, AbstractFileSystemInfo>(item => item).AsEnumerable();
            var files = GetFiles(searchPattern).Select<AbstractFileInfo, AbstractFileSystemInfo>(item => item).AsEnumerable();

            var list = new List<AbstractFileSystemInfo>();

            list.AddRange(directories);
            list.AddRange(files);
            return list.ToArray();
        }

        /// <summary>
        /// The store move happens first, so originalPath changes only if Move does not throw. The
        /// new value is normalised through FixPath.
        /// </summary>
        public override void MoveTo(string destDirName)
        {
            PSDirectory.Move(originalPath, destDirName);
            originalPath = PSDirectory.FixPath(destDirName);
        }

        public override string ToString()
        {
            return this.originalPath;
        }

        /// <summary>
        /// Both report true, although the async methods below complete before they return.
        /// </summary>
        public override bool SupportsAsync { get { return true; } }
        public override bool SupportSync { get { return true; } }

        /// <summary>
        /// Throws directly instead of reporting through the callback.
        /// </summary>
        public override void MoveToAsync(AbstractDirectoryInfo dir, Action<Exception> callback)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// On success the callback gets null; otherwise it gets the caught exception.
        /// </summary>
        public override void MoveToAsync(string destDirName, Action<Exception> callback)
        {
            try
            {
                MoveTo(destDirName);
                callback(null);
            }
            catch (Exception ex)
            {
                callback(ex);
            }
        }

        /// <summary>
        /// On failure the array passed is null.
        /// </summary>
        public override void GetFilesAsync(string searchPath, Action<AbstractFileInfo[], Exception> callback)
        {
            try
            {
                var files = GetFiles(searchPath);
                callback(files, null);
            }
            catch (Exception ex)
            {
                callback(null, ex);
            }
        }

        public override void GetFilesAsync(Action<AbstractFileInfo[], Exception> callback)
        {
            try
            {
                var files = GetFiles();
                callback(files, null);
            }
            catch (Exception ex)
            {
                callback(null, ex);
            }
        }

        public override void DeleteAsync(bool recursive, Action<Exception> callback)
        {
            try
            {
                Delete(recursive);
                callback(null);
            }
            catch (Exception ex)
            {
                callback(ex);
            }
        }

        public override void CreateSubdirectoryAsync(string path, Action<AbstractDirectoryInfo, Exception> callback)
        {
            try
            {
                var result = CreateSubdirectory(path);
                callback(result, null);
            }
            catch (Exception ex)
            {
                callback(null, ex);
            }
        }

        public override void CreateAsync(Action<Exception> callback)
        {
            try
            {
                Create();
                callback(null);
            }
            catch (Exception ex)
            {
                callback(ex);
            }
        }

        /// <summary>
        /// Unlike the other async methods, this calls the callback outside the try, so an exception
        /// thrown by the callback reaches the caller.
        /// </summary>
        public override void DeleteAsync(Action<Exception> errorCallback)
        {
            Exception toErrorCb = null;
            try
            {
                Delete();
            }
            catch (Exception e)
            {
                toErrorCb = e;
            }

            errorCallback(toErrorCb);
        }

        /// <summary>
        /// Exists is evaluated synchronously before the callback runs.
        /// </summary>
        public override void GetExistsAsync(Action<bool> callback)
        {
            callback(Exists);
        }

        /// <summary>
        /// Reports true without querying the store.
        /// </summary>
        public override void LoadInfo(Action<bool> callback)
        {
            callback(true);
        }
    }
}
