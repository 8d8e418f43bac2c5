/*
 * Wraps the portal's agent HTTP API: each method builds a URL under the base address's /api/agent
 * path, sends JSON or issues a GET, and parses the reply with Newtonsoft.Json. One HttpClient,
 * created in the constructor with a 30-second timeout and the X-Agent-Key header, is shared by all
 * calls. Most methods throw on a non-success status. GetPendingCommandsAsync and
 * GetEventTerminalsAsync instead return empty results, so polling callers see nothing to do.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FaceAgent.Services
{
    public class PortalClient
    {
        private readonly HttpClient _client;
        private readonly string _baseUrl;
        private readonly string _agentKey;

        public PortalClient(string baseUrl, string agentKey)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _agentKey = agentKey;
            // Requests that run past 30 seconds are cancelled and surface as an exception to the
            // awaiting caller.
            _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Added once to DefaultRequestHeaders, so every request from this client carries the
            // key without per-call setup.
            _client.DefaultRequestHeaders.Add("X-Agent-Key", agentKey);
        }

        public async Task<JObject> ActivateAsync(string activationKey)
        {
            var body = new JObject
            {
                ["activationKey"] = activationKey,
                ["machineName"] = Environment.MachineName,
                ["osVersion"] = Environment.OSVersion.ToString(),
                ["agentVersion"] = "1.0.0"
            };

            var response = await _client.PostAsync($"{_baseUrl}/api/agent/activate",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            // A non-2xx reply throws HttpRequestException here, before the body is read or parsed.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            // Parse throws if the body is not a JSON object, for example an empty body or a
            // top-level array.
            return JObject.Parse(content);
        }

        public async Task<JObject> HeartbeatAsync(string agentId, JObject status)
        {
            // The "o" format gives a round-trip ISO 8601 UTC string ending in "Z".
            var body = new JObject
            {
                ["agentId"] = agentId,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
                ["status"] = status
            };

            var response = await _client.PostAsync($"{_baseUrl}/api/agent/heartbeat",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            return JObject.Parse(content);
        }

        public async Task<JArray> GetPendingCommandsAsync(string agentId)
        {
            var response = await _client.GetAsync($"{_baseUrl}/api/agent/{agentId}/commands");
            // A failed status yields an empty array instead of an exception. Transport errors and
            // timeouts still throw.
            if (!response.IsSuccessStatusCode) return new JArray();

            var content = await response.Content.ReadAsStringAsync();
            var obj = JObject.Parse(content);
            // If "commands" is missing or is not an array, the cast gives null and an empty array
            // is returned.
            return obj["commands"] as JArray ?? new JArray();
        }

        public async Task ReportCommandResultAsync(string agentId, string commandId, JObject result)
        {
            var body = new JObject
            {
                ["commandId"] = commandId,
                ["agentId"] = agentId,
                ["completedAt"] = DateTime.UtcNow.ToString("o"),
                ["result"] = result
            };

            var response = await _client.PostAsync($"{_baseUrl}/api/agent/{agentId}/commands/{commandId}/result",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        public async Task<JObject> GetSyncDataAsync(string agentId, int? sucursalId = null)
        {
            var url = $"{_baseUrl}/api/agent/{agentId}/sync-data";
            // Only a positive id adds the query. Null, 0 or a negative value requests the
            // unfiltered URL.
            if (sucursalId.HasValue && sucursalId.Value > 0)
                url += $"?sucursalId={sucursalId.Value}";
            var response = await _client.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            return JObject.Parse(content);
        }

        public async Task ReportSyncProgressAsync(string agentId, JObject progressData)
        {
            // The caller's object is posted as-is, with no agentId wrapper; the id travels only in
            // the path.
            var response = await _client.PostAsync($"{_baseUrl}/api/agent/{agentId}/sync-progress",
                new StringContent(progressData.ToString(), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        public async Task ReportTerminalStatusAsync(string agentId, JArray terminals)
        {
            var body = new JObject
            {
                ["agentId"] = agentId,
                ["terminals"] = terminals
            };

            var response = await _client.PostAsync($"{_baseUrl}/api/agent/{agentId}/terminal-status",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        public async Task<JObject> GetEventTerminalsAsync(string agentId)
        {
            var response = await _client.GetAsync($"{_baseUrl}/api/agent/{agentId}/event-terminals");
            // On failure, returns an object with an empty "terminals" array, the shape callers
            // read from a successful reply.
            if (!response.IsSuccessStatusCode) return new JObject { ["terminals"] = new JArray() };

            var content = await response.Content.ReadAsStringAsync();
            return JObject.Parse(content);
        }

        public async Task SendEventsAsync(string agentId, int terminalId, JArray events)
        {
            // The body carries only terminalId and events; the agent is identified by the URL
            // path.
            var body = new JObject
            {
                ["terminalId"] = terminalId,
                ["events"] = events
            };

            var response = await _client.PostAsync($"{_baseUrl}/api/agent/{agentId}/events",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }
    }
}
