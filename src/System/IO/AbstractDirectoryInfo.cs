/*
 * Declares the contract for a directory in a pluggable file system, with no implementation of its
 * own. Most operations come in a blocking form that returns or throws, and also in a callback form
 * that hands the result and an Exception to the caller. Root and Parent move upward, and GetFiles
 * and GetDirectories list contents, optionally taking a searchPath argument. Subclasses supply all
 * behavior.
 */
using System;

namespace System.IO
{
    public abstract class AbstractDirectoryInfo : AbstractFileSystemInfo
    {
        protected AbstractDirectoryInfo() { }

        public abstract AbstractDirectoryInfo Root { get; }
        public abstract AbstractDirectoryInfo Parent { get; }
        public abstract void MoveToAsync(AbstractDirectoryInfo dir, Action<Exception> callback);
        public abstract void MoveToAsync(string destDirName, Action<Exception> callback);
        
        public abstract void GetFilesAsync(string searchPath, Action<AbstractFileInfo[], Exception> callback);
        public abstract void GetFilesAsync(Action<AbstractFileInfo[], Exception> callback);
        public abstract void DeleteAsync(bool recursive, Action<Exception> callback);
        public abstract void CreateSubdirectoryAsync(string path, Action<AbstractDirectoryInfo, Exception> callback);
        public abstract void CreateAsync(Action<Exception> callback);
        public abstract void Create();
        public abstract void MoveTo(string destDirName);
        public abstract AbstractFileInfo[] GetFiles(String searchPath);
        public abstract AbstractFileInfo[] GetFiles();
        public abstract AbstractDirectoryInfo[] GetDirectories(String searchPath);
        public abstract AbstractDirectoryInfo[] GetDirectories();
        public abstract void Delete(bool recursive);
        public abstract AbstractDirectoryInfo CreateSubdirectory(string path);
    }
}
