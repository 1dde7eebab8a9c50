using System.Collections.Generic;
using Wintellect.Sterling;
using Wintellect.Sterling.Database;

namespace SharpDropBoxClient.db
{
    /// <summary>
    /// Cached entries are stored here, keyed by path; the engine finds the table through
    /// _RegisterTables.
    /// </summary>
    public class DropBoxCacheDb : BaseDatabaseInstance
    {
        #region Properties

        /// <summary>
        /// Override of the Name for the given database
        /// </summary>
        public override string Name
        {
            get { return "DropBox Cache Database"; }
        }
        #endregion

        /// <summary>
        /// Register your tables here
        /// </summary>
        protected override List<ITableDefinition> _RegisterTables()
        {
            return new List<ITableDefinition>
                {
                    CreateTableDefinition<MetaDataEntry, string>(c => c.Path),
                };
        }

        /// <summary>
        /// One shared instance for all callers, assigned through the setter.
        /// </summary>
        static ISterlingDatabaseInstance instance;

        /// <summary>
        /// The singleton instance of the database
        /// </summary>
        public static ISterlingDatabaseInstance Instance
        {
            get
            {
                if (instance == null)
                {
                    var engine = EngineManager.Instance;
                }
                return instance;

            }
            set { instance = value; }
        }
    }

}
