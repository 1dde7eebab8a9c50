/*
 * Builds a tree of listing objects from a metadata dictionary keyed by names such as "path",
 * "is_dir" and "contents". FromDictionary makes the root, and loadFromMetaData sets each property
 * whose key is present, leaving absent ones at their defaults. It then recurses into each
 * "contents" entry to build the children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpDropBoxClient
{
    public class DBoxListing
    {
        public static DBoxListing FromDictionary(IDictionary<string,object> metaData)
        {
            var listing = new DBoxListing();
            listing.loadFromMetaData(metaData);
            return listing;
        }

        private void loadFromMetaData(IDictionary<string, object> metaData)
        {
            // A null dictionary leaves every property at its default, so FromDictionary returns an
            // empty listing instead of failing.
            if (metaData == null) return;
            
            if(metaData.ContainsKey("thumb_exists"))
                this.ThumbnailExists=(bool)metaData["thumb_exists"];

            if (metaData.ContainsKey("bytes"))
                this.SizeInBytes = (long)metaData["bytes"];

            if (metaData.ContainsKey("modified"))
                this.LastModified = (string)metaData["modified"];

            if (metaData.ContainsKey("path"))
                this.FullPath = (string)metaData["path"];

            if (metaData.ContainsKey("is_dir"))
                this.IsDirectory = (bool)metaData["is_dir"];

            if (metaData.ContainsKey("size"))
                this.Size = (string)metaData["size"];

            if (metaData.ContainsKey("root"))
                this.Root = (string)metaData["root"];

            if (metaData.ContainsKey("icon"))
                this.Icon = (string)metaData["icon"];

            if (metaData.ContainsKey("hash"))
                this.Hash = (string)metaData["hash"];

            if (metaData.ContainsKey("contents"))
            {
                // Contents is created only when the key exists and stays null otherwise, so
                // callers must check it before iterating.
                this.Contents = new List<DBoxListing>();

                var contents = (ICollection<object>)metaData["contents"];

                // The foreach casts each element to IDictionary<string,object> and throws on any
                // other type.
                foreach(IDictionary<string,object> c in contents)
                {
                    var sub_item = new DBoxListing();
                    sub_item.loadFromMetaData(c);
                    this.Contents.Add(sub_item);
                }
            }

        }

        public bool ThumbnailExists { get; set; }

        public long SizeInBytes { get; set; }

        public string LastModified { get; set; }

        public string FullPath { get; set; }
        
        public bool IsDirectory { get; set; }

        public string Size { get; set; }

        public string Root { get; set; }

        public string Icon { get; set; }

        public string Hash { get; set; }

        /// <summary>
        /// Turns backslashes into slashes and keeps the last segment, so "/docs/a.txt" gives
        /// "a.txt" and "/docs/" gives an empty string.
        /// </summary>
        public string Name { get { return FullPath.Replace("\\","/").Split('/').Last(); } }

        public List<DBoxListing> Contents { get; set; }
    }
}
