// Stand-in for the Wintellect.Sterling database types: rows are kept in memory per table, keyed by the table's key.
using System;
using System.Collections.Generic;

namespace Wintellect.Sterling.Database
{
    /// <summary>
    /// A table: the type of its rows and how to read a row's key.
    /// </summary>
    public interface ITableDefinition
    {
        Type TableType { get; }

        object FetchKey(object instance);
    }

    /// <summary>
    /// The calls a registered database answers.
    /// </summary>
    public interface ISterlingDatabaseInstance
    {
        object Save<T>(T instance) where T : class;

        T Load<T>(object key) where T : class;

        void Delete<T>(T instance) where T : class;
    }

    /// <summary>
    /// Base of every database: the subclass names itself and lists its tables.
    /// </summary>
    public abstract class BaseDatabaseInstance : ISterlingDatabaseInstance
    {
        private readonly Dictionary<Type, ITableDefinition> tables = new Dictionary<Type, ITableDefinition>();
        private readonly Dictionary<Type, Dictionary<object, object>> rows = new Dictionary<Type, Dictionary<object, object>>();

        public abstract string Name { get; }

        protected abstract List<ITableDefinition> _RegisterTables();

        protected ITableDefinition CreateTableDefinition<T, TKey>(Func<T, TKey> keyFunction) where T : class
        {
            return new TableDefinition<T, TKey>(keyFunction);
        }

        internal void BuildTables()
        {
            foreach (var table in _RegisterTables())
            {
                tables[table.TableType] = table;
                rows[table.TableType] = new Dictionary<object, object>();
            }
        }

        internal void Purge()
        {
            lock (rows)
            {
                foreach (var table in rows.Values)
                {
                    table.Clear();
                }
            }
        }

        public object Save<T>(T instance) where T : class
        {
            var key = GetTable(typeof(T)).FetchKey(instance);
            lock (rows)
            {
                // This stores the caller's object itself, so any later change to it shows up in
                // what Load returns. Sterling serializes its rows, so its Load gives back a fresh
                // copy.
                rows[typeof(T)][key] = instance;
            }
            return key;
        }

        public T Load<T>(object key) where T : class
        {
            GetTable(typeof(T));
            lock (rows)
            {
                object instance;
                return rows[typeof(T)].TryGetValue(key, out instance) ? (T)instance : null;
            }
        }

        public void Delete<T>(T instance) where T : class
        {
            var key = GetTable(typeof(T)).FetchKey(instance);
            lock (rows)
            {
                rows[typeof(T)].Remove(key);
            }
        }

        private ITableDefinition GetTable(Type type)
        {
            ITableDefinition table;
            if (!tables.TryGetValue(type, out table))
            {
                // Sterling reports a type with no table through its own
                // SterlingTableNotFoundException, but this stub throws InvalidOperationException.
                throw new InvalidOperationException("No table is registered for " + type.FullName + " in " + Name);
            }
            return table;
        }
    }

    internal class TableDefinition<T, TKey> : ITableDefinition where T : class
    {
        private readonly Func<T, TKey> keyFunction;

        public TableDefinition(Func<T, TKey> keyFunction)
        {
            this.keyFunction = keyFunction;
        }

        public Type TableType
        {
            get { return typeof(T); }
        }

        public object FetchKey(object instance)
        {
            return keyFunction((T)instance);
        }
    }
}
