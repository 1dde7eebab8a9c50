// Stand-in for the phone's IsolatedStorageSettings: the application's settings, kept in memory.
using System.Collections.Generic;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Key and value pairs shared by the whole application.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private static readonly IsolatedStorageSettings applicationSettings = new IsolatedStorageSettings();

        /// <summary>
        /// Values are held only in memory, so they are gone when the process ends. The phone's
        /// class writes them to isolated storage when Save is called.
        /// </summary>
        private readonly Dictionary<string, object> settings = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings; }
        }

        public bool Contains(string key)
        {
            lock (settings)
            {
                return settings.ContainsKey(key);
            }
        }

        public object this[string key]
        {
            get
            {
                lock (settings)
                {
                    return settings[key];
                }
            }
            set
            {
                lock (settings)
                {
                    settings[key] = value;
                }
            }
        }
    }
}
