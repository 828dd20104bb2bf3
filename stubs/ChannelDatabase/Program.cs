// Stand-in for SQL Server: listens on 127.0.0.1 at the port given as the one argument.
using System;
using System.Threading;

namespace ChannelDatabaseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var listener = new TdsListener(int.Parse(args[0])))
            {
                Console.WriteLine($"Channel database stand-in listening on 127.0.0.1:{listener.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
