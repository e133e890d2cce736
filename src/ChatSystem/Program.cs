/*
 * Entry point: creates the chat server and runs it on the main thread.
 */
using System.Net.Sockets;

using NLog;
using NLog.Config;
using NLog.Targets;

namespace ChatSystem
{
    class Program
    {
        static void Main(string[] args)
        {
            DalbeVan lserver = new DalbeVan();
            lserver.Run();
        }
    }
}
