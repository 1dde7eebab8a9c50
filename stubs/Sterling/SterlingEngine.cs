// Stand-in for the Wintellect.Sterling object database engine: databases live in memory.
using System;
using System.Collections.Generic;
using Wintellect.Sterling.Database;

namespace Wintellect.Sterling
{
    /// <summary>
    /// Hosts the registered databases for the life of the process.
    /// </summary>
    public class SterlingEngine : IDisposable
    {
        public SterlingEngine()
        {
            SterlingDatabase = new SterlingDatabase();
        }

        public SterlingDatabase SterlingDatabase { get; private set; }

        public void Activate()
        {
        }

        public void Dispose()
        {
            SterlingDatabase.Dispose();
        }
    }

    /// <summary>
    /// Creates database instances and builds their tables.
    /// </summary>
    public class SterlingDatabase : IDisposable
    {
        private readonly List<BaseDatabaseInstance> databases = new List<BaseDatabaseInstance>();

        public ISterlingDatabaseInstance RegisterDatabase<T>() where T : BaseDatabaseInstance, new()
        {
            var database = new T();
            database.BuildTables();
            lock (databases)
            {
                databases.Add(database);
            }
            return database;
        }

        public void Dispose()
        {
            lock (databases)
            {
                databases.ForEach(database => database.Purge());
                databases.Clear();
            }
        }
    }
}
