// Stand-ins for what the program talks to and is not here: the DorvoTix API server (ApiStub.cs)
// and a Samsung TV (TvStub.cs). One console program; the first word picks which.
using System;

namespace DorvoTix.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "api") ApiStub.Run(int.Parse(args[1]), args[2]);
            else if (args.Length >= 7 && args[0] == "tv") TvStub.Run(args[1], args[2], args[3], args[4], args[5] == "1", args[6], args.Length > 7 && args[7] == "reiniciar");
            else Console.Error.WriteLine("uso: Stubs api <porta> <revendedores.json>\n     Stubs tv <ip> <nome> <modelo> <duid> <modo-dev 0|1> <ip-dev> [reiniciar]");
        }
    }
}
