/*
 * Runs a background polling agent that links a remote portal with access-control terminals on the
 * local network. Start launches RunLoop on the thread pool. Each cycle sends a heartbeat whose
 * reply can change the poll interval and event-pull frequency. It then runs any pending portal
 * commands against terminals through the device client and reports each result back. Every few
 * cycles it reads new access events from the portal's terminal list and uploads them. All progress
 * and errors go out as text through OnLog, and Start/Stop state changes go through
 * OnStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FaceAgent.Services
{
    /// <summary>
    /// Owns one polling loop at a time, guarded by IsRunning. RunLoop is its only caller of the
    /// command, sync and event-pull methods, so those run one after another and never overlap.
    /// </summary>
    public class AgentService
    {
        /// <summary>
        /// Shared with the caller and changed in place by ApplyRemoteConfig, which also saves it.
        /// Remote settings therefore persist and are read fresh on every cycle.
        /// </summary>
        private readonly AgentConfig _config;
        private readonly PortalClient _portal;
        private readonly HikvisionClient _hikvision;
        /// <summary>
        /// Created anew on each Start; Stop cancels it so the loop leaves at its next check or
        /// during its delay.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Kept only as a reference to the loop task; Stop returns without awaiting it.
        /// </summary>
        private Task _runningTask;
        /// <summary>
        /// Counts cycles since the last event pull and is reset to zero when a pull is triggered;
        /// only RunLoop touches it.
        /// </summary>
        private int _eventPullCycleCount;

        /// <summary>
        /// Raised from the background loop thread for almost every message, so handlers that update
        /// a UI must marshal to their own thread.
        /// </summary>
        public event Action<string> OnLog;
        /// <summary>
        /// Raised on the thread that calls Start or Stop, with a short status text.
        /// </summary>
        public event Action<string> OnStatusChanged;
        /// <summary>
        /// Set true by Start and false by Stop; it reflects requested state, not whether the loop
        /// task has actually finished.
        /// </summary>
        public bool IsRunning { get; private set; }

        // Configurable: cada N ciclos de polling pide eventos (configurable desde el portal)
        private int _eventPullIntervalCycles = 3;

        public AgentService(AgentConfig config)
        {
            _config = config;
            _portal = new PortalClient(config.PortalUrl, config.AgentKey);
            _hikvision = new HikvisionClient();
        }

        /// <summary>
        /// A second Start while running is ignored, so two loops never share one token source.
        /// </summary>
        public void Start()
        {
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            // The token is captured from the new source before the task runs, so a later Start
            // replaces _cts without affecting an already-cancelled loop.
            _runningTask = Task.Run(() => RunLoop(_cts.Token));
            IsRunning = true;
            OnStatusChanged?.Invoke("Conectado");
        }

        public void Stop()
        {
            if (!IsRunning) return;
            // Cancels only; the loop may still be inside a heartbeat, command or event pull and
            // will stop after that step finishes, because those calls do not take the token.
            _cts?.Cancel();
            IsRunning = false;
            OnStatusChanged?.Invoke("Detenido");
        }

        /// <summary>
        /// The body of each cycle is wrapped so that any failure in heartbeat, commands or event
        /// pull is logged and ends only that cycle. The loop keeps polling until cancellation.
        /// </summary>
        private async Task RunLoop(CancellationToken ct)
        {
            Log($"Agente iniciado. Polling cada {_config.PollIntervalSeconds}s");

            while (!ct.IsCancellationRequested)
            {
                // Steps run in a fixed order: heartbeat, remote config, commands, event pull. A
                // throw in any of them skips the remaining steps for this cycle. Applying config
                // before the delay means a new poll interval takes effect on this same cycle's
                // wait.
                try
                {
                    // 1) Heartbeat (la respuesta incluye la config remota)
                    var response = await _portal.HeartbeatAsync(_config.AgentId, new JObject
                    {
                        ["machineName"] = Environment.MachineName,
                        ["agentVersion"] = "1.0.0",
                        ["isRunning"] = true
                    });

                    // Aplicar config remota al mismo tiempo
                    ApplyRemoteConfig(response);
                    Log("Heartbeat OK");

                    // 2) Pedir comandos pendientes
                    var commands = await _portal.GetPendingCommandsAsync(_config.AgentId);
                    // Commands run one at a time in the order the portal returned them, and each
                    // reports its own result before the next starts.
                    if (commands.Count > 0)
                    {
                        Log($"Recibidos {commands.Count} comandos");
                        foreach (JObject cmd in commands)
                        {
                            await ExecuteCommandAsync(cmd);
                        }
                    }

                    // 3) Pull-based: cada N ciclos pide eventos de terminales
                    _eventPullCycleCount++;
                    // The pull interval comes from the remote config and defaults to 3 in the
                    // field. With 3 the counter goes 1, 2, 3, and on the third cycle it pulls and
                    // resets to 0. Zero or a negative value disables event pulls entirely. If the
                    // interval is lowered below the current count, the next cycle pulls at once.
                    if (_eventPullIntervalCycles > 0 && _eventPullCycleCount >= _eventPullIntervalCycles)
                    {
                        _eventPullCycleCount = 0;
                        await PullEventsFromTerminals();
                    }
                }
                catch (Exception ex)
                {
                    Log($"Error en ciclo: {ex.Message}");
                }

                try
                {
                    // The interval is read each time, so a remote change applies immediately. A
                    // value of 5 waits 5000 ms. Cancellation during the wait throws here and ends
                    // the loop, without sending a further heartbeat.
                    await Task.Delay(_config.PollIntervalSeconds * 1000, ct);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }

            Log("Agente detenido");
        }

        /// <summary>
        /// Executes one portal command against the terminal named in it and always tries to report
        /// a result, even when execution threw. Missing fields fall back to defaults: empty id and
        /// password, port 80, and a default user.
        /// </summary>
        private async Task ExecuteCommandAsync(JObject cmd)
        {
            string commandId = cmd["commandId"]?.ToString() ?? "";
            string action = cmd["action"]?.ToString() ?? "";
            string ip = cmd["terminalIp"]?.ToString() ?? "";
            int port = cmd["terminalPort"]?.Value<int>() ?? 80;
            string user = cmd["terminalUser"]?.ToString() ?? "admin";
            string pass = cmd["terminalPass"]?.ToString() ?? "";

            Log($"Ejecutando: {action} en {ip}");

            JObject result;
            // Some actions set "success" themselves while others pass the device client's response
            // through unchanged, so the portal sees whatever fields that client returned. Any
            // exception, including a FormatException from bad base64 or a failed int conversion,
            // becomes a success=false result here.
            try
            {
                switch (action)
                {
                    case "listPersons":
                        result = await _hikvision.ListPersonsAsync(ip, port, user, pass);
                        result["success"] = true;
                        break;

                    case "syncPersons":
                        result = await ExecuteSyncPersonsAsync(cmd, ip, port, user, pass, commandId);
                        break;

                    case "getPersonDetail":
                        // Looks for employeeNo inside data first and then at the top level.
                        // deletePerson and deleteFace below check in the opposite order.
                        string empNo = cmd["data"]?["employeeNo"]?.ToString() ?? cmd["employeeNo"]?.ToString() ?? "";
                        result = await _hikvision.GetPersonDetailAsync(ip, port, user, pass, empNo);
                        // Success mirrors the "found" flag; a missing flag counts as not found.
                        result["success"] = result["found"]?.Value<bool>() ?? false;
                        break;

                    case "deletePersonFromTerminal":
                        string empNoDel = cmd["data"]?["employeeNo"]?.ToString() ?? cmd["employeeNo"]?.ToString() ?? "";
                        result = await _hikvision.DeletePersonAsync(ip, port, user, pass, empNoDel);
                        break;

                    case "sendPersonToTerminal":
                        result = await ExecuteSyncPersonAsync(cmd, ip, port, user, pass);
                        break;

                    case "createPerson":
                        JObject cmdData = cmd["data"] as JObject;
                        // Accepts either data.personData or, when that is absent or not an object,
                        // the whole data object as the person body.
                        JObject personData = cmdData?["personData"] as JObject ?? cmdData;
                        result = await _hikvision.CreatePersonAsync(ip, port, user, pass, personData);
                        // Success is set only when the device returned a statusCode, and 1 is the
                        // one value treated as success.
                        if (result["statusCode"] != null)
                            result["success"] = result["statusCode"].Value<int>() == 1;
                        break;

                    case "deletePerson":
                        string empNoDel2 = cmd["employeeNo"]?.ToString() ?? cmd["data"]?["employeeNo"]?.ToString() ?? "";
                        result = await _hikvision.DeletePersonAsync(ip, port, user, pass, empNoDel2);
                        break;

                    case "uploadFace":
                        string empNoFace = cmd["employeeNo"]?.ToString() ?? "";
                        // An absent imageData becomes an empty string, which decodes to an empty
                        // byte array, so the upload is still attempted.
                        byte[] faceData = Convert.FromBase64String(cmd["imageData"]?.ToString() ?? "");
                        result = await _hikvision.UploadFaceAsync(ip, port, user, pass, empNoFace, faceData);
                        break;

                    case "deleteFace":
                        string empNoDF = cmd["employeeNo"]?.ToString() ?? cmd["data"]?["employeeNo"]?.ToString() ?? "";
                        result = await _hikvision.DeleteFaceAsync(ip, port, user, pass, empNoDF);
                        break;

                    case "syncPerson":
                        result = await ExecuteSyncPersonAsync(cmd, ip, port, user, pass);
                        break;

                    case "openDoor":
                        // Door number defaults to 1 when the command omits it; closeDoor uses the
                        // same default.
                        int doorNo = cmd["doorNo"]?.Value<int>() ?? 1;
                        result = await _hikvision.OpenDoorAsync(ip, port, user, pass, doorNo);
                        break;

                    case "closeDoor":
                        int closeDoorNo = cmd["doorNo"]?.Value<int>() ?? 1;
                        result = await _hikvision.CloseDoorAsync(ip, port, user, pass, closeDoorNo);
                        break;

                    case "getConfig":
                        result = await _hikvision.GetCardReaderCfgAsync(ip, port, user, pass);
                        result["success"] = true;
                        break;

                    case "getTimeConfig":
                        result = await _hikvision.GetTimeConfigAsync(ip, port, user, pass);
                        break;

                    case "setTimeConfig":
                        JObject timeData = cmd["data"] as JObject;
                        // Each time field falls back to a default when data or the field is
                        // missing, including NTP mode, port 123 and an interval of 60.
                        result = await _hikvision.SetTimeConfigAsync(ip, port, user, pass,
                            timeZone: timeData?["timeZone"]?.ToString() ?? "",
                            timeMode: timeData?["timeMode"]?.ToString() ?? "NTP",
                            ntpHost: timeData?["ntpHost"]?.ToString() ?? "pool.ntp.org",
                            ntpPort: timeData?["ntpPort"]?.Value<int>() ?? 123,
                            ntpInterval: timeData?["ntpInterval"]?.Value<int>() ?? 60);
                        break;

                    case "downloadFingerprint":
                        string empNoFng = cmd["employeeNo"]?.ToString() ?? "";
                        result = await _hikvision.DownloadFingerprintAsync(ip, port, user, pass, empNoFng);
                        result["success"] = true;
                        break;

                    case "uploadFingerprint":
                        JObject fpData = cmd["data"] as JObject;
                        result = await _hikvision.UploadFingerprintAsync(ip, port, user, pass, fpData);
                        break;

                    case "testConnection":
                        result = await _hikvision.GetDeviceInfoAsync(ip, port, user, pass);
                        result["success"] = true;
                        break;

                    default:
                        // Unknown actions produce a failure result instead of throwing, so they
                        // are still reported to the portal.
                        result = new JObject { ["success"] = false, ["error"] = $"Accion desconocida: {action}" };
                        break;
                }

                Log($"Comando {action} completado OK");
            }
            catch (Exception ex)
            {
                result = new JObject { ["success"] = false, ["error"] = ex.Message };
                Log($"Error en {action}: {ex.Message}");
            }

            // Reportar resultado
            try
            {
                // A reporting failure is only logged. The portal gets no result for this command,
                // and the agent does not retry it.
                await _portal.ReportCommandResultAsync(_config.AgentId, commandId, result);
            }
            catch (Exception ex)
            {
                Log($"Error reportando resultado: {ex.Message}");
            }
        }

        /// <summary>
        /// Sincroniza un empleado completo: persona + huella + rostro + foto.
        /// RostroId se propaga en el resultado para que el portal marque sync=true.
        /// </summary>
        private async Task<JObject> ExecuteSyncPersonAsync(JObject cmd, string ip, int port, string user, string pass)
        {
            // Registers or updates one employee and then optionally replaces their face and
            // uploads fingerprints. Only a failure to create or update the person record makes the
            // whole result fail. Face and fingerprint problems are logged and surface only as
            // false flags.
            JObject cmdData = cmd["data"] as JObject;
            // employeeNo is read from data first and then from the top-level command.
            string employeeNo = cmdData?["employeeNo"]?.ToString() ?? cmd["employeeNo"]?.ToString() ?? "";
            string personName = cmdData?["personName"]?.ToString() ?? "";
            JObject personDataObj = cmdData?["personData"] as JObject;
            string imageData = cmdData?["imageData"]?.ToString();
            // rostroId is null when absent and is echoed back untouched in the final result.
            int? rostroId = cmdData?["rostroId"]?.Value<int?>();

            // Nothing is sent to the device without an employee number.
            if (string.IsNullOrEmpty(employeeNo))
                return new JObject { ["success"] = false, ["error"] = "employeeNo vacío" };

            Log($"syncPerson: Registrando {employeeNo} ({personName})...");

            // 1. Crear persona (o actualizar si ya existe)
            if (personDataObj == null)
            {
                // When no full person body is supplied, a minimal normal-user record is built from
                // employeeNo and personName, with a fixed validity window enabled.
                personDataObj = new JObject
                {
                    ["employeeNo"] = employeeNo,
                    ["name"] = personName,
                    ["userType"] = "normal"
                };
                personDataObj["Valid"] = new JObject
                {
                    ["enable"] = true,
                    ["beginTime"] = "2020-01-01T00:00:00",
                    ["endTime"] = "2037-12-31T23:59:59"
                };
            }

            var createResult = await _hikvision.CreatePersonAsync(ip, port, user, pass, personDataObj);
            int createCode = createResult["statusCode"]?.Value<int>() ?? 0;
            string createSubCode = createResult["subStatusCode"]?.ToString() ?? "";

            // The device's "already exists" sub-status turns create into modify. A failed modify
            // is only logged, so the sync continues as if the person were in place.
            if (createSubCode == "employeeNoAlreadyExist")
            {
                Log($"syncPerson: Persona {employeeNo} ya existe, actualizando...");
                var updateResult = await _hikvision.ModifyPersonAsync(ip, port, user, pass, personDataObj);
                int updateCode = updateResult["statusCode"]?.Value<int>() ?? 0;
                if (updateCode != 1)
                    Log($"syncPerson: Advertencia al actualizar {employeeNo}: {updateResult}");
                else
                    Log($"syncPerson: Persona {employeeNo} actualizada OK.");
            }
            else if (createCode != 1)
            {
                Log($"syncPerson: Error creando persona: {createResult}");
                // Any other non-1 create status stops the sync before faces or fingerprints are
                // touched, and the raw device reply is attached as detail.
                return new JObject
                {
                    ["success"] = false,
                    ["error"] = $"createPerson statusCode={createCode}",
                    ["detail"] = createResult
                };
            }
            else
            {
                Log($"syncPerson: Persona {employeeNo} registrada OK.");
            }

            // 2. Subir foto de rostro si hay
            bool faceResult = false;
            if (!string.IsNullOrEmpty(imageData))
            {
                try
                {
                    // Invalid base64 throws here and is caught below, so a bad image never fails
                    // the person sync.
                    byte[] faceBytes = Convert.FromBase64String(imageData);
                    // Size is shown in whole KB via integer division, so a 1500-byte image logs as
                    // 1KB.
                    Log($"syncPerson: Subiendo rostro {employeeNo} ({faceBytes.Length / 1024}KB)...");

                    // DELETE + POST: limpiar intento anterior antes de subir
                    try
                    {
                        // The existing face is deleted first so the upload replaces it. An error
                        // here, such as no face to delete, is ignored.
                        await _hikvision.DeleteFaceAsync(ip, port, user, pass, employeeNo);
                        Log($"syncPerson: Cara anterior de {employeeNo} borrada.");
                    }
                    catch { /* no existia, no importa */ }

                    var uploadFaceResult = await _hikvision.UploadFaceAsync(ip, port, user, pass, employeeNo, faceBytes);
                    // Either a statusCode of 1 or a success flag of true counts as uploaded,
                    // covering both reply shapes the client may return.
                    faceResult = (uploadFaceResult["statusCode"]?.Value<int>() == 1)
                              || (uploadFaceResult["success"]?.Value<bool>() == true);

                    if (faceResult)
                        Log($"syncPerson: Rostro {employeeNo} subido OK.");
                    else
                        Log($"syncPerson: Rostro {employeeNo} falló: {uploadFaceResult}");
                }
                catch (Exception ex)
                {
                    Log($"syncPerson: Error subiendo rostro: {ex.Message}");
                }
            }

            // 3. Subir huellas dactilares si hay
            bool fingerResult = false;
            JArray fingerprints = cmdData?["fingerprints"] as JArray;
            if (fingerprints != null && fingerprints.Count > 0)
            {
                // Each fingerprint is tried independently, so one failure does not stop the rest.
                foreach (JToken finger in fingerprints)
                {
                    try
                    {
                        // Missing fingerprint fields default to ID 1, type normalFP and empty
                        // data.
                        JObject fpData = new JObject
                        {
                            ["employeeNo"] = employeeNo,
                            ["fingerPrintID"] = finger["fingerPrintID"]?.Value<int>() ?? 1,
                            ["fingerType"] = finger["fingerType"]?.ToString() ?? "normalFP",
                            ["fingerData"] = finger["fingerData"]?.ToString() ?? ""
                        };

                        await _hikvision.UploadFingerprintAsync(ip, port, user, pass, fpData);
                        Log($"syncPerson: Huella {finger["fingerPrintID"]} de {employeeNo} subida.");
                        // Set as soon as one upload call returns without throwing; the device's
                        // reply to the upload is not inspected.
                        fingerResult = true;
                    }
                    catch (Exception ex)
                    {
                        Log($"syncPerson: Error subiendo huella {employeeNo}: {ex.Message}");
                    }
                }
            }

            // Reached only when the person was created or the existing record was modified, so
            // success and personCreated are always true here.
            return new JObject
            {
                ["success"] = true,
                ["personCreated"] = true,
                ["faceUploaded"] = faceResult,
                ["fingerprintsUploaded"] = fingerResult,
                ["employeeNo"] = employeeNo,
                ["rostroId"] = rostroId  // Propagar para que el portal sepa qué rostro sincronizado
            };
        }

        /// <summary>
        /// Obtiene legajos del portal, consulta dispositivo, compara, y crea los que falten.
        /// </summary>
        private async Task<JObject> ExecuteSyncPersonsAsync(JObject cmd, string ip, int port, string user, string pass, string commandId)
        {
            // Bulk sync for one terminal: fetches the portal's legajos, lists persons already on
            // the device, and creates those missing. Face photos are re-uploaded both for new and
            // for existing persons. Per-face outcomes are sent in progress reports. A failure
            // fetching sync data is not caught here and becomes the command's failure result in
            // ExecuteCommandAsync.
            JObject cmdData = cmd["data"] as JObject;
            int? sucursalId = cmdData?["sucursalId"]?.Value<int?>();

            Log($"syncPersons: Consultando legajos al portal...");

            // 1. Obtener legajos del portal
            JObject syncData = await _portal.GetSyncDataAsync(_config.AgentId, sucursalId);
            JArray legajos = syncData["legajos"] as JArray;

            if (legajos == null || legajos.Count == 0)
            {
                Log($"syncPersons: No hay legajos para sincronizar.");
                // An empty or missing list still counts as a successful sync with all counters at
                // zero.
                return new JObject { ["success"] = true, ["created"] = 0, ["skipped"] = 0, ["total"] = 0 };
            }

            Log($"syncPersons: {legajos.Count} legajos recibidos del portal.");

            // 2. Consultar personas en el dispositivo
            Log($"syncPersons: Consultando personas en dispositivo...");
            JObject deviceResult;
            try
            {
                // Without the device's current person list the sync cannot tell new from existing,
                // so it stops here.
                deviceResult = await _hikvision.ListPersonsAsync(ip, port, user, pass);
            }
            catch (Exception ex)
            {
                Log($"syncPersons: Error consultando dispositivo: {ex.Message}");
                return new JObject { ["success"] = false, ["error"] = $"Error consultando dispositivo: {ex.Message}" };
            }

            // 3. Extraer employeeNos existentes en el dispositivo
            HashSet<string> existingInDevice = new HashSet<string>();
            // Builds the set of employee numbers already on the device, ignoring entries with no
            // number; duplicates collapse in the set.
            JArray devicePersons = deviceResult["persons"] as JArray;
            if (devicePersons != null)
            {
                foreach (JToken p in devicePersons)
                {
                    string en = p["employeeNo"]?.ToString();
                    if (!string.IsNullOrEmpty(en))
                        existingInDevice.Add(en);
                }
            }

            Log($"syncPersons: {existingInDevice.Count} personas ya existen en dispositivo.");

            // 4. Procesar cada legajo
            int created = 0, skipped = 0, errors = 0, facesUploaded = 0;
            // terminalId viene del comando (lo pasa el portal en data.terminalId)
            int terminalId = cmd["data"]?["terminalId"] != null
                ? (int)cmd["data"]["terminalId"] : 0;

            // Holds per-face outcomes collected since the last successful progress report.
            // terminalId comes from data.terminalId or is 0, and is attached to each outcome.
            JArray pendingResults = new JArray();
            for (int i = 0; i < legajos.Count; i++)
            {
                // A non-object entry is passed over uncounted. Because of the continue, no
                // progress report is made at its index, including when it is the last entry.
                JObject legajo = legajos[i] as JObject;
                if (legajo == null) continue;

                string employeeNo = legajo["employeeNo"]?.ToString() ?? "";
                string apellido = legajo["apellido"]?.ToString() ?? "";
                string nombre = legajo["nombre"]?.ToString() ?? "";
                // A legajo with apellido "A" and nombre "B" gives "A, B"; with both missing it
                // gives ", ".
                string personName = $"{apellido}, {nombre}";

                // Persons already on the device count as skipped, yet their face is still replaced
                // when the legajo carries a photo.
                if (existingInDevice.Contains(employeeNo))
                {
                    skipped++;

                    // Si ya existe y tiene rostro, subir cara de todos modos
                    JObject rostro = legajo["rostro"] as JObject;
                    if (rostro != null)
                    {
                        string foto = rostro["foto"]?.ToString();
                        int? rostroId = rostro["rostroId"]?.Value<int>();
                        if (!string.IsNullOrEmpty(foto))
                        {
                            try
                            {
                                byte[] faceBytes = Convert.FromBase64String(foto);
                                // DELETE + POST
                                try { await _hikvision.DeleteFaceAsync(ip, port, user, pass, employeeNo); } catch { }
                                var faceResult = await _hikvision.UploadFaceAsync(ip, port, user, pass, employeeNo, faceBytes);
                                bool uploaded = (faceResult["statusCode"]?.Value<int>() == 1)
                                              || (faceResult["success"]?.Value<bool>() == true);
                                if (uploaded) facesUploaded++;
                                // An outcome is recorded only when the legajo has a rostroId. The
                                // raw device reply is kept as the error text when the upload did
                                // not succeed.
                                if (rostroId != null)
                                    pendingResults.Add(new JObject { ["rostroId"] = rostroId.Value, ["terminalId"] = terminalId, ["employeeNo"] = employeeNo, ["success"] = uploaded, ["error"] = uploaded ? null : faceResult.ToString() });
                            }
                            catch (Exception ex2)
                            {
                                Log($"syncPersons: Error subiendo rostro {employeeNo}: {ex2.Message}");
                            }
                        }
                    }
                }

                else try
                {
                    // Crear persona
                    JObject personDataObj = new JObject
                    {
                        ["employeeNo"] = employeeNo,
                        ["name"] = personName,
                        ["userType"] = "normal"
                    };
                    // New persons get the same minimal normal-user record and fixed validity
                    // window as the single-person sync.
                    personDataObj["Valid"] = new JObject
                    {
                        ["enable"] = true,
                        ["beginTime"] = "2020-01-01T00:00:00",
                        ["endTime"] = "2037-12-31T23:59:59"
                    };

                    var createResult = await _hikvision.CreatePersonAsync(ip, port, user, pass, personDataObj);
                    int createCode = createResult["statusCode"]?.Value<int>() ?? 0;
                    string subCode = createResult["subStatusCode"]?.ToString() ?? "";
                    // Covers persons missing from the listed device set but present on the device,
                    // for example when the listing did not return everyone.
                    bool exists = subCode == "employeeNoAlreadyExist";

                    if (exists)
                    {
                        // Ya existe → actualizar
                        var updateResult = await _hikvision.ModifyPersonAsync(ip, port, user, pass, personDataObj);
                        if (updateResult["statusCode"]?.Value<int>() != 1)
                            Log($"syncPersons: Advertencia al actualizar {employeeNo}: {updateResult}");
                    }

                    // "created" counts both new persons and persons updated after an "already
                    // exists" reply; a failed modify is still counted.
                    if (createCode == 1 || exists)
                    {
                        created++;
                        Log($"syncPersons: {(exists ? "Actualizado" : "Creado")} {employeeNo} ({personName})");

                        // Subir rostro si tiene (DELETE + POST)
                        JObject legRostro = legajo["rostro"] as JObject;
                        if (legRostro != null)
                        {
                            string foto = legRostro["foto"]?.ToString();
                            int? rostroId = legRostro["rostroId"]?.Value<int>();
                            if (!string.IsNullOrEmpty(foto))
                            {
                                try
                                {
                                    byte[] faceBytes = Convert.FromBase64String(foto);
                                    try { await _hikvision.DeleteFaceAsync(ip, port, user, pass, employeeNo); } catch { }
                                    var faceResult = await _hikvision.UploadFaceAsync(ip, port, user, pass, employeeNo, faceBytes);
                                    bool faceOk = (faceResult["statusCode"]?.Value<int>() == 1) ||
                                                  (faceResult["success"]?.Value<bool>() == true);
                                    if (faceOk) facesUploaded++;
                                    // Face outcomes here follow the same rule as for existing
                                    // persons: recorded only when rostroId is present.
                                    if (rostroId != null)
                                        pendingResults.Add(new JObject { ["rostroId"] = rostroId.Value, ["terminalId"] = terminalId, ["employeeNo"] = employeeNo, ["success"] = faceOk, ["error"] = faceOk ? null : faceResult.ToString() });
                                }
                                catch (Exception ex3)
                                {
                                    Log($"syncPersons: Error subiendo rostro {employeeNo}: {ex3.Message}");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any other create status counts as an error, and no face upload is tried
                        // for this person.
                        errors++;
                        Log($"syncPersons: Error creando {employeeNo}: statusCode={createCode}");
                    }
                }
                catch (Exception ex)
                {
                    errors++;
                    Log($"syncPersons: Error {employeeNo}: {ex.Message}");
                }

                // Reportar progreso cada 20 legajos
                if ((i + 1) % 20 == 0 || i == legajos.Count - 1)
                {
                    // Reports every 20 legajos and after the last index. With 45 legajos, reports
                    // happen at 20, 40 and 45 processed. Counters are cumulative, while results
                    // hold only outcomes gathered since the last report.
                    try
                    {
                        await _portal.ReportSyncProgressAsync(_config.AgentId, new JObject
                        {
                            ["commandId"] = commandId,
                            ["processed"] = i + 1,
                            ["total"] = legajos.Count,
                            ["created"] = created,
                            ["skipped"] = skipped,
                            ["errors"] = errors,
                            ["results"] = pendingResults
                        });
                        // The batch is cleared only after a successful send. If a report fails,
                        // its outcomes are carried into the next report instead of being dropped.
                        pendingResults = new JArray();
                    }
                    catch { }
                    Log($"syncPersons: Progreso {i + 1}/{legajos.Count} (creados: {created}, omitidos: {skipped}, errores: {errors})");
                }
            }

            Log($"syncPersons: Completado. Creados: {created}, Omitidos: {skipped}, Rostros: {facesUploaded}, Errores: {errors}");

            // Success is true whenever the loop finished, even if some legajos failed; the portal
            // must read "errors" to tell.
            return new JObject
            {
                ["success"] = true,
                ["created"] = created,
                ["skipped"] = skipped,
                ["faceUploaded"] = facesUploaded,
                ["errors"] = errors,
                ["total"] = legajos.Count
            };
        }

        /// <summary>
        /// Pull eventos de todos los terminales asignados. 
        /// El agente pide eventos recientes a la Hikvision directamente (funciona detrás de firewall).
        /// </summary>
        private async Task PullEventsFromTerminals()
        {
            // Event pull: asks the portal which terminals to read, then fetches events newer than
            // each terminal's last serial number and forwards them. The agent keeps no serial
            // itself, so the portal's lastSerialNo decides what counts as new. Failures are
            // contained per terminal.
            JArray terminals;
            try
            {
                JObject terminalsResp = await _portal.GetEventTerminalsAsync(_config.AgentId);
                terminals = terminalsResp["terminals"] as JArray;
                // No terminals, or an unreadable list, simply ends this pull.
                if (terminals == null || terminals.Count == 0)
                    return;
            }
            catch (Exception ex)
            {
                Log($"EventPull: Error obteniendo terminales: {ex.Message}");
                return;
            }

            foreach (JObject t in terminals)
            {
                int terminalId = t["terminalId"]?.Value<int>() ?? 0;
                string ip = t["ip"]?.ToString() ?? "";
                int port = t["port"]?.Value<int>() ?? 80;
                string user = t["user"]?.ToString() ?? "admin";
                string pass = t["pass"]?.ToString() ?? "";
                int lastSerialNo = t["lastSerialNo"]?.Value<int>() ?? 0;

                // Terminals without an IP are skipped silently.
                if (string.IsNullOrEmpty(ip))
                    continue;

                try
                {
                    // Pedir eventos a la Hikvision (desde el último serial)
                    JObject eventsResult = await _hikvision.GetEventsAsync(ip, port, user, pass, lastSerialNo);

                    // An error reported in the reply is only logged; any events it also carries
                    // are still processed.
                    if (eventsResult["error"] != null)
                    {
                        Log($"EventPull: {ip} error: {eventsResult["error"]}");
                    }

                    JArray events = eventsResult["events"] as JArray;
                    if (events == null || events.Count == 0)
                    {
                        Log($"EventPull: {ip} sin eventos nuevos (serial>{lastSerialNo}).");
                        continue;
                    }

                    // Transformar al formato que espera el portal
                    JArray transformed = new JArray();
                    foreach (JObject evt in events)
                    {
                        string time = evt["time"]?.ToString() ?? "";
                        // Cuts the UTC offset off the timestamp. The date part occupies indices 0
                        // to 9, so its hyphens sit at 4 and 7, and the cut applies only past index
                        // 10. For "yyyy-MM-ddThh:mm:ss-03:00" there is no '+', LastIndexOf('-') is
                        // 19, and 19 characters are kept. A value with no offset stays unchanged.
                        int plusIdx = time.IndexOf('+');
                        if (plusIdx < 0) plusIdx = time.LastIndexOf('-');
                        if (plusIdx > 10) time = time.Substring(0, plusIdx);

                        // Maps device fields to the portal's names. employeeNoString becomes
                        // employeeNo, major defaults to 5 when missing, and similarity is always
                        // sent as 0.
                        transformed.Add(new JObject
                        {
                            ["time"] = time,
                            ["employeeNo"] = evt["employeeNoString"]?.ToString() ?? "",
                            ["name"] = evt["name"]?.ToString() ?? "",
                            ["doorNo"] = evt["doorNo"]?.Value<int>() ?? 0,
                            ["cardNo"] = evt["cardNo"]?.ToString() ?? "",
                            ["major"] = evt["major"]?.Value<int>() ?? 5,
                            ["minor"] = evt["minor"]?.Value<int>() ?? 0,
                            ["currentVerifyMode"] = evt["currentVerifyMode"]?.ToString() ?? "",
                            ["similarity"] = 0,
                            ["serialNo"] = evt["serialNo"]?.Value<int>() ?? 0
                        });
                    }

                    Log($"EventPull: {transformed.Count} eventos nuevos de {ip} (serial>{lastSerialNo})");

                    // Subir al portal en lotes de 30
                    for (int i = 0; i < transformed.Count; i += 30)
                    {
                        // Uploads in batches of 30. For 65 events the batches are 0–29, 30–59 and
                        // 60–64. A failed send throws to the catch below, so later batches for
                        // this terminal are skipped until the next pull.
                        JArray batch = new JArray();
                        for (int j = i; j < Math.Min(i + 30, transformed.Count); j++)
                            batch.Add(transformed[j]);

                        await _portal.SendEventsAsync(_config.AgentId, terminalId, batch);
                    }
                }
                catch (Exception ex)
                {
                    Log($"EventPull: Error en {ip}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Aplica la configuración remota del portal.
        /// Recibe el JObject del heartbeat (que incluye { config: {...} }).
        /// </summary>
        private void ApplyRemoteConfig(JObject heartbeatResponse)
        {
            // Reads the "config" section of a heartbeat reply; a null reply or a missing section
            // changes nothing.
            JObject remote = heartbeatResponse?["config"] as JObject;
            if (remote == null) return;

            bool changed = false;

            // PollIntervalSeconds
            int newPollInterval = remote["pollIntervalSeconds"]?.Value<int>() ?? 0;
            // A poll interval is accepted only when it is positive and differs from the current
            // one; zero or a missing value is ignored.
            if (newPollInterval > 0 && newPollInterval != _config.PollIntervalSeconds)
            {
                Log($"Config remota: PollInterval {_config.PollIntervalSeconds}s -> {newPollInterval}s");
                _config.PollIntervalSeconds = newPollInterval;
                changed = true;
            }

            // EventPullIntervalCycles
            int? newEventPull = remote["eventPullIntervalCycles"]?.Value<int>();
            // Unlike the poll interval, any value is accepted here, including 0 or a negative one,
            // which RunLoop treats as pulls disabled. This setting lives only in the field and is
            // not written into _config.
            if (newEventPull.HasValue && newEventPull.Value != _eventPullIntervalCycles)
            {
                Log($"Config remota: EventPullCycles {_eventPullIntervalCycles} -> {newEventPull.Value}");
                _eventPullIntervalCycles = newEventPull.Value;
                changed = true;
            }

            // Saves only when something changed, so an unchanged config on every heartbeat causes
            // no writes.
            if (changed)
                _config.Save();
        }

        private void Log(string message)
        {
            // Prefixes each message with local time as HH:mm:ss. With no subscriber, the message
            // is dropped.
            OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
        }
    }
}
