// Stand-in for the storage API server: starts StorageServer from the command line.
using System;
using System.Threading;

namespace DropboxServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: port, storage folder, the account's email and password.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: DropboxServer PORT STORAGE_FOLDER EMAIL PASSWORD");
                return 2;
            }

            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            using (var server = new StorageServer(int.Parse(args[0]), args[1], args[2], args[3]))
            {
                server.Start();
                Console.WriteLine("Storage server stand-in listening on " + server.BaseUrl + " (Ctrl+C stops it)");
                stopped.Wait();
            }
            return 0;
        }
    }
}
