/*
 * Loads, saves and deletes cached metadata entries keyed by a database path built from an area and
 * a path.
 */
using SharpDropBoxClient.db;

namespace SharpDropBoxClient
{
    public interface ISterlingDbCache
    {
        MetaDataEntry getMetaDataEntry(string dbPath);
        void SaveMetaDataEntry(MetaDataEntry entry);
        void DeleteMetaDataEntry(MetaDataEntry entry);
        string getDbPathFromAreaAndPath(string area, string path);
    }
}
