/*
 * Defines the abstract contract for a file in a pluggable file system and builds cross-file-system
 * copy and move on top of it. CopyToFileSystem opens this file for reading, checks the destination
 * against the overwrite flag, opens the destination for writing and pumps the bytes across. On
 * each side it picks the blocking or callback form from that side's SupportsAsync flag. The read
 * stream passes down the chain, and the step that ends the chain closes the streams it holds.
 * Outcomes are reported through errorCallback, with null meaning success, and MoveToFileSystem
 * deletes the source only after such a copy succeeds.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace System.IO
{
    public abstract class AbstractFileInfo : AbstractFileSystemInfo
    {
        public abstract long Length
        {
            get ;
        }
        public abstract string DirectoryName { get; }
        public abstract AbstractDirectoryInfo Directory { get; }
        public abstract void CreateAsync(Action<Stream,Exception> callback);
        public abstract void OpenReadAsync(Action<Stream, Exception> callback);
        public abstract void OpenTextAsync(Action<StreamReader, Exception> callback);
        public abstract void OpenWriteAsync(Action<Stream, Exception> callback);
        public abstract void OpenAsync(FileMode mode, FileAccess access, FileShare share, Action<Stream, Exception> callback);
        public abstract void OpenAsync(FileMode mode, FileAccess access, Action<Stream, Exception> callback);
        public abstract void OpenAsync(FileMode mode, Action<Stream, Exception> callback);
        public abstract void MoveToAsync(string destFileName, Action<Exception> callback);
        public abstract void CreateTextAsync(Action<StreamWriter, Exception> callback);

        public abstract Stream Create();
        public abstract Stream OpenRead();
        public abstract StreamReader OpenText();
        public abstract Stream OpenWrite();
        public abstract Stream Open(FileMode mode, FileAccess access, FileShare share);
        public abstract Stream Open(FileMode mode, FileAccess access);
        public abstract Stream Open(FileMode mode);
        public abstract void MoveTo(string destFileName);
        public abstract StreamWriter CreateText();
        public abstract AbstractFileInfo CopyTo(string destFileName, bool overwrite);
        public abstract AbstractFileInfo CopyTo(string destFileName);
        public abstract StreamWriter AppendText();
        /// <summary>
        /// Always closes both streams and then reports once through errorCallback: null on
        /// success, a wrapped exception on failure.
        /// </summary>
        protected virtual void copyViaStreams(Stream reader, Stream writer, Action<Exception> errorCallback)
        {
            Exception error = null;
            try
            {
                // StreamHelpers.CopyTo is given a 4096-byte buffer size. A failure is wrapped so
                // the original cause stays in InnerException.
                StreamHelpers.CopyTo(reader, writer, 4096);
            }
            catch (Exception ex)
            {
                error = new Exception("Error while copying data", ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
            }
            // The callback runs only after both streams are closed, so it may reopen or delete
            // either file.
            errorCallback(error);
        }

        /// <summary>
        /// Used when the destination offers only blocking calls. It takes over readStream: both the
        /// exists refusal and the finally below close it.
        /// </summary>
        static void CopyToWhenDestSupportsSyncOnly(Stream readStream, AbstractFileInfo dest, bool overwrite, Action<Exception> errorCallback)
        {
            Stream writeStream = null;

            // With overwrite false, an existing destination is refused before anything is created,
            // so its contents stay untouched.
            if (!overwrite && dest.Exists)
            {
                readStream.Close();
                errorCallback(new Exception("Destination already exists"));
                return;
            }

            try
            {
                try
                {
                    writeStream = dest.Create();
                }
                catch (Exception ex)
                {
                    // The returns inside this try still run the finally. Here errorCallback is
                    // therefore called while the streams are still open, and they close
                    // afterwards, unlike in copyViaStreams.
                    errorCallback(new Exception("Error while open destination file", ex));
                    return;
                }

                try
                {
                    StreamHelpers.CopyTo(readStream, writeStream, 4096);
                }
                catch (Exception ex)
                {
                    errorCallback(new Exception("Error while copying data", ex));
                    return;
                }
            }
            catch (Exception ex)
            {
                errorCallback(new Exception("Error while writing file", ex));
                return;
            }
            finally
            {
                if (readStream != null)
                {
                    readStream.Close();
                    readStream = null;
                }
                if (writeStream != null)
                {
                    writeStream.Close();
                    writeStream = null;
                }
            }
            // Reached only when create and copy both succeed, after the finally has closed both
            // streams.
            errorCallback(null);
        }

        public virtual void CopyToFileSystem(AbstractFileInfo dest, Action<Exception> errorCallback)
        {
            CopyToFileSystem(dest, true, errorCallback);
        }
        public virtual void CopyToFileSystem(AbstractFileInfo dest, bool overwrite, Action<Exception> errorCallback)
        {
            // Checked before the source is opened, so a destination that cannot create files costs
            // no I/O.
            if (!dest.SupportsCreates)
            {
                errorCallback(new IOException("Destination FileSystem does not support creating files."));
                return;
            }

            // Final step shared by both async-destination branches. If opening the destination
            // failed, it closes whatever streams it got and wraps the error; otherwise
            // copyViaStreams copies and closes both.
            Action<Stream, Stream, Exception> WriteOpenAsyncAction = (readStream, writeStream, exW) =>
            {
                if (exW != null)
                {
                    if (readStream != null)
                    {
                        readStream.Close();
                        readStream = null;
                    }
                    if (writeStream != null)
                    {
                        writeStream.Close();
                        writeStream = null;
                    }
                    errorCallback(new Exception("Error while writing file", exW));
                    return;
                }
                copyViaStreams(readStream, writeStream, errorCallback);
            };

            // The two SupportsAsync flags give four paths. The source opens by callback or by a
            // blocking call. The destination then either runs LoadInfo, the overwrite check and
            // CreateAsync, or goes through CopyToWhenDestSupportsSyncOnly.
            if (SupportsAsync)
            {
                OpenReadAsync((readStream, ex) =>
                {
                    if (ex != null)
                    {
                        if (readStream != null)
                        {
                            readStream.Close();
                            readStream = null;
                        }
                        errorCallback(new Exception("Error while reading file", ex));
                        return;
                    }

                    if (dest.SupportsAsync)
                    {
                        // The overwrite check on dest.Exists happens only inside LoadInfo's
                        // callback, after dest has loaded its info. The success flag passed to
                        // that callback is not consulted.
                        dest.LoadInfo(success =>
                        {
                            if (overwrite || !dest.Exists)
                            {
                                dest.CreateAsync((writeStream, exW) =>
                                {
                                    WriteOpenAsyncAction(readStream, writeStream, exW);
                                });
                            }
                            else
                            {
                                // The refusal closes the read stream here, since no later step
                                // will take it over.
                                readStream.Close();
                                errorCallback(new Exception("Destination already exists"));
                            }
                        });
                    }
                    else
                    {
                        CopyToWhenDestSupportsSyncOnly(readStream, dest, overwrite, errorCallback);
                    }
                });
            }
            else
            {
                Stream readStream = null;
                try
                {
                    // Opened inside the try, so a failure here lands in the catch, as does any
                    // exception thrown synchronously by the destination calls below.
                    readStream = OpenRead();

                    if (dest.SupportsAsync)
                    {
                        dest.LoadInfo(success =>
                        {
                            if (overwrite || !dest.Exists)
                            {
                                dest.CreateAsync((writeStream, exW) =>
                                {
                                    WriteOpenAsyncAction(readStream, writeStream, exW);
                                });
                            }
                            else
                            {
                                readStream.Close();
                                errorCallback(new Exception("Destination already exists"));
                            }
                        });
                    }
                    else
                    {
                        CopyToWhenDestSupportsSyncOnly(readStream, dest, overwrite, errorCallback);
                    }
                }
                catch (Exception ex)
                {
                    // Once handed on, the read stream is closed by whoever copies from it, which
                    // may be later, when dest's LoadInfo or CreateAsync completes.
                    if (readStream != null)
                    {
                        readStream.Close();
                        readStream = null;
                    }
                    errorCallback(new Exception("Error while reading file", ex));
                }
            }
        }
        public virtual void MoveToFileSystem(AbstractFileInfo file, Action<Exception> errorCallback)
        {
            MoveToFileSystem(file, true, errorCallback);
        }
        public virtual void MoveToFileSystem(AbstractFileInfo dest, bool overwrite, Action<Exception> errorCallback)
        {
            // Checked before copying, so no destination file is written for a move that could not
            // finish.
            if (!SupportsDeletes)
            {
                errorCallback(new IOException("Source does not support deletes (so you can't move a file)"));
                return;
            }
            // Copies first. The source is deleted only after the copy reports null, so a failed
            // copy leaves the source intact.
            CopyToFileSystem(dest, overwrite, (err) =>
                {
                    if (err != null)
                    {
                        errorCallback(err);
                        return;
                    }
                    if (SupportsAsync)
                    {
                        DeleteAsync(ex =>
                        {
                            if (ex == null)
                            {
                                errorCallback(null);
                            }
                            else
                            {
                                // A failed delete leaves the file in both places, since the copy
                                // has already finished. The cause is kept as InnerException.
                                errorCallback(new Exception("Error deleting source file", ex));
                            }
                        });
                    }
                    else
                    {
                        // Blocking delete for sources that do not support callbacks.
                        try
                        {
                            Delete();
                            errorCallback(null);
                        }
                        catch (Exception ex2)
                        {
                            errorCallback(new Exception("Error deleting source file", ex2));
                        }
                    }
                });
        }
    }
}
