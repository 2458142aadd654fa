// Stand-in terminals for the SDK's gateways: dotnet run --project stubs/Terminals -- <kind> <port|tty> [options]
// Each kind is a class named <Kind>Terminal in this namespace with a static Run(string[] args) that serves until killed.
using System;
using System.Globalization;

namespace Terminals
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Terminals <kind> <port|tty> [options]");
                return 2;
            }
            var type = Type.GetType("Terminals." + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(args[0]) + "Terminal", false, true);
            if (type == null)
            {
                Console.Error.WriteLine("unknown kind " + args[0]);
                return 2;
            }
            type.GetMethod("Run").Invoke(null, new object[] { args });
            return 0;
        }
    }
}
