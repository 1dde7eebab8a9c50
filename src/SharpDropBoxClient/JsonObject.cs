using System.Collections.Generic;

namespace SharpDropBoxClient
{
    /// <summary>
    /// Weakly typed JSON object: member names mapped to values that are strings, longs, doubles,
    /// bools, nulls, <see cref="JsonObject"/>s or <see cref="JsonArray"/>s.
    /// </summary>
    public class JsonObject : Dictionary<string, object>
    {
    }
}
