/*
 * Represents one file in isolated storage as an AbstractFileInfo. It keeps the file's path
 * normalized by PSDirectory.FixRelativePath and forwards the file operations to the matching
 * PSFile methods. The callback methods run the blocking call on the caller's thread and invoke the
 * callback before returning, passing either the result or the caught exception. SupportsAsync,
 * SupportSync and LoadInfo all answer true, so AbstractFileInfo's cross-file-system copy takes the
 * callback route for this type, both as source and as destination.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace System.IO.IsolatedStorage
{
    public class PSFileInfo : AbstractFileInfo
    {
        /// <summary>
        /// The path as normalized at construction, replaced by MoveTo; every PSFile call is made
        /// with it.
        /// </summary>
        private String originalfileName;
        private String cleanedfileName;

        public PSFileInfo(String fileName)
        {
            originalfileName = PSDirectory.FixRelativePath(fileName);
            cleanedfileName = originalfileName.StartsWith("\\") ? originalfileName.Substring(1) : originalfileName;
        }

        public override AbstractDirectoryInfo Directory
        {
            get
            {
                return new PSDirectoryInfo(this.DirectoryName);
            }
        }

        public override string DirectoryName
        {
            get
            {
                // Splits at the last backslash. A fixed path of "\a\b.txt" gives "\a", a name with
                // no backslash comes back whole, and "\b.txt" gives an empty string.
                String tempFilename = PSDirectory.FixRelativePath(originalfileName);
                Int32 idxOfSlash = tempFilename.LastIndexOf('\\');
                if (idxOfSlash == -1)
                    return tempFilename;
                else
                    return tempFilename.Substring(0, idxOfSlash);
            }
        }

        public override bool Exists
        {
            // Each read queries the store; nothing is cached.
            get { return PSFile.Exists(originalfileName); }
        }

        public override long Length
        {
            // Opens the file with FileMode.Open to read its length, so a missing file throws
            // FileNotFoundException.
            get { return PSFile.FileLength(originalfileName); }
        }

        public override string Name
        {
            get
            {
                // Takes the text after the last backslash, e.g. "b.txt" for "\a\b.txt".
                String[] paths = originalfileName.Split(new char[] { '\\' });
                if (paths != null && paths.Length > 0)
                    return paths[paths.Length - 1];
                else
                    return originalfileName;
            }
        }

        /// <summary>
        /// The whole path from the store's root, e.g. "\a\b.txt".
        /// </summary>
        public override string FullName
        {
            get { return PSDirectory.FixRelativePath(originalfileName); }
        }

        public override StreamWriter AppendText()
        {
            return PSFile.AppendText(originalfileName);
        }

        public override AbstractFileInfo CopyTo(string destFileName)
        {
            PSFile.Copy(originalfileName, destFileName);
            return new PSFileInfo(PSDirectory.FixRelativePath(destFileName));
        }

        public override AbstractFileInfo CopyTo(string destFileName, bool overwrite)
        {
            PSFile.Copy(originalfileName, destFileName, overwrite);
            return new PSFileInfo(PSDirectory.FixPath(destFileName));
        }

        public override Stream Create()
        {
            return PSFile.Create(originalfileName);
        }

        public override StreamWriter CreateText()
        {
            return PSFile.CreateText(originalfileName);
        }

        public override void Delete()
        {
            PSFile.Delete(originalfileName);
        }

        public override void MoveTo(string destFileName)
        {
            // The stored name changes only after PSFile.Move succeeds, so a failed move leaves
            // this object pointing at the source.
            PSFile.Move(originalfileName, destFileName);
            originalfileName = PSDirectory.FixPath(destFileName);
        }

        public override Stream Open(FileMode mode)
        {
            return PSFile.Open(originalfileName, mode);
        }

        public override Stream Open(FileMode mode, FileAccess access)
        {
            return PSFile.Open(originalfileName, mode, access);
        }

        public override Stream Open(FileMode mode, FileAccess access, FileShare share)
        {
            return PSFile.Open(originalfileName, mode, access, share);
        }

        public override Stream OpenRead()
        {
            return PSFile.OpenRead(originalfileName);
        }

        public override StreamReader OpenText()
        {
            return PSFile.OpenText(originalfileName);
        }

        public override Stream OpenWrite()
        {
            return PSFile.OpenWrite(originalfileName);
        }

        public override string ToString()
        {
            return originalfileName;
        }

        /// <summary>
        /// Runs synchronously: the callback fires before this method returns, with the stream on
        /// success, or with null and the exception on failure.
        /// </summary>
        public override void CreateAsync(Action<Stream, Exception> callback)
        {
            Stream stream = null;
            try
            {
                stream = Create();
                callback(stream, null);
            }
            catch (Exception ex)
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                callback(null, ex);
            }
        }

        /// <summary>
        /// Same synchronous pattern as CreateAsync, used as the read side of AbstractFileInfo's
        /// copy.
        /// </summary>
        public override void OpenReadAsync(Action<Stream, Exception> callback)
        {
            Stream stream = null;
            try
            {
                stream = OpenRead();
                callback(stream, null);
            }
            catch (Exception ex)
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                callback(null, ex);
            }
        }

        public override void OpenTextAsync(Action<StreamReader, Exception> callback)
        {
            StreamReader reader = null;
            try
            {
                reader = OpenText();
                callback(reader, null);
            }
            catch (Exception ex)
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
                callback(null, ex);
            }
        }

        public override void OpenWriteAsync(Action<Stream, Exception> callback)
        {

            Stream stream = null;
            try
            {
                stream = OpenWrite();
                callback(stream, null);
            }
            catch (Exception ex)
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                callback(null, ex);
            }
        }

        public override void OpenAsync(FileMode mode, FileAccess access, FileShare share, Action<System.IO.Stream, Exception> callback)
        {
            Stream stream = null;
            try
            {
                stream = Open(mode, access, share);
                callback(stream, null);
            }
            catch (Exception ex)
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                callback(null, ex);
            }
        }

        public override void OpenAsync(FileMode mode, FileAccess access, Action<System.IO.Stream, Exception> callback)
        {
            Stream stream = null;
            try
            {
                stream = Open(mode, access);
                callback(stream, null);
            }
            catch (Exception ex)
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                callback(null, ex);
            }
        }

        public override void OpenAsync(FileMode mode, Action<Stream, Exception> callback)
        {
            Stream stream = null;
            try
            {
                stream = Open(mode);
                callback(stream, null);
            }
            catch (Exception ex)
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                callback(null, ex);
            }
        }

        /// <summary>
        /// An exception from MoveTo is passed through unwrapped, and on failure the stored name
        /// stays unchanged.
        /// </summary>
        public override void MoveToAsync(string destFileName, Action<Exception> callback)
        {
            try
            {
                MoveTo(destFileName);
                callback(null);
            }
            catch (Exception ex)
            {
                callback(ex);
            }
        }

        public override void CreateTextAsync(Action<StreamWriter, Exception> callback)
        {
            try
            {
                callback(CreateText(), null);
            }
            catch (Exception ex)
            {
                callback(null, ex);
            }
        }

        /// <summary>
        /// Returning true makes AbstractFileInfo's copy and move use OpenReadAsync, LoadInfo,
        /// CreateAsync and DeleteAsync for this type.
        /// </summary>
        public override bool SupportsAsync
        {
            get { return true; }
        }

        public override bool SupportSync
        {
            get { return true; }
        }

        /// <summary>
        /// MoveToFileSystem calls this to remove the source after a copy. Exceptions pass through
        /// unwrapped.
        /// </summary>
        public override void DeleteAsync(Action<Exception> errorCallback)
        {
            try
            {
                Delete();
                errorCallback(null);
            }
            catch (Exception ex)
            {
                errorCallback(ex);
            }
        }

        public override void GetExistsAsync(Action<bool> callback)
        {
            // Synchronous; the callback gets the store's current answer.
            callback(this.Exists);
        }

        public override void LoadInfo(Action<bool> callback)
        {
            // Reports success without doing any work, since Exists and Length already query the
            // store on each read.
            callback(true);
        }
    }
}
