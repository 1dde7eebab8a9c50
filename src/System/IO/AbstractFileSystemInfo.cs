using System;



namespace System.IO
{
    /// <summary>An abstraction for accessing FileSystemInfo
    ///  This abstraction exposes extra methods for dealing with async based services.
    /// </summary>
    public abstract class AbstractFileSystemInfo
    {
        #region Properties

        /// <summary>
        /// True if the implementing subclass supports asynchronous access of data
        /// This is useful for implementing proxyies to remote servers like DropBox
        /// or for implementing asynchronous based apis like SVN, etc...
        /// </summary>
        public abstract bool SupportsAsync {get;}

        /// <summary>
        /// Synchronous counterpart of SupportsAsync; a subclass reports each kind of access on its
        /// own.
        /// </summary>
        public abstract bool SupportSync { get; }

        public virtual bool SupportsWrites {get{return true;}}
        /// <summary>
        /// Creates and deletes follow SupportsWrites unless overridden, so a read-only subclass
        /// only needs to override SupportsWrites.
        /// </summary>
        public virtual bool SupportsCreates {get{return SupportsWrites;}}
        public virtual bool SupportsDeletes { get { return SupportsWrites; } }


        
        #endregion


        /// <summary>
        /// Asynchronous counterpart of Delete; the outcome is reported through errorCallback rather
        /// than thrown.
        /// </summary>
        public abstract void DeleteAsync(Action<Exception> errorCallback);

        /// <summary>
        /// Asynchronous counterpart of Exists, for sources that cannot answer without a round trip.
        /// </summary>
        public abstract void GetExistsAsync(Action<bool> callback);

        /// <summary>
        /// Loads this entry's details asynchronously, then reports a bool through the callback.
        /// </summary>
        public abstract void LoadInfo(Action<bool> callback);






        #region Properties

        /// <summary>
        /// Flag to determine if the file system info exists or not
        /// The system must cache this value and either refresh the cachedvalue
        /// when the item is moved, discrupted, or delete or allow the refreshing of 
        /// it via <c>Refresh()</c>
        /// </summary>
        public abstract bool Exists{get;}

        /// <summary>
        /// The name of the filesystem info
        /// </summary>
        public abstract string Name{get;}
        /// <summary>
        /// The fullname of the filesysteminfo
        /// </summary>
        public abstract string FullName{get;}
        #endregion

        #region Virtual Routines

        /// <summary>
        /// The creation date for this file
        /// </summary>
        public virtual DateTime CreationTime {get {return DateTime.Now;}}
        /// <summary>
        /// The extention, if any for this file or directory
        /// </summary>
        public virtual string Extension {get { int i = Name.LastIndexOf("."); if(i < 0){return "";} return Name.Substring(i+1); }}
        /// <summary>
        /// The last of this file or directory
        /// </summary>
        public virtual DateTime LastAccessTime {get {return DateTime.Now;}}
        /// <summary>
        /// The last write time
        /// </summary>
        public virtual DateTime LastWriteTime {get {return DateTime.Now;}}

        /// <summary>
        /// Perform an explicit refresh - in case is exisitng on disk or not
        /// </summary>
        public virtual void Refresh(){}

        /// <summary>
        /// Gets or Set the attributes given a bit field idiom.
        /// Refer to OS "FileAttributes"
        /// </summary>
        public virtual FileAttributes Attributes {
            // Always reports Normal and discards any assigned value unless a subclass overrides
            // both accessors.
            get{return FileAttributes.Normal;}
            set{
                //ignored
            }
        }
        #endregion
        #region Abstract routines

        /// <summary>
        /// Blocking delete, for subclasses that report SupportSync.
        /// </summary>
        public abstract void Delete();
        #endregion
    }
}
