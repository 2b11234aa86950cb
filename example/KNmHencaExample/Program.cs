// A COM client's part: create KNmHenca (as the COM runtime would), point it at the application
// server, log in, and read the server's date and the provider names.
// Usage: KNmHencaExample ADDRESS SERVICE USER PASSWORD
using System;
using KNmHencaBD;

namespace KNmHencaExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            KNmHenca henca = new KNmHenca();
            henca.Set_Appserver(args[0], args[1]);
            int login = henca.ProgramLogin(new object[] { args[2], args[3] }, out object dataOut, out string error);
            Console.WriteLine("ProgramLogin: " + login + " " + error);
            if (login == 1)
            {
                Console.WriteLine("BuscarFechaServidor: " + henca.BuscarFechaServidor());
                Console.WriteLine("AS_GetProviderNames: " + henca.AS_GetProviderNames());
            }
            henca.Dispose();
        }
    }
}
