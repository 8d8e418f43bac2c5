// Arranca uno de los stand-ins (ver README): el portal web o una terminal Hikvision, en 127.0.0.1.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace FaceAgent.Stubs
{
    /// <summary>
    /// Starts the server the arguments name and blocks forever; other arguments print usage and
    /// return 1.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            StubServer server;
            if (args.Length == 4 && args[0] == "portal")
                server = new PortalStub(args[2], JObject.Parse(File.ReadAllText(args[3])));
            else if ((args.Length == 4 || args.Length == 5) && args[0] == "terminal")
                server = new TerminalStub(args[2], args[3], args.Length == 5 ? TerminalStub.LoadEvents(args[4]) : new JArray());
            else
            {
                Console.Error.WriteLine("Uso: FaceAgent.Stubs.exe portal <puerto> <clave-activacion> <portal-data.json>");
                Console.Error.WriteLine("     FaceAgent.Stubs.exe terminal <puerto> <usuario> <clave> [terminal-events.json]");
                return 1;
            }
            server.Start(int.Parse(args[1]));
            Console.WriteLine($"{args[0]} escuchando en http://127.0.0.1:{args[1]}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
