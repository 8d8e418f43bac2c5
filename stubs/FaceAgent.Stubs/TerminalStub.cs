// Stand-in de una terminal de reconocimiento facial Hikvision (un dispositivo): no es el firmware real.
// Solo las rutas ISAPI que llama HikvisionClient, respondiendo con las formas que este lee; estado en memoria.
// Autenticacion: Basic en todas las rutas salvo POST FaceDataRecord, que pide Digest (MD5, qop=auth):
// el HttpClient de Mono no sabe responder Digest, y UploadFaceAsync solo ofrece credenciales Digest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace FaceAgent.Stubs
{
    public class TerminalStub : StubServer
    {
        private static readonly XNamespace Ns = "http://www.isapi.org/ver20/XMLSchema";
        private const string Realm = "DS-K1T Stub";

        private readonly string _user, _pass;
        private readonly JArray _events;
        private readonly List<JObject> _persons = new List<JObject>();
        private readonly Dictionary<string, byte[]> _faces = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, JArray> _fingerprints = new Dictionary<string, JArray>();
        private readonly HashSet<string> _nonces = new HashSet<string>();
        private readonly Dictionary<string, XElement> _clock = new Dictionary<string, XElement>
        {
            ["/ISAPI/System/time"] = new XElement(Ns + "Time",
                new XElement(Ns + "timeMode", "manual"),
                new XElement(Ns + "timeZone", "CST+6:00:00")),
            ["/ISAPI/System/time/NtpServers"] = new XElement(Ns + "NTPServerList",
                new XElement(Ns + "NTPServer",
                    new XElement(Ns + "id", 1),
                    new XElement(Ns + "addressingFormatType", "hostname"),
                    new XElement(Ns + "hostName", "pool.ntp.org"),
                    new XElement(Ns + "portNo", 123),
                    new XElement(Ns + "synchronizeInterval", 60)))
        };

        /// <summary>Estado de cada puerta tras el ultimo comando remoto (open/close).</summary>
        public readonly Dictionary<int, string> Doors = new Dictionary<int, string>();

        /// <param name="events">Eventos de acceso: serialNo, time, employeeNoString, name, doorNo, cardNo, major, minor, currentVerifyMode.</param>
        public TerminalStub(string user, string pass, JArray events)
        {
            _user = user;
            _pass = pass;
            _events = events;
        }

        public static JArray LoadEvents(string file) => (JArray)Parse(File.ReadAllText(file));

        protected override void Handle(Context ctx, byte[] body)
        {
            var method = ctx.Method;
            var path = ctx.Path;
            if (!Authorized(ctx, method == "POST" && path == "/ISAPI/Intelligent/FDLib/FaceDataRecord"))
                return;

            var text = Encoding.UTF8.GetString(body);
            switch (method + " " + path)
            {
                case "GET /ISAPI/System/deviceInfo":
                    // The identity fields are constants, except the serial number, which is built
                    // from the listening port, so two stubs on different ports report different
                    // serials.
                    Xml(ctx, new XElement(Ns + "DeviceInfo",
                        new XElement(Ns + "deviceName", "Terminal de acceso (stand-in)"),
                        new XElement(Ns + "model", "DS-K1T-STUB"),
                        new XElement(Ns + "serialNumber", "STUB" + ctx.Port),
                        new XElement(Ns + "macAddress", "00:00:00:00:00:00"),
                        new XElement(Ns + "firmwareVersion", "V0.0.0 stand-in")));
                    break;
                case "GET /ISAPI/AccessControl/CardReaderCfg/1":
                    Json(ctx, new JObject
                    {
                        ["CardReaderCfg"] = new JObject
                        {
                            ["enable"] = true,
                            ["swipeInterval"] = 0,
                            ["faceMatchThreshold1"] = 80,
                            ["fingerPrintCheckLevel"] = 5
                        }
                    });
                    break;
                case "GET /ISAPI/System/time":
                case "GET /ISAPI/System/time/NtpServers":
                    // The stored element is copied. For Time, the host's current local time is
                    // appended on every read instead of being kept as terminal state.
                    var clock = new XElement(_clock[path]);
                    if (clock.Name.LocalName == "Time")
                        clock.Add(new XElement(Ns + "localTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")));
                    Xml(ctx, clock);
                    break;
                case "PUT /ISAPI/System/time":
                case "PUT /ISAPI/System/time/NtpServers":
                    // The PUT body replaces the stored element unchecked. It never changes the
                    // localTime reported later, which always comes from the host clock.
                    _clock[path] = XElement.Parse(text);
                    XmlStatus(ctx, path);
                    break;
                case "POST /ISAPI/AccessControl/UserInfo/Search":
                    SearchPersons(ctx, (JObject)Parse(text)["UserInfoSearchCond"]);
                    break;
                case "POST /ISAPI/AccessControl/UserInfo/Record":
                case "PUT /ISAPI/AccessControl/UserInfo/Modify":
                    SavePerson(ctx, (JObject)Parse(text)["UserInfo"], method == "POST");
                    break;
                case "PUT /ISAPI/AccessControl/UserInfo/Delete":
                    foreach (var employeeNo in Parse(text)["UserInfoDelCond"]["EmployeeNoList"].Select(e => (string)e["employeeNo"]))
                    {
                        _persons.RemoveAll(p => (string)p["employeeNo"] == employeeNo);
                        _faces.Remove(employeeNo);
                        _fingerprints.Remove(employeeNo);
                    }
                    Status(ctx);
                    break;
                case "POST /ISAPI/Intelligent/FDLib/FaceDataRecord":
                    SaveFace(ctx, body);
                    break;
                case "POST /ISAPI/Intelligent/FDLib/FDSearch":
                    var fpid = (string)Parse(text)["FPID"];
                    // With no FPID, every stored face matches. searchResultPosition and maxResults
                    // are not applied here, unlike the person and event searches.
                    var matches = _faces.Keys.Where(k => fpid == null || k == fpid)
                        .Select(k => new JObject { ["FPID"] = k, ["faceURL"] = "/face/" + Uri.EscapeDataString(k) });
                    var found = new JArray(matches);
                    Json(ctx, new JObject
                    {
                        ["statusCode"] = 1, ["statusString"] = "OK", ["subStatusCode"] = "ok",
                        ["responseStatusStrg"] = found.Count > 0 ? "OK" : "NO MATCH",
                        ["numOfMatches"] = found.Count, ["totalMatches"] = found.Count,
                        ["MatchList"] = found
                    });
                    break;
                case "PUT /ISAPI/Intelligent/FDLib/FDSearch/Delete":
                    foreach (var value in Parse(text)["FPID"].Select(f => (string)f["value"]))
                        _faces.Remove(value);
                    Status(ctx);
                    break;
                case "POST /ISAPI/AccessControl/FingerPrintUpload":
                    var list = FingerprintsOf((string)Parse(text)["FingerPrintCond"]["employeeNo"]);
                    Json(ctx, new JObject
                    {
                        ["FingerPrintInfo"] = new JObject
                        {
                            ["searchID"] = "1",
                            ["status"] = list.Count > 0 ? "OK" : "NoFP",
                            ["FingerPrintList"] = list
                        }
                    });
                    break;
                case "POST /ISAPI/AccessControl/FingerPrintDownload":
                    var cfg = (JObject)Parse(text)["FingerPrintCfg"];
                    var owner = (string)cfg["employeeNo"];
                    if (Find(owner) == null)
                    {
                        Status(ctx, 6, "Invalid Content", "employeeNoNotExist");
                        break;
                    }
                    var prints = FingerprintsOf(owner);
                    prints.Where(f => (int)f["fingerPrintID"] == (int)cfg["fingerPrintID"]).ToList().ForEach(f => f.Remove());
                    prints.Add(new JObject { ["fingerPrintID"] = cfg["fingerPrintID"], ["fingerType"] = cfg["fingerType"], ["fingerData"] = cfg["fingerData"] });
                    _fingerprints[owner] = prints;
                    Status(ctx);
                    break;
                case "POST /ISAPI/AccessControl/AcsEvent":
                    SearchEvents(ctx, (JObject)Parse(text)["AcsEventCond"]);
                    break;
                default:
                    if (method == "PUT" && path.StartsWith("/ISAPI/AccessControl/RemoteControl/door/"))
                    {
                        var door = int.Parse(path.Substring(path.LastIndexOf('/') + 1));
                        // Doors only records the cmd text of the request. No lock state changes
                        // anywhere else in the stub.
                        Doors[door] = XElement.Parse(text).Element(Ns + "cmd").Value;
                        Log($"Puerta {door}: {Doors[door]}");
                        XmlStatus(ctx, path);
                    }
                    else if (method == "GET" && path.StartsWith("/face/") && _faces.TryGetValue(Uri.UnescapeDataString(path.Substring(6)), out var image))
                        Reply(ctx, 200, image, "image/jpeg");
                    else
                        Status(ctx, 4, "Invalid Operation", "notSupport", 404);
                    break;
            }
        }

        private JObject Find(string employeeNo) => _persons.FirstOrDefault(p => (string)p["employeeNo"] == employeeNo);

        private JArray FingerprintsOf(string employeeNo) =>
            _fingerprints.TryGetValue(employeeNo ?? "", out var list) ? list : new JArray();

        private void SearchPersons(Context ctx, JObject cond)
        {
            var wanted = (cond["EmployeeNoList"] as JArray)?.Select(e => (string)e["employeeNo"]).ToList();
            var all = _persons.Where(p => wanted == null || wanted.Contains((string)p["employeeNo"])).ToList();
            var page = new JArray(Page(all, cond).Select(p =>
            {
                var person = (JObject)p.DeepClone();
                person["numOfFace"] = _faces.ContainsKey((string)p["employeeNo"]) ? 1 : 0;
                person["numOfFP"] = FingerprintsOf((string)p["employeeNo"]).Count;
                return person;
            }));
            Json(ctx, new JObject { ["UserInfoSearch"] = SearchResult(cond, page, all.Count, "UserInfo") });
        }

        private void SearchEvents(Context ctx, JObject cond)
        {
            int major = (int)cond["major"], minor = (int?)cond["minor"] ?? 0;
            int begin = (int?)cond["beginSerialNo"] ?? 0, end = (int?)cond["endSerialNo"] ?? int.MaxValue;
            var all = _events.Where(e => (int)e["major"] == major && (minor == 0 || (int)e["minor"] == minor)
                                         && (int)e["serialNo"] >= begin && (int)e["serialNo"] <= end)
                .OrderBy(e => (int)e["serialNo"]).ToList();
            Json(ctx, new JObject { ["AcsEvent"] = SearchResult(cond, new JArray(Page(all, cond)), all.Count, "InfoList") });
        }

        private static IEnumerable<JToken> Page(IEnumerable<JToken> all, JObject cond) =>
            all.Skip((int?)cond["searchResultPosition"] ?? 0).Take((int?)cond["maxResults"] ?? 30);

        private static JObject SearchResult(JObject cond, JArray page, int total, string listName)
        {
            int position = (int?)cond["searchResultPosition"] ?? 0;
            var result = new JObject
            {
                ["searchID"] = cond["searchID"],
                ["responseStatusStrg"] = page.Count == 0 ? "NO MATCH" : position + page.Count < total ? "MORE" : "OK",
                ["numOfMatches"] = page.Count,
                ["totalMatches"] = total
            };
            if (page.Count > 0)
                result[listName] = page;
            return result;
        }

        private void SavePerson(Context ctx, JObject person, bool create)
        {
            var employeeNo = (string)person?["employeeNo"];
            var existing = Find(employeeNo);
            if (string.IsNullOrEmpty(employeeNo))
                Status(ctx, 6, "Invalid Content", "badJsonContent");
            else if (create && existing != null)
                Status(ctx, 6, "Invalid Content", "employeeNoAlreadyExist");
            else if (!create && existing == null)
                Status(ctx, 6, "Invalid Content", "employeeNoNotExist");
            else
            {
                if (create) _persons.Add(person);
                else existing.Merge(person);
                Status(ctx);
            }
        }

        /// <summary>multipart/form-data: parte JSON "FaceDataRecord" (FPID) y parte "img" (los bytes del rostro).</summary>
        private void SaveFace(Context ctx, byte[] body)
        {
            var boundary = Encoding.ASCII.GetBytes("--" + Regex.Match(ctx.Header("Content-Type") ?? "", "boundary=\"?([^\";]+)").Groups[1].Value);
            string employeeNo = null;
            byte[] image = null;
            int start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                int next = IndexOf(body, boundary, start + boundary.Length);
                if (next < 0) break;
                int headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\n\n"), start);
                int crlfEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int contentStart = crlfEnd >= 0 && (headersEnd < 0 || crlfEnd < headersEnd) ? crlfEnd + 4 : headersEnd + 2;
                int contentEnd = next - (body[next - 2] == '\r' ? 2 : 1);
                var headers = Encoding.UTF8.GetString(body, start, contentStart - start);
                var content = body.Skip(contentStart).Take(contentEnd - contentStart).ToArray();
                if (headers.Contains("name=\"FaceDataRecord\""))
                    employeeNo = (string)Parse(Encoding.UTF8.GetString(content))["FPID"];
                else if (headers.Contains("name=\"img\""))
                    image = content;
                start = next;
            }

            if (image == null || image.Length == 0)
                Status(ctx, 6, "Invalid Content", "badParameters");
            else if (Find(employeeNo) == null)
                Status(ctx, 6, "Invalid Content", "employeeNoNotExist");
            else
            {
                _faces[employeeNo] = image;
                Json(ctx, new JObject { ["statusCode"] = 1, ["statusString"] = "OK", ["subStatusCode"] = "ok", ["FPID"] = employeeNo });
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        private bool Authorized(Context ctx, bool digest)
        {
            var auth = ctx.Header("Authorization") ?? "";
            if (digest ? DigestValid(auth, ctx.Method)
                       : auth == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _pass)))
                return true;

            string challenge = $"Basic realm=\"{Realm}\"";
            if (digest)
            {
                var nonce = Guid.NewGuid().ToString("N");
                _nonces.Add(nonce);
                challenge = $"Digest realm=\"{Realm}\", qop=\"auth\", nonce=\"{nonce}\", algorithm=MD5";
            }
            ctx.ResponseHeaders.Add("WWW-Authenticate: " + challenge);
            Status(ctx, 4, "Invalid Operation", "notAuthorized", 401);
            return false;
        }

        private bool DigestValid(string auth, string method)
        {
            if (!auth.StartsWith("Digest ")) return false;
            var p = Regex.Matches(auth, "(\\w+)=(?:\"([^\"]*)\"|([^\\s,]+))").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            string Get(string key) => p.TryGetValue(key, out var v) ? v : "";
            if (Get("username") != _user || Get("realm") != Realm || !_nonces.Contains(Get("nonce")))
                return false;
            var ha1 = Md5($"{_user}:{Realm}:{_pass}");
            var ha2 = Md5($"{method}:{Get("uri")}");
            var expected = Get("qop") == "auth"
                ? Md5($"{ha1}:{Get("nonce")}:{Get("nc")}:{Get("cnonce")}:auth:{ha2}")
                : Md5($"{ha1}:{Get("nonce")}:{ha2}");
            return Get("response") == expected;
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>Respuesta JSON de ISAPI: statusCode 1 / OK / ok, o el error indicado.</summary>
        private static void Status(Context ctx, int code = 1, string text = "OK", string sub = "ok", int http = 0) =>
            Json(ctx, new JObject { ["statusCode"] = code, ["statusString"] = text, ["subStatusCode"] = sub },
                http != 0 ? http : code == 1 ? 200 : 400);

        private static void Xml(Context ctx, XElement xml) =>
            Reply(ctx, 200, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + xml, "application/xml");

        private static void XmlStatus(Context ctx, string url) =>
            Xml(ctx, new XElement(Ns + "ResponseStatus",
                new XElement(Ns + "requestURL", url),
                new XElement(Ns + "statusCode", 1),
                new XElement(Ns + "statusString", "OK"),
                new XElement(Ns + "subStatusCode", "ok")));
    }
}
