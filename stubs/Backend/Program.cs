// Stand-in for the Telvovio backend and GlitchTip: runs BackendServer until the process is stopped.
using System;
using System.Threading;

namespace Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Backend.exe <prefix, e.g. http://127.0.0.1:5080/> <posToken>");
                return 2;
            }
            var server = new BackendServer(args[0], args[1]);
            server.Start();
            Console.WriteLine("backend stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
