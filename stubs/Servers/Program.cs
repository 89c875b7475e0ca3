using System;
using System.IO;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            string members = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "members.txt");
            using (var servers = new ServersStandIn(port, members))
            {
                servers.Start();
                Console.WriteLine("Membership service at " + servers.MMSServiceUrl + ", shots service at " + servers.ShotsServiceUrl + " (Ctrl+C stops)");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
