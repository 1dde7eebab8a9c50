/*
 * Provides two interchangeable metadata caches behind ISterlingDbCache. SterlingDbCache loads,
 * saves and deletes MetaDataEntry records through the shared DropBoxCacheDb.Instance. NoDbCache
 * stores nothing, so every lookup returns null.
 */
using System;
using System.Windows;
using SharpDropBoxClient.db;


namespace SharpDropBoxClient
{
    public class SterlingDbCache : ISterlingDbCache
    {
        public MetaDataEntry getMetaDataEntry(string dbPath)
        {
            return DropBoxCacheDb.Instance.Load<MetaDataEntry>(dbPath);
        }

        /// <summary>
        /// Inserts a slash only when neither side already has one, then collapses doubled slashes.
        /// For example, "dropbox" and "docs" give "dropbox/docs", and "dropbox/" and "/docs" give
        /// "dropbox//docs", which becomes "dropbox/docs".
        /// </summary>
        public string getDbPathFromAreaAndPath(string area, string path)
        {
            var slashedPath = "";
            if (!path.StartsWith("/") &&
                !area.EndsWith("/")) // If the path does not start with a slash and the area does not end with one.
                slashedPath = "/" + path;
            else
                slashedPath = path;

            return (area + slashedPath).Replace("//", "/");
        }

        public void SaveMetaDataEntry(MetaDataEntry entry)
        {
            DropBoxCacheDb.Instance.Save<MetaDataEntry>(entry);
        }

        public void DeleteMetaDataEntry(MetaDataEntry entry)
        {
            DropBoxCacheDb.Instance.Delete<MetaDataEntry>(entry);
        }

    }

    public class NoDbCache : ISterlingDbCache
    {

        public void DeleteMetaDataEntry(MetaDataEntry entry)
        {
            // Do nothing.
        }

        /// <summary>
        /// A null entry here means every lookup is treated as not cached.
        /// </summary>
        public MetaDataEntry getMetaDataEntry(string dbPath)
        {
            return null;
        }

        public void SaveMetaDataEntry(MetaDataEntry entry)
        {
            // Do nothing.
        }

        /// <summary>
        /// Joins the two parts without inserting a slash, so "dropbox" and "docs" give
        /// "dropboxdocs". It only collapses doubled slashes.
        /// </summary>
        public string getDbPathFromAreaAndPath(string area, string path)
        {
            return (area + path).Replace("//", "/");
        }
    }
}
