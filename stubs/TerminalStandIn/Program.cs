// Console of the terminal stand-in (a device, not part of this product): Enter power-cycles it, q quits.
using System;
using System.Threading;

namespace TerminalStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: TerminalStandIn.exe <port link, such as /dev/ttyUSB9> [--password <boot password>] [--crc]"
                    + " [--no-gprs] [--not-registered] [--no-fix] [--id <terminal ID>] [--mobile-id <mobile ID>]");
                return 2;
            }

            Terminal terminal = new Terminal(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--password": terminal.BootPassword = args[++i]; break;
                    case "--crc": terminal.Crc = true; break;
                    case "--no-gprs": terminal.NoGprs = true; break;
                    case "--not-registered": terminal.NotRegistered = true; break;
                    case "--no-fix": terminal.NoGpsFix = true; break;
                    case "--id": terminal.TerminalID = args[++i]; break;
                    case "--mobile-id": terminal.MobileID = args[++i]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            terminal.Start();
            Console.WriteLine("Terminal {0} on {1}. Enter: power cycle, q: quit", terminal.TerminalID, args[0]);
            string line;
            while ((line = Console.ReadLine()) != "q")
            {
                if (line == null)
                {
                    // No console: run until stopped
                    Thread.Sleep(Timeout.Infinite);
                }
                terminal.PowerCycle();
                Console.WriteLine("Power cycled");
            }
            terminal.Dispose();
            return 0;
        }
    }
}
