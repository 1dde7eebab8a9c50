/*
 * Offers a System.IO.File-style static API over the application's isolated-storage user store.
 * Most methods map the path through PSDirectory.FixPath and get the store for that one call.
 * Before opening, they compare the file's existence with the FileMode, so a mismatch throws
 * FileNotFoundException or IOException. The Open overloads funnel into the four-argument one,
 * whose returned stream the caller must close. IsoStorFileExtensions builds copy and move out of
 * open, read, write and delete on the store.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.IsolatedStorage;

namespace System.IO.IsolatedStorage
{
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifierContainsTypeName")]
    [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
    public static class PSFile
    {
        public static StreamWriter AppendText(string path) 
        {
            // Append opens an existing file at its end, or creates a missing one.
            return new StreamWriter(Open(path, FileMode.Append, FileAccess.Write));
        }

        public static void Copy(string sourceFileName, string destFileName)
        {
            var sourcePath = PSDirectory.FixPath(sourceFileName);
            var destPath = PSDirectory.FixPath(destFileName);

            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                storage.CopyFile(sourcePath, destPath);
        }

        /// <summary>
        /// With overwrite false an existing destination is kept and the copy throws IOException.
        /// </summary>
        public static void Copy(string sourceFileName, string destFileName, bool overwrite) 
        {
            var srcPath = PSDirectory.FixPath(sourceFileName);
            var dstPath = PSDirectory.FixPath(destFileName);

            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                storage.CopyFile(srcPath, dstPath, overwrite);
        }

        public static FileStream Create(string path)
        {
            // FileMode.Create truncates an existing file. ReadWrite access makes Open choose
            // FileShare.None.
            return Open(path, FileMode.Create); 
        }

        public static FileStream Create(string path, int bufferSize)
        {
            return Create(path);
        }

        public static StreamWriter CreateText(string path)
        {
            PSDirectory.FixPath(path);
            // Create truncates a file that already exists.
            CheckFileExistenceAgainstFileMode(path, FileMode.Create);
            return new StreamWriter(Create(path));
        }

        public static void Delete(string path)
        {
            var fullPath = PSDirectory.FixPath(path);
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                storage.DeleteFile(fullPath);
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifierContainsTypeName")]
        public static bool Exists(string path) 
        {
            var fullPath = PSDirectory.FixPath(path);
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                return storage.FileExists(fullPath);
        }

        public static DateTime GetCreationTime(string path) 
        { 
            return DateTime.Now; 
        }

        public static DateTime GetLastAccessTime(string path) 
        { 
            return DateTime.Now; 
        }

        public static DateTime GetLastWriteTime(string path) 
        { 
            return DateTime.Now; 
        }

        public static void Move(string sourceFileName, string destFileName) 
        {
            var sourcePath = PSDirectory.FixPath(sourceFileName);
            var destPath = PSDirectory.FixPath(destFileName);

            // A missing source raises FileNotFoundException before any store operation, so nothing
            // is created or deleted at the destination.
            if (!Exists(sourceFileName))
            {
                throw new FileNotFoundException();
            }

            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                storage.MoveFile(sourcePath, destPath);
        }

        public static FileStream Open(string path, FileMode mode) 
        { 
            return Open(path, mode, FileAccess.ReadWrite); 
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access) 
        { 
            // Read-only opens let other readers share the file, while any write access takes it
            // exclusively. OpenWrite, for example, passes ReadWrite and so gets FileShare.None.
            return Open(path, mode, access, access == FileAccess.Read ? FileShare.Read : FileShare.None); 
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            var fullPath = PSDirectory.FixPath(path);
            // Checked with the raw path, because Exists applies FixPath itself.
            CheckFileExistenceAgainstFileMode(path, mode);
            // The returned stream belongs to the caller, who must close it.
            return IsolatedStorageFile.GetUserStoreForApplication().OpenFile(fullPath, mode, access, share);
        }

        /// <summary>
        /// Throws FileNotFoundException for Truncate or Open on a missing file, and
        /// IOException for CreateNew on an existing one. The IOException text says the file must
        /// exist, but the condition is that it must not.
        /// </summary>
        static void CheckFileExistenceAgainstFileMode(string path, FileMode mode)
        {
            if (!Exists(path) && FileModeRequiresFileExists(mode))
            {
                throw new FileNotFoundException();
            }
            if (FileModeRequiresFileDoesNotExist(mode) && Exists(path))
            {
                throw new IOException("File Must exist for this operation");
            }
        }

        static bool FileModeRequiresFileExists(FileMode mode)
        {
            // Append, Create and OpenOrCreate pass both existence checks whether or not the file
            // exists.
            return mode == FileMode.Truncate || mode == FileMode.Open;
        }

        static bool FileModeRequiresFileDoesNotExist(FileMode mode)
        {
            return mode == FileMode.CreateNew;
        }

        public static FileStream OpenRead(string path) 
        { 
            // Read access with FileShare.ReadWrite, so the file may already be open for writing
            // elsewhere.
            return Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public static StreamReader OpenText(string path)
        {
            var fullPath = PSDirectory.FixPath(path);
            CheckFileExistenceAgainstFileMode(path, FileMode.Open);
            // Bypasses Open, so the store's own default sharing applies here instead of Open's
            // share rule.
            return new StreamReader(IsolatedStorageFile.GetUserStoreForApplication().OpenFile(fullPath, FileMode.Open, FileAccess.Read));
        }

        public static FileStream OpenWrite(string path)
        {
            // OpenOrCreate keeps existing content and starts at position 0. ReadWrite access makes
            // Open choose FileShare.None.
            return Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public static void SetAttributes(string path, FileAttributes fileAttributes)
        {
        }

        public static long FileLength(string path)
        {
            // Lets other streams keep the file open while its length is read.
            using (var fs = Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return fs.Length;
            }
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            // Create replaces a file that already exists.
            using (var fs = Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
            }
        }
    }

    internal static class IsoStorFileExtensions
    {
        /// <summary>
        /// Copies, then deletes, so if the copy throws, the source stays in place.
        /// </summary>
        public static void MoveFile(this IsolatedStorageFile store, string sourceFileName, string destFileName)
        {
            store.CopyFile(sourceFileName, destFileName);
            store.DeleteFile(sourceFileName);
        }

        public static void CopyFile(this IsolatedStorageFile store, string sourceFileName, string destFileName)
        {
            store.CopyFile(sourceFileName, destFileName, true);
        }

        /// <summary>
        /// Streams the source into a freshly created destination. With overwrite false an existing
        /// destination is kept and IOException is thrown.
        /// </summary>
        internal static void CopyFile(this IsolatedStorageFile store, string sourceFileName, string destFileName, bool overwrite)
        {
            if (!store.FileExists(sourceFileName))
            {
                throw new FileNotFoundException();
            }

            // With overwrite true, the old destination is deleted up front, before any source data
            // is read.
            if (overwrite && store.FileExists(destFileName))
            {
                store.DeleteFile(destFileName);
            }
            else if (store.FileExists(destFileName))
            {
                throw new IOException("The destination file already exists");
            }

            using (var reader = store.OpenFile(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.None))
            using (var writer = store.CreateFile(destFileName))
            {
                // The buffer is min(length, 102400) bytes. A 250,000-byte file is copied as
                // 102,400 + 102,400 + 45,200 bytes. An empty file gives a zero-length buffer, no
                // loop passes and an empty destination.
                var remainingCount = reader.Length;
                var bufferSize = 0;
                if (remainingCount < 102400)
                    bufferSize = (int)remainingCount;
                else
                    bufferSize = 102400;
                byte[] bytes = new byte[bufferSize];
                int n = 0;
                while (remainingCount > 0)
                {
                    int count = (int)Math.Min(remainingCount, bufferSize);
                    n = reader.Read(bytes, 0, count);
                    writer.Write(bytes, 0, n);
                    // Decrements by the bytes actually read, since Read may return fewer than
                    // requested.
                    remainingCount -= n;
                }
            }
        }
    }
}
