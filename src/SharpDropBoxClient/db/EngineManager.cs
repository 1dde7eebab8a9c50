/*
 * Holds one process-wide Sterling engine, created by the static constructor on first use. The
 * private constructor activates the engine and registers the cache database into
 * DropBoxCacheDb.Instance.
 */
using Wintellect.Sterling;
using Wintellect.Sterling.Database;

namespace SharpDropBoxClient.db
{
    public class EngineManager
    {
        public SterlingEngine Engine { get; private set; }
        private static readonly EngineManager instance;

        static EngineManager()
        {
            instance = new EngineManager();
        }

        private EngineManager()
        {
            Engine = new SterlingEngine();
            Engine.Activate();
            DropBoxCacheDb.Instance = Engine.SterlingDatabase.RegisterDatabase<DropBoxCacheDb>();
        }

        /// <summary>
        /// This is an ordinary method, so callers must invoke it explicitly.
        /// </summary>
        public void Finalize()
        {
            Engine.Dispose();
        }

        public static EngineManager Instance
        {
            get
            {
                return instance;
            }
        }

    }
}
