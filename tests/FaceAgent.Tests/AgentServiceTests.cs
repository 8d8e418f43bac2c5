/*
 * Drives AgentService end to end through AgenteDePrueba. Each test either queues portal commands
 * with Ejecutar or starts the service and lets its loop run, then checks what reached the portal,
 * the terminal server or the agent log. Ejecutar returns results in the order the commands were
 * passed, so r[i] is the result of the i-th command. Tests of the background loop poll the
 * portal's Received queues and the log with Esperar, which fails the test after 30 seconds without
 * the expected traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FaceAgent.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FaceAgent.Tests
{
    [Collection("Agente")]
    public class AgentServiceTests
    {
        /// <summary>
        /// A few fixed bytes in base64 serve as the face image; the tests only compare it back
        /// unchanged from the terminal, so only its exact text matters.
        /// </summary>
        private static readonly string Foto = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0x0A, 0xFF, 0xD9 });

        /// <summary>
        /// Builds events with serials desde to hasta inclusive, so Eventos(1, 35) gives 35. Each
        /// time puts the serial as minutes and seconds after 08:00 (serial 4 gives 08:00:04, serial
        /// 75 gives 08:01:15), and employeeNoString is "10" plus the serial, so serial 4 belongs to
        /// 104.
        /// </summary>
        private static JArray Eventos(int desde, int hasta) => new JArray(Enumerable.Range(desde, hasta - desde + 1).Select(i => new JObject
        {
            ["serialNo"] = i, ["time"] = $"2026-12-10T08:{i / 60:00}:{i % 60:00}-06:00", ["employeeNoString"] = "10" + i,
            ["name"] = "Persona " + i, ["doorNo"] = 1, ["cardNo"] = "", ["major"] = 5, ["minor"] = 75, ["currentVerifyMode"] = "face"
        }));

        [Fact]
        public async Task ActivacionConLaClaveDelPortalDaAgenteYEmpresa_OtraClaveFalla()
        {
            using (var agente = new AgenteDePrueba())
            {
                var url = agente.Config.PortalUrl;
                // The client is built with the portal's key and activates with it, getting a fresh
                // agentId plus empresaId 3 and Acme from AgenteDePrueba's portal data.
                var respuesta = await new PortalClient(url, AgenteDePrueba.Clave).ActivateAsync(AgenteDePrueba.Clave);
                Assert.False(string.IsNullOrEmpty((string)respuesta["agentId"]));
                Assert.Equal(3, (int)respuesta["empresaId"]);
                Assert.Equal("Acme", (string)respuesta["empresaNombre"]);

                // With any other key the portal answers 401, which the test expects PortalClient
                // to raise as HttpRequestException.
                await Assert.ThrowsAsync<HttpRequestException>(() => new PortalClient(url, "OTRA").ActivateAsync("OTRA"));
            }
        }

        [Fact]
        public void HeartbeatAplicaYGuardaLaConfigRemota()
        {
            var remota = new JObject { ["pollIntervalSeconds"] = 5, ["eventPullIntervalCycles"] = 1 };
            using (var agente = new AgenteDePrueba(remota, Eventos(1, 2)))
            {
                agente.Service.Start();
                AgenteDePrueba.Esperar(() => agente.Portal.ReceivedOf("events").Any());

                // Con eventPullIntervalCycles = 1 los eventos llegan en el primer ciclo, no en el tercero.
                Assert.Single(agente.Portal.ReceivedOf("heartbeat"));
                // AgenteDePrueba starts with a 1-second poll interval, so reading 5 here and from
                // a fresh Load shows the heartbeat's config was applied in memory and saved.
                Assert.Equal(5, agente.Config.PollIntervalSeconds);
                Assert.Equal(5, AgentConfig.Load().PollIntervalSeconds);
            }
        }

        [Fact]
        public void ComandosDeDispositivo_ConexionConfigYReloj()
        {
            using (var agente = new AgenteDePrueba())
            {
                // getTimeConfig runs after setTimeConfig on the same terminal, so r[3] must echo
                // each value that was set.
                var r = agente.Ejecutar(
                    agente.Comando("testConnection"),
                    agente.Comando("getConfig"),
                    agente.Comando("setTimeConfig", new { data = new { timeZone = "CST+5:00:00", timeMode = "NTP", ntpHost = "ntp.local", ntpPort = 124, ntpInterval = 30 } }),
                    agente.Comando("getTimeConfig"));

                Assert.True((bool)r[0]["success"]);
                Assert.False(string.IsNullOrEmpty((string)r[0]["serialNumber"]));
                Assert.True((bool)r[1]["success"]);
                Assert.NotNull(r[1]["CardReaderCfg"]);
                Assert.True((bool)r[2]["success"]);
                Assert.Equal("NTP", (string)r[3]["timeMode"]);
                Assert.Equal("CST+5:00:00", (string)r[3]["timeZone"]);
                Assert.Equal("ntp.local", (string)r[3]["ntpHost"]);
                Assert.Equal("124", (string)r[3]["ntpPort"]);
                Assert.Equal("30", (string)r[3]["ntpInterval"]);
            }
        }

        [Fact]
        public void Personas_CrearListarBorrar()
        {
            using (var agente = new AgenteDePrueba())
            {
                var persona = new { data = new { employeeNo = "500", name = "Perez, Luis", userType = "normal" } };
                // createPerson and getPersonDetail take their fields under data, while
                // deletePerson takes employeeNo at the top level; Comando merges either shape into
                // the command as given.
                var r = agente.Ejecutar(
                    agente.Comando("createPerson", persona),
                    agente.Comando("createPerson", persona),
                    agente.Comando("listPersons"),
                    agente.Comando("deletePerson", new { employeeNo = "500" }),
                    agente.Comando("getPersonDetail", new { data = new { employeeNo = "500" } }));

                Assert.True((bool)r[0]["success"]);
                // Reusing employeeNo 500 must fail with the terminal's employeeNoAlreadyExist,
                // leaving one person for listPersons to return.
                Assert.False((bool)r[1]["success"]);
                Assert.Equal("employeeNoAlreadyExist", (string)r[1]["subStatusCode"]);
                Assert.Equal(new[] { "Perez, Luis" }, r[2]["persons"].Select(p => (string)p["name"]));
                Assert.True((bool)r[3]["success"]);
                // Once 500 is deleted, asking for its detail fails.
                Assert.False((bool)r[4]["success"]);
            }
        }

        [Fact]
        public void SyncPerson_CreaConRostroYHuella_LuegoActualiza()
        {
            using (var agente = new AgenteDePrueba())
            {
                // syncPerson creates 600 with its face and one fingerprint. sendPersonToTerminal
                // then sends only a new name for the same number, and the last syncPerson lacks
                // employeeNo.
                var r = agente.Ejecutar(
                    agente.Comando("syncPerson", new { data = new { employeeNo = "600", personName = "Diaz, Eva", imageData = Foto, rostroId = 77, fingerprints = new[] { new { fingerPrintID = 2, fingerData = "REVG" } } } }),
                    agente.Comando("sendPersonToTerminal", new { data = new { employeeNo = "600", personName = "Diaz, Eva M." } }),
                    agente.Comando("getPersonDetail", new { data = new { employeeNo = "600" } }),
                    agente.Comando("syncPerson", new { data = new { personName = "Sin legajo" } }));

                Assert.True((bool)r[0]["success"]);
                Assert.True((bool)r[0]["faceUploaded"]);
                Assert.True((bool)r[0]["fingerprintsUploaded"]);
                Assert.Equal(77, (int)r[0]["rostroId"]);
                Assert.True((bool)r[1]["success"]);
                // The log line shows that sendPersonToTerminal took the update path for a person
                // who already exists.
                Assert.Contains(agente.Log, l => l.Contains("Persona 600 actualizada OK"));

                Assert.True((bool)r[2]["success"]);
                Assert.Equal("Diaz, Eva M.", (string)r[2]["name"]);
                // The update changed the name but kept the face and fingerprint from syncPerson.
                Assert.Equal(Foto, (string)r[2]["faceImage"]);
                var huella = r[2]["fingerprints"].Single();
                Assert.Equal(2, (int)huella["fingerPrintID"]);
                Assert.Equal("REVG", (string)huella["fingerData"]);

                // Without employeeNo, syncPerson fails.
                Assert.False((bool)r[3]["success"]);
            }
        }

        [Fact]
        public void SyncPersons_OmiteExistentesSubiendoSuRostro_CreaNuevos_ReportaCada20YAlFinal()
        {
            // 31 legajos nuevos de la sucursal 1 (el primero con rostro), uno de otra sucursal,
            // y al final uno que ya esta en la terminal, con rostro. El portal rechaza el reporte de los 20 primeros.
            var legajos = new JArray(Enumerable.Range(1, 31).Select(i => new JObject
            {
                ["employeeNo"] = (2000 + i).ToString(), ["apellido"] = "Apellido" + i, ["nombre"] = "Nombre", ["sucursalId"] = 1
            }));
            // Only 2001 and 1001 carry a rostro, which later makes faceUploaded 2 and the progress
            // results 12 then 11.
            legajos[0]["rostro"] = new JObject { ["rostroId"] = 12, ["foto"] = Foto };
            legajos.Add(new JObject { ["employeeNo"] = "3001", ["apellido"] = "Otra", ["nombre"] = "Sucursal", ["sucursalId"] = 2 });
            legajos.Add(new JObject { ["employeeNo"] = "1001", ["apellido"] = "Garcia", ["nombre"] = "Ana", ["sucursalId"] = 1, ["rostro"] = new JObject { ["rostroId"] = 11, ["foto"] = Foto } });

            using (var agente = new AgenteDePrueba(legajos: legajos))
            {
                // One rejection swallows the first progress report, the one sent at 20 of 32.
                agente.Portal.Reject["sync-progress"] = 1;
                var r = agente.Ejecutar(
                    agente.Comando("createPerson", new { data = new { employeeNo = "1001", name = "Garcia, Ana" } }),
                    agente.Comando("syncPersons", new { data = new { sucursalId = 1, terminalId = 4 } }),
                    agente.Comando("listPersons"));

                var sync = r[1];
                Assert.True((bool)sync["success"]);
                // total 32 is the 31 new legajos plus 1001; 3001 belongs to sucursal 2, and the
                // portal filters it out of sync-data for sucursalId 1. created is 31 and skipped
                // is 1 because the first command already put 1001 on the terminal.
                Assert.Equal(32, (int)sync["total"]);
                Assert.Equal(31, (int)sync["created"]);
                Assert.Equal(1, (int)sync["skipped"]);
                // A skipped person still gets its face uploaded, so 2001 and 1001 make 2.
                Assert.Equal(2, (int)sync["faceUploaded"]);

                // El reporte rechazado no pierde sus resultados: van en el siguiente.
                Assert.Contains(agente.Log, l => l.Contains("Progreso 20/32"));
                // Single, because a rejected POST is never stored, so this is the final report
                // with processed 32.
                var progreso = agente.Portal.ReceivedOf("sync-progress").Single();
                Assert.Equal(32, (int)progreso["processed"]);
                // Results hold only the legajos with a rostro, in processing order: 2001's 12
                // first, then 1001's 11 last.
                Assert.Equal(new[] { 12, 11 }, progreso["results"].Select(x => (int)x["rostroId"]));
                var omitido = progreso["results"].Last();
                Assert.Equal(11, (int)omitido["rostroId"]);
                Assert.Equal(4, (int)omitido["terminalId"]);
                Assert.True((bool)omitido["success"]);

                // The terminal now holds 32 people, none from sucursal 2, with names built as
                // apellido, comma, nombre.
                var enTerminal = r[2]["persons"].Select(p => (string)p["employeeNo"]).ToList();
                Assert.Equal(32, (int)r[2]["total"]);
                Assert.DoesNotContain("3001", enTerminal);
                Assert.Contains("Apellido31, Nombre", r[2]["persons"].Select(p => (string)p["name"]));
            }
        }

        [Fact]
        public void Rostro_SubirYBorrar_PersonaInexistenteFalla()
        {
            using (var agente = new AgenteDePrueba())
            {
                var r = agente.Ejecutar(
                    agente.Comando("createPerson", new { data = new { employeeNo = "700", name = "Rostro" } }),
                    agente.Comando("uploadFace", new { employeeNo = "700", imageData = Foto }),
                    agente.Comando("getPersonDetail", new { data = new { employeeNo = "700" } }),
                    agente.Comando("deleteFace", new { employeeNo = "700" }),
                    agente.Comando("getPersonDetail", new { data = new { employeeNo = "700" } }),
                    agente.Comando("uploadFace", new { employeeNo = "999", imageData = Foto }));

                // uploadFace and deleteFace answer with the terminal's numeric statusCode 1, and
                // after deletion the detail reports numOfFace 0 and no faceImage.
                Assert.Equal(1, (int)r[1]["statusCode"]);
                Assert.Equal(Foto, (string)r[2]["faceImage"]);
                Assert.Equal(1, (int)r[3]["statusCode"]);
                Assert.Equal(0, (int)r[4]["numOfFace"]);
                Assert.Null(r[4]["faceImage"]);
                // Uploading for 999, which was never created, puts the terminal's HTTP 400 and
                // employeeNoNotExist into the result instead of stopping the run.
                Assert.Equal(400, (int)r[5]["httpStatus"]);
                Assert.Equal("employeeNoNotExist", (string)r[5]["subStatusCode"]);
            }
        }

        [Fact]
        public void Huella_SubirYDescargar()
        {
            using (var agente = new AgenteDePrueba())
            {
                var r = agente.Ejecutar(
                    agente.Comando("createPerson", new { data = new { employeeNo = "800", name = "Huella" } }),
                    agente.Comando("uploadFingerprint", new { data = new { employeeNo = "800", fingerPrintID = 1, fingerType = "normalFP", fingerData = "QUJD" } }),
                    agente.Comando("downloadFingerprint", new { employeeNo = "800" }));

                Assert.Equal(1, (int)r[1]["statusCode"]);
                Assert.True((bool)r[2]["success"]);
                // The download returns the fingerprint list with the ID and data uploaded just
                // before.
                var huella = r[2]["FingerPrintInfo"]["FingerPrintList"].Single();
                Assert.Equal(1, (int)huella["fingerPrintID"]);
                Assert.Equal("QUJD", (string)huella["fingerData"]);
            }
        }

        [Fact]
        public void Puerta_AbrirYCerrar()
        {
            using (var agente = new AgenteDePrueba())
            {
                var abrir = agente.Ejecutar(agente.Comando("openDoor", new { doorNo = 2 }))[0];
                Assert.Equal("1", (string)abrir["statusCode"]);
                // The terminal server records each door's last command, so the open is checked on
                // door 2 itself and not only by the reply.
                Assert.Equal("open", agente.Terminal.Doors[2]);

                var cerrar = agente.Ejecutar(agente.Comando("closeDoor", new { doorNo = 2 }))[0];
                Assert.Equal("1", (string)cerrar["statusCode"]);
                Assert.Equal("close", agente.Terminal.Doors[2]);
            }
        }

        [Fact]
        public void AccionDesconocidaDevuelveError()
        {
            using (var agente = new AgenteDePrueba())
            {
                // reboot is not an action the agent handles, so the result names it in the error.
                var r = agente.Ejecutar(agente.Comando("reboot"))[0];
                Assert.False((bool)r["success"]);
                Assert.Equal("Accion desconocida: reboot", (string)r["error"]);
            }
        }

        [Fact]
        public void ClaveDeTerminalIncorrecta_BasicYDigestFallan()
        {
            using (var agente = new AgenteDePrueba())
            {
                // Each command carries its own terminalPass, so a wrong one affects only that
                // command. createPerson in between uses the right one, so 900 exists and the only
                // thing wrong in uploadFace is its password.
                var r = agente.Ejecutar(
                    agente.Comando("testConnection", new { terminalPass = "mala" }),
                    agente.Comando("createPerson", new { data = new { employeeNo = "900", name = "Digest" } }),
                    agente.Comando("uploadFace", new { employeeNo = "900", imageData = Foto, terminalPass = "mala" }));

                Assert.False((bool)r[0]["success"]);
                // testConnection reports the failure as an error message containing 401, while
                // uploadFace gives the status as httpStatus.
                Assert.Contains("401", (string)r[0]["error"]);
                Assert.Equal(401, (int)r[2]["httpStatus"]);
            }
        }

        [Fact]
        public void EventosEnLotesDe30DesdeElUltimoSerialDelPortal_UnLoteRechazadoSeReintenta()
        {
            var remota = new JObject { ["pollIntervalSeconds"] = 1, ["eventPullIntervalCycles"] = 1 };
            // The portal's terminal starts at lastSerialNo 3, so the agent must deliver serials 4
            // to 35. That is 32 events, sent as a batch of 30 (4 to 33) and a batch of 2 (34 and
            // 35).
            using (var agente = new AgenteDePrueba(remota, Eventos(1, 35), lastSerialNo: 3))
            {
                // El portal rechaza el primer lote: no se da por entregado y se reintenta desde el serial 3.
                agente.Portal.Reject["events"] = 1;
                agente.Service.Start();
                // The rejected first batch is not stored and leaves lastSerialNo at 3, so 32
                // stored events means the retry got through; the second wait lets a later pull
                // find nothing past 35.
                AgenteDePrueba.Esperar(() => agente.Portal.ReceivedOf("events").Sum(b => b["events"].Count()) >= 32);
                AgenteDePrueba.Esperar(() => agente.Log.Any(l => l.Contains("sin eventos nuevos (serial>35)")));

                Assert.Contains(agente.Log, l => l.Contains("EventPull: Error en 127.0.0.1"));
                var lotes = agente.Portal.ReceivedOf("events").ToList();
                // Two stored batches, 30 then 2, with the first starting at serial 4, show the
                // rejected batch was sent again whole rather than skipped.
                Assert.Equal(new[] { 30, 2 }, lotes.Select(l => l["events"].Count()));
                Assert.All(lotes, l => Assert.Equal(1, (int)l["terminalId"]));
                var primero = lotes[0]["events"][0];
                Assert.Equal(4, (int)primero["serialNo"]);
                // The offset in the terminal's time is dropped and employeeNoString arrives as
                // employeeNo, so serial 4 gives 08:00:04 and 104.
                Assert.Equal("2026-12-10T08:00:04", (string)primero["time"]);
                Assert.Equal("104", (string)primero["employeeNo"]);
                Assert.Equal(35, (int)lotes[1]["events"].Last()["serialNo"]);
            }
        }

        [Fact]
        public void IniciarYDetener_EstadoYSinHeartbeatsDespues()
        {
            using (var agente = new AgenteDePrueba())
            {
                var estados = new List<string>();
                // Collects every status the service reports, in order.
                agente.Service.OnStatusChanged += estados.Add;

                agente.Service.Start();
                Assert.True(agente.Service.IsRunning);
                AgenteDePrueba.Esperar(() => agente.Portal.ReceivedOf("heartbeat").Any());

                agente.Service.Stop();
                Assert.False(agente.Service.IsRunning);
                // By this point the service has reported exactly Conectado on Start and Detenido
                // on Stop, in that order.
                Assert.Equal(new[] { "Conectado", "Detenido" }, estados);
                AgenteDePrueba.Esperar(() => agente.Log.Any(l => l.EndsWith("Agente detenido")));
                int heartbeats = agente.Portal.ReceivedOf("heartbeat").Count();
                // With a 1-second poll interval, 2.5 seconds covers at least two intervals, so an
                // unchanged heartbeat count shows the loop stopped.
                Thread.Sleep(2500);
                Assert.Equal(heartbeats, agente.Portal.ReceivedOf("heartbeat").Count());
            }
        }
    }
}
