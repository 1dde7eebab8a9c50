/*
 * A cached metadata record holding a path, a hash string and JSON text.
 */
using System.IO.IsolatedStorage;

namespace SharpDropBoxClient.db
{
    public class MetaDataEntry
    {
        public string Path { get; set; }
        public string Hash { get; set; }

        public string JSON { get; set; }
    }
}
