/*
 * Starts one stand-in server from the command line: `mono SelreRa.Stubs.exe <ClassName> [port]`,
 * for example `mono SelreRa.Stubs.exe DiagnosticsServer 8080`.
 * It runs until standard input closes or a line is entered.
 */
using System;

namespace SelreRa.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            Type type = args.Length == 0 ? null : typeof(Program).Assembly.GetType("SelreRa.Stubs." + args[0]);
            if (type == null || !typeof(LoopbackServer).IsAssignableFrom(type) || type.IsAbstract)
            {
                Console.Error.WriteLine("usage: SelreRa.Stubs <server class name> [port]");
                return 2;
            }
            using (LoopbackServer server = ((LoopbackServer)Activator.CreateInstance(type)).Start(args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                Console.WriteLine(args[0] + " stand-in listening on " + server.BaseAddress);
                Console.ReadLine();
            }
            return 0;
        }
    }
}
