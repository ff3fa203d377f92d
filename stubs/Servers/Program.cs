/*
 * Starts one stand-in server from the command line: `mono SelreRa.Stubs.exe <name> [port]`.
 * It runs until standard input closes or a line is entered.
 */
using System;
using System.Collections.Generic;

namespace SelreRa.Stubs
{
    static class Program
    {
        static readonly Dictionary<string, Func<LoopbackServer>> Servers = new Dictionary<string, Func<LoopbackServer>>
        {
        };

        static int Main(string[] args)
        {
            if (args.Length == 0 || !Servers.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: SelreRa.Stubs <" + string.Join("|", Servers.Keys) + "> [port]");
                return 2;
            }
            using (LoopbackServer server = Servers[args[0]]().Start(args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                Console.WriteLine(args[0] + " stand-in listening on " + server.BaseAddress);
                Console.ReadLine();
            }
            return 0;
        }
    }
}
