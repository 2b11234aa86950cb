// Stand-in for the application server: serves ServiceReference.IKNmHencaWCF over net.tcp on
// 127.0.0.1, with its data in SQLite. Usage: KNmHencaServer PORT DBFILE
using System;
using System.Threading;

namespace KNmHencaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            KNmHencaHost host = new KNmHencaHost(int.Parse(args[0]), args[1]);
            host.Start();
            Console.WriteLine("KNmHencaServer listening on net.tcp://127.0.0.1:" + args[0] + "/KNmHencaWCF");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
