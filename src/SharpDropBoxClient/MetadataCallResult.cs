/*
 * Holds the result of a metadata lookup for one path: the raw dictionary, the parsed listing,
 * whether it came from cache, and any exception. Nothing is validated or derived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using Hammock;
using Hammock.Authentication.OAuth;
using Wintellect.Sterling;

namespace SharpDropBoxClient
{
    public class MetadataCallResult
    {
        public string Path { get; set; }
        public bool Cached { get; set; }
        public IDictionary<string, object> Dictionary { get; set; }
        public DBoxListing DirInfo { get; set; }
        public Exception Error { get; set; }

        /// <summary>
        /// Leaves every property at its default: null references and Cached false.
        /// </summary>
        public MetadataCallResult()
        {

        }

        public MetadataCallResult(string path, bool cached, IDictionary<string, object> dictionary, DBoxListing dirInfo, Exception error)
        {
            this.Path = path;
            this.Cached = cached;
            this.Dictionary = dictionary;
            this.DirInfo = dirInfo;
            this.Error = error;
        }
    }
}
