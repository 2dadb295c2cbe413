// Start of the stand-in application server: listens on 127.0.0.1 at the port given as the first
// argument (8090 if none) until stopped.
using System;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Servidor servidor = new Servidor(args.Length > 0 ? int.Parse(args[0]) : 8090);
            servidor.Iniciar();
            Console.WriteLine("Escuchando en net.tcp://127.0.0.1:" + servidor.Puerto + "/KNmObrato");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
