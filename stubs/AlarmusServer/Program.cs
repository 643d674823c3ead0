// The Alarmus stand-in as a console program: AlarmusServer [PORT [ALARM SOURCE NAME]].
// It prints what it receives, and sends one packet for each command line typed.
using System;
using System.Threading;

namespace nsAlarmusServer {

    class Program
    {
        static void Main(string[] args)
        {
            // 5700 and Nimbus are what the service's shipped NimbusAlarmSource.ini names.
            AlarmusServer Server = new AlarmusServer(args.Length > 0 ? int.Parse(args[0]) : 5700, args.Length > 1 ? args[1] : "Nimbus");
            Console.WriteLine("Alarmus stand-in listening on port {0}, accepting alarm source '{1}'", Server.Port, Server.AcceptedName);
            new Thread(() =>
            {
                foreach (Packet packet in Server.Received.GetConsumingEnumerable())
                {
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + packet);
                }
            }) { IsBackground = true }.Start();
            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                Server.Command(sLine);
            }
            Thread.Sleep(Timeout.Infinite); // with no input left, it goes on serving
        }
    }
}
