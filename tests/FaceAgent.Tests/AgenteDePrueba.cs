/*
 * Builds one rig per test: a terminal server with fixed credentials and the given events, a portal
 * server whose single terminal entry points at that terminal's port, and an activated AgentConfig
 * whose AgentService talks to the portal. Comando and Ejecutar turn actions into portal commands
 * and wait for the results the agent posts back, and Esperar is the polling wait the tests share.
 * Dispose stops the service, then the portal, then the terminal.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FaceAgent.Services;
using FaceAgent.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FaceAgent.Tests
{
    /// <summary>
    /// El agente armado como lo arma FrmMain (AgentConfig activada + AgentService), contra el portal
    /// y la terminal stand-in en puertos libres de 127.0.0.1. El servicio se inicia en Start() o al ejecutar.
    /// </summary>
    public sealed class AgenteDePrueba : IDisposable
    {
        public const string Clave = "CLAVE-PRUEBA";
        public readonly PortalStub Portal;
        public readonly TerminalStub Terminal;
        public readonly AgentConfig Config;
        public readonly AgentService Service;
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        /// <summary>
        /// The port is chosen at construction, so the terminal server, the portal's terminal entry
        /// and every Comando use the same one.
        /// </summary>
        private readonly int _puertoTerminal = PuertoLibre();

        public AgenteDePrueba(JObject config = null, JArray eventos = null, JArray legajos = null, int lastSerialNo = 0)
        {
            // Both servers get a Log delegate that discards every message.
            Terminal = new TerminalStub("admin", "clave", eventos ?? new JArray()) { Log = _ => { } };
            Terminal.Start(_puertoTerminal);
            Portal = new PortalStub(Clave, new JObject
            {
                ["empresaId"] = 3,
                ["empresaNombre"] = "Acme",
                ["config"] = config ?? new JObject { ["pollIntervalSeconds"] = 1, ["eventPullIntervalCycles"] = 0 },
                ["legajos"] = legajos ?? new JArray(),
                ["terminals"] = new JArray
                {
                    new JObject { ["terminalId"] = 1, ["ip"] = "127.0.0.1", ["port"] = _puertoTerminal, ["user"] = "admin", ["pass"] = "clave", ["lastSerialNo"] = lastSerialNo }
                }
            }) { Log = _ => { } };
            int puertoPortal = PuertoLibre();
            Portal.Start(puertoPortal);

            // Built in memory as already activated, with the same key, company and 1-second poll
            // interval as the portal data.
            Config = new AgentConfig
            {
                PortalUrl = "http://127.0.0.1:" + puertoPortal, AgentKey = Clave, AgentId = "agente-1",
                EmpresaId = 3, EmpresaNombre = "Acme", PollIntervalSeconds = 1, Activated = true
            };
            Service = new AgentService(Config);
            // Every log line of the service lands in Log, which tests search for expected
            // messages.
            Service.OnLog += Log.Enqueue;
        }

        /// <summary>Un comando del portal para la terminal stand-in; los campos dados reemplazan a los de siempre.</summary>
        public JObject Comando(string accion, object campos = null)
        {
            var comando = new JObject
            {
                ["action"] = accion, ["terminalIp"] = "127.0.0.1", ["terminalPort"] = _puertoTerminal,
                ["terminalUser"] = "admin", ["terminalPass"] = "clave"
            };
            // Merge overwrites fields with the same name, so passing terminalPass "mala" replaces
            // the default password while new fields are added.
            if (campos != null)
                comando.Merge(JObject.FromObject(campos));
            return comando;
        }

        /// <summary>Encola los comandos en el portal y devuelve el resultado que el agente reporto de cada uno.</summary>
        public JObject[] Ejecutar(params JObject[] comandos)
        {
            Service.Start();
            var ids = comandos.Select(Portal.QueueCommand).ToArray();
            // Results are found by commandId, so the order the agent reports them in does not
            // matter.
            Func<string, JObject> resultado = id => Portal.ReceivedOf("result").FirstOrDefault(r => (string)r["commandId"] == id);
            Esperar(() => ids.All(id => resultado(id) != null));
            // Each stored report wraps the action's outcome under result; that inner object is
            // returned, indexed like comandos.
            return ids.Select(id => (JObject)resultado(id)["result"]).ToArray();
        }

        public static void Esperar(Func<bool> condicion, int segundos = 30)
        {
            var limite = DateTime.UtcNow.AddSeconds(segundos);
            // Polls every 50 ms until the condition holds or segundos pass; the final check makes
            // a timeout fail the test with the message.
            while (!condicion() && DateTime.UtcNow < limite)
                Thread.Sleep(50);
            Assert.True(condicion(), "Tiempo agotado esperando al agente");
        }

        private static int PuertoLibre()
        {
            // Binding port 0 lets the system pick a free loopback port, which is read and then
            // released for the server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The service stops before the servers it calls.
            Service.Stop();
            Portal.Stop();
            Terminal.Stop();
        }
    }
}
