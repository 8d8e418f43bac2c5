// Stand-in del portal web de la empresa (el servidor que comanda a los agentes): no es el portal real.
// Solo las rutas que llama PortalClient; el estado vive en memoria y lo recibido se guarda en Received.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FaceAgent.Stubs
{
    /// <summary>
    /// Answers the agent's portal calls from the data object and in-memory queues. Activation
    /// checks the activationKey in the body, and every other request must carry the same key in
    /// X-Agent-Key or gets 401. Paths under /api/agent/{agentId}/ are matched on the part after the
    /// id. While Reject holds a positive count for that part, each POST takes one off and gets 500
    /// without being stored. A GET of commands returns and empties the queue, and posted events
    /// raise the matching terminal's lastSerialNo to the highest serialNo in the batch.
    /// </summary>
    public class PortalStub : StubServer
    {
        private readonly string _key;
        private readonly JObject _data;
        private readonly Queue<JObject> _commands = new Queue<JObject>();
        private int _nextCommandId = 1;

        /// <summary>Lo que envio el agente, por tipo: heartbeat, result, sync-progress, terminal-status, events.</summary>
        public readonly ConcurrentDictionary<string, ConcurrentQueue<JObject>> Received =
            new ConcurrentDictionary<string, ConcurrentQueue<JObject>>();

        /// <summary>Cuantos POST de cada ruta tras el agentId (events, sync-progress...) responder con 500 sin guardarlos, como un portal con errores.</summary>
        public readonly ConcurrentDictionary<string, int> Reject = new ConcurrentDictionary<string, int>();

        /// <param name="key">Clave de activacion, y luego la X-Agent-Key de cada llamada.</param>
        /// <param name="data">empresaId, empresaNombre, config, legajos, terminals (ver stubs/portal-data.json).</param>
        public PortalStub(string key, JObject data)
        {
            _key = key;
            _data = data;
        }

        /// <summary>Encola un comando para el agente, como lo harian las paginas del portal.</summary>
        public string QueueCommand(JObject command)
        {
            lock (_commands)
            {
                if (command["commandId"] == null)
                    command["commandId"] = (_nextCommandId++).ToString();
                _commands.Enqueue(command);
                return command["commandId"].ToString();
            }
        }

        public IEnumerable<JObject> ReceivedOf(string kind) =>
            Received.TryGetValue(kind, out var queue) ? queue : Enumerable.Empty<JObject>();

        protected override void Handle(Context ctx, byte[] body)
        {
            var method = ctx.Method;
            var path = ctx.Path.TrimEnd('/');
            var json = body.Length > 0 ? Parse(Encoding.UTF8.GetString(body)) as JObject : null;

            if (path == "/api/agent/activate" && method == "POST")
            {
                if (json?["activationKey"]?.ToString() != _key)
                {
                    Json(ctx, new JObject { ["error"] = "Clave de activacion invalida" }, 401);
                    return;
                }
                Json(ctx, new JObject
                {
                    ["agentId"] = Guid.NewGuid().ToString(),
                    ["empresaId"] = _data["empresaId"],
                    ["empresaNombre"] = _data["empresaNombre"]
                });
                return;
            }

            if (ctx.Header("X-Agent-Key") != _key)
            {
                Json(ctx, new JObject { ["error"] = "X-Agent-Key invalida" }, 401);
                return;
            }

            if (path == "/api/agent/heartbeat" && method == "POST")
            {
                Keep("heartbeat", json);
                Json(ctx, new JObject { ["config"] = _data["config"] });
                return;
            }

            // /api/agent/{agentId}/...
            var parts = path.Split('/');
            var route = parts.Length > 4 && path.StartsWith("/api/agent/") ? string.Join("/", parts.Skip(4)) : "";
            if (method == "POST" && Reject.TryGetValue(route, out var rejects) && rejects > 0)
            {
                Reject[route] = rejects - 1;
                Json(ctx, new JObject { ["error"] = "Error interno del portal" }, 500);
                return;
            }
            if (route == "commands" && method == "GET")
            {
                lock (_commands)
                {
                    Json(ctx, new JObject { ["commands"] = new JArray(_commands.ToArray()) });
                    _commands.Clear();
                }
            }
            else if (route == "commands" && method == "POST")
                Json(ctx, new JObject { ["commandId"] = QueueCommand(json) });
            else if (route.StartsWith("commands/") && route.EndsWith("/result") && method == "POST")
                Keep("result", json, ctx);
            else if ((route == "sync-progress" || route == "terminal-status") && method == "POST")
                Keep(route, json, ctx);
            else if (route == "events" && method == "POST")
            {
                var terminal = Terminals().FirstOrDefault(t => (int?)t["terminalId"] == (int?)json["terminalId"]);
                var serials = (json["events"] as JArray ?? new JArray()).Select(e => (int?)e["serialNo"] ?? 0);
                if (terminal != null && serials.Any())
                    terminal["lastSerialNo"] = Math.Max((int?)terminal["lastSerialNo"] ?? 0, serials.Max());
                Keep("events", json, ctx);
            }
            else if (route == "sync-data" && method == "GET")
            {
                int.TryParse(ctx.Query("sucursalId"), out var sucursalId);
                var legajos = (_data["legajos"] as JArray ?? new JArray())
                    .Where(l => sucursalId == 0 || (int?)l["sucursalId"] == sucursalId);
                Json(ctx, new JObject { ["legajos"] = new JArray(legajos) });
            }
            else if (route == "event-terminals" && method == "GET")
                Json(ctx, new JObject { ["terminals"] = new JArray(Terminals()) });
            else
                Json(ctx, new JObject { ["error"] = "Ruta desconocida" }, 404);
        }

        private IEnumerable<JObject> Terminals() => (_data["terminals"] as JArray ?? new JArray()).OfType<JObject>();

        private void Keep(string kind, JObject json, Context ctx = null)
        {
            Received.GetOrAdd(kind, _ => new ConcurrentQueue<JObject>()).Enqueue(json);
            if (ctx != null)
                Json(ctx, new JObject { ["ok"] = true });
        }
    }
}
