/*
 * Talks to an access-control device over its HTTP API, one call per public method, and turns the
 * XML or JSON replies into JObject results for callers. Every method except the face upload builds
 * a fresh handler and client through CreateHandler and CreateClient, sends one or more requests,
 * and disposes both before returning, so no connection or credential state is shared between
 * calls. Person and event lists are paged by advancing a result position by the number of matches
 * each page reports. Failures are handled per method: some throw, some return a partial result
 * with an error field, and some wrap the raw reply in a success/status object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FaceAgent.Services
{
    /// <summary>
    /// Holds no fields, and every method takes the device address and credentials itself, so one
    /// instance can serve any number of devices and calls.
    /// </summary>
    public class HikvisionClient
    {
        /// <summary>
        /// Reads the device identity. A non-success status throws HttpRequestException from
        /// EnsureSuccessStatusCode, and a body that is not XML throws from XDocument.Parse;
        /// otherwise each of the five fields falls back to an empty string when its element is
        /// absent.
        /// </summary>
        public async Task<JObject> GetDeviceInfoAsync(string ip, int port, string user, string pass)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var response = await client.GetAsync($"http://{ip}:{port}/ISAPI/System/deviceInfo");
                response.EnsureSuccessStatusCode();
                var xml = XDocument.Parse(await response.Content.ReadAsStringAsync());
                // The reply elements live in the root's default namespace, so each lookup must be
                // qualified with it; an unqualified Element call would find nothing and every
                // field would come back empty.
                var ns = xml.Root.GetDefaultNamespace();
                return new JObject()
                {
                    ["serialNumber"] = xml.Root.Element(ns + "serialNumber")?.Value ?? "",
                    ["firmwareVersion"] = xml.Root.Element(ns + "firmwareVersion")?.Value ?? "",
                    ["model"] = xml.Root.Element(ns + "model")?.Value ?? "",
                    ["deviceName"] = xml.Root.Element(ns + "deviceName")?.Value ?? "",
                    ["macAddress"] = xml.Root.Element(ns + "macAddress")?.Value ?? ""
                };
            }
        }

        /// <summary>
        /// Collects every person on the device by paging the user search. The loop ends quietly on
        /// a non-success reply, a reply without UserInfoSearch, a page with zero matches, or once
        /// the position reaches the reported total, so a failure midway returns the persons
        /// gathered so far with no error flag.
        /// </summary>
        public async Task<JObject> ListPersonsAsync(string ip, int port, string user, string pass)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var persons = new JArray();
                int position = 0;
                while (true)
                {
                    // Each page asks for up to 30 records starting at position; the doubled braces
                    // are literal braces in the interpolated string.
                    string body = $"{{\"UserInfoSearchCond\":{{\"searchID\":\"1\",\"maxResults\":30,\"searchResultPosition\":{position}}}}}";
                    var resp = await client.PostAsync(
                        $"http://{ip}:{port}/ISAPI/AccessControl/UserInfo/Search?format=json",
                        new StringContent(body, Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode) break;
                    var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                    var result = json["UserInfoSearch"];
                    if (result == null) break;
                    // A missing totalMatches counts as 0, which makes the position check below
                    // stop after the first non-empty page.
                    int total = (int?)result["totalMatches"] ?? 0;
                    int matches = (int?)result["numOfMatches"] ?? 0;
                    if (matches == 0) break;
                    var userList = result["UserInfo"] as JArray;
                    if (userList != null)
                        foreach (var u in userList)
                            persons.Add(u);
                    // Advancing by the count the device actually returned, not by 30, keeps pages
                    // contiguous when it sends fewer. Example: a total of 75 gives pages at
                    // positions 0, 30 and 60 returning 30, 30 and 15, then position reaches 75 and
                    // the loop stops.
                    position += matches;
                    if (position >= total) break;
                }
                // total is the number collected here, which can differ from the device's
                // totalMatches if paging stopped early.
                return new JObject()
                {
                    ["persons"] = persons,
                    ["total"] = persons.Count
                };
            }
        }

        /// <summary>
        /// Looks up one person by employee number and returns a flat summary, optionally enriched
        /// with a Base64 face image and fingerprint templates. Only the first search can end the
        /// method early with found false; the face and fingerprint downloads each run only when the
        /// person's counts are above zero, and their failures become message fields instead of
        /// exceptions.
        /// </summary>
        public async Task<JObject> GetPersonDetailAsync(string ip, int port, string user, string pass, string employeeNo)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                // JsonConvert.ToString turns the employee number into a quoted, escaped JSON
                // string, so quotes or backslashes in it cannot break the request body.
                string body = "{\"UserInfoSearchCond\":{\"searchID\":\"1\",\"maxResults\":1,\"searchResultPosition\":0,\"EmployeeNoList\":[{\"employeeNo\":" + JsonConvert.ToString(employeeNo) + "}]}}";
                var resp = await client.PostAsync(
                    $"http://{ip}:{port}/ISAPI/AccessControl/UserInfo/Search?format=json",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                // A non-success status returns found false with the HTTP code instead of throwing,
                // so callers can tell a transport problem from a missing person.
                if (!resp.IsSuccessStatusCode) return new JObject() { ["found"] = false, ["error"] = $"HTTP {(int)resp.StatusCode}", ["employeeNo"] = employeeNo };
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                var result = json["UserInfoSearch"];
                // A missing UserInfoSearch makes result null, and the null-conditional chain then
                // reads as 0 matches, so the person is reported as not found.
                if (((int?)result?["totalMatches"] ?? 0) == 0) return new JObject() { ["found"] = false, ["employeeNo"] = employeeNo };
                var userList = result["UserInfo"] as JArray;
                var person = userList?[0] as JObject;
                if (person == null) return new JObject() { ["found"] = false, ["employeeNo"] = employeeNo };

                // Extraer campos básicos
                var detail = new JObject() { ["found"] = true };
                // The device's own employeeNo is preferred, falling back to the requested one;
                // each other field gets a type-appropriate default when absent.
                detail["employeeNo"]   = person["employeeNo"]?.ToString() ?? employeeNo;
                detail["name"]         = person["name"]?.ToString()       ?? "";
                detail["userType"]     = person["userType"]?.ToString()   ?? "";
                detail["gender"]       = person["gender"]?.ToString()     ?? "";
                detail["numOfFace"]    = (int?)person["numOfFace"]    ?? 0;
                detail["numOfFP"]      = (int?)person["numOfFP"]      ?? 0;
                detail["numOfCard"]    = (int?)person["numOfCard"]    ?? 0;
                detail["doorRight"]    = person["doorRight"]?.ToString() ?? "";
                detail["localUIRight"] = (bool?)person["localUIRight"] ?? false;

                // Validez
                var valid = person["Valid"] as JObject;
                // The three validity fields appear in the result only when the person has a Valid
                // object, so callers must not assume they exist.
                if (valid != null)
                {
                    detail["validEnabled"] = (bool?)valid["enable"]      ?? false;
                    detail["validBegin"]   = valid["beginTime"]?.ToString() ?? "";
                    detail["validEnd"]     = valid["endTime"]?.ToString()   ?? "";
                }

                // RightPlan (si viene directamente)
                var rightPlan = person["RightPlan"] as JArray;
                if (rightPlan != null)
                    detail["rightPlan"] = rightPlan;

                // Descargar foto si tiene rostro
                int numOfFace = (int?)person["numOfFace"] ?? 0;
                // The face search is keyed by FPID set to the employee number, and only the first
                // match's faceURL is used.
                if (numOfFace > 0)
                {
                    // Any exception inside, including timeouts, unparsable JSON or a missing match
                    // entry, is caught and replaced by a faceImageError message so the rest of the
                    // detail is still returned.
                    try
                    {
                        string faceBody = "{\"searchResultPosition\":0,\"maxResults\":1,\"faceLibType\":\"blackFD\",\"FDID\":\"1\",\"FPID\":" + JsonConvert.ToString(employeeNo) + "}";
                        var faceResp = await client.PostAsync(
                            $"http://{ip}:{port}/ISAPI/Intelligent/FDLib/FDSearch?format=json",
                            new StringContent(faceBody, Encoding.UTF8, "application/json"));
                        if (faceResp.IsSuccessStatusCode)
                        {
                            var faceJson = JObject.Parse(await faceResp.Content.ReadAsStringAsync());
                            var matchList = faceJson["MatchList"] as JArray;
                            if (matchList != null && matchList.Count > 0)
                            {
                                var faceUrl = matchList[0]["faceURL"]?.ToString();
                                if (!string.IsNullOrEmpty(faceUrl))
                                {
                                    // Relative face URLs are resolved against the device address;
                                    // the image is fetched through the same client, so it carries
                                    // the same credentials.
                                    if (!faceUrl.StartsWith("http")) faceUrl = $"http://{ip}:{port}{faceUrl}";
                                    var imgResp = await client.GetAsync(faceUrl);
                                    if (imgResp.IsSuccessStatusCode)
                                    {
                                        var bytes = await imgResp.Content.ReadAsByteArrayAsync();
                                        // Example: a 12000-byte image gives faceImageSize 12000
                                        // and a Base64 string of 16000 characters, since Base64
                                        // uses four characters for every three bytes.
                                        detail["faceImage"] = Convert.ToBase64String(bytes);
                                        detail["faceImageSize"] = bytes.Length;
                                    }
                                }
                            }
                        }
                    }
                    catch { detail["faceImageError"] = "No se pudo descargar la foto del dispositivo"; }
                }

                // Descargar huellas si tiene
                int numOfFP = (int?)person["numOfFP"] ?? 0;
                if (numOfFP > 0)
                {
                    try
                    {
                        // The fingerprint query goes to the FingerPrintUpload path, the same
                        // request DownloadFingerprintAsync makes; as with the face, any exception
                        // becomes a fingerprintError message.
                        string fpBody = "{\"FingerPrintCond\":{\"searchID\":\"1\",\"employeeNo\":" + JsonConvert.ToString(employeeNo) + "}}";
                        var fpResp = await client.PostAsync(
                            $"http://{ip}:{port}/ISAPI/AccessControl/FingerPrintUpload?format=json",
                            new StringContent(fpBody, Encoding.UTF8, "application/json"));
                        if (fpResp.IsSuccessStatusCode)
                        {
                            var fpJson = JObject.Parse(await fpResp.Content.ReadAsStringAsync());
                            // The list is accepted either nested under FingerPrintInfo or at the
                            // top level of the reply; if neither is an array, no fingerprints
                            // field is added.
                            var fpList = fpJson["FingerPrintInfo"]?["FingerPrintList"] as JArray
                                      ?? fpJson["FingerPrintList"] as JArray;
                            if (fpList != null && fpList.Count > 0)
                            {
                                var fingerprints = new JArray();
                                // Each entry is normalized: a missing ID becomes 0, a missing type
                                // becomes normalFP and missing template data an empty string.
                                foreach (var fp in fpList)
                                    fingerprints.Add(new JObject()
                                    {
                                        ["fingerPrintID"] = (int?)fp["fingerPrintID"] ?? 0,
                                        ["fingerType"]    = fp["fingerType"]?.ToString() ?? "normalFP",
                                        ["fingerData"]    = fp["fingerData"]?.ToString() ?? ""
                                    });
                                detail["fingerprints"] = fingerprints;
                            }
                        }
                    }
                    catch { detail["fingerprintError"] = "No se pudo descargar huellas del dispositivo"; }
                }

                return detail;
            }
        }

        /// <summary>
        /// Posts the caller's person object wrapped as UserInfo. A JSON reply is returned as is
        /// whatever the HTTP status, so success must be judged from its content; only a non-JSON
        /// reply becomes a success/statusCode object holding at most 500 characters of the raw
        /// text.
        /// </summary>
        public async Task<JObject> CreatePersonAsync(string ip, int port, string user, string pass, JObject personData)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var body = new JObject { ["UserInfo"] = personData }.ToString();
                var response = await client.PostAsync(
                    $"http://{ip}:{port}/ISAPI/AccessControl/UserInfo/Record?format=json",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                var content = await response.Content.ReadAsStringAsync();
                try { return JObject.Parse(content); }
                catch { return new JObject() { ["success"] = response.IsSuccessStatusCode, ["statusCode"] = (int)response.StatusCode, ["response"] = content.Length > 500 ? content.Substring(0,500) : content }; }
            }
        }

        /// <summary>
        /// Same contract as CreatePersonAsync, but the wrapped person is sent with PUT to the
        /// modify endpoint.
        /// </summary>
        public async Task<JObject> ModifyPersonAsync(string ip, int port, string user, string pass, JObject personData)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var body = new JObject { ["UserInfo"] = personData }.ToString();
                var request = new HttpRequestMessage(HttpMethod.Put, $"http://{ip}:{port}/ISAPI/AccessControl/UserInfo/Modify?format=json")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                var response = await client.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                try { return JObject.Parse(content); }
                catch { return new JObject() { ["success"] = response.IsSuccessStatusCode, ["statusCode"] = (int)response.StatusCode, ["response"] = content.Length > 500 ? content.Substring(0,500) : content }; }
            }
        }

        /// <summary>
        /// Removes the person's face by sending their employee number as the FPID value, while the
        /// library ID and type travel in the query string. The non-JSON fallback carries only the
        /// success flag and HTTP code, without the reply text.
        /// </summary>
        public async Task<JObject> DeleteFaceAsync(string ip, int port, string user, string pass, string employeeNo)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var body = new JObject
                {
                    ["FPID"] = new JArray() { new JObject() { ["value"] = employeeNo } }
                }.ToString();
                var request = new HttpRequestMessage(HttpMethod.Put,
                    $"http://{ip}:{port}/ISAPI/Intelligent/FDLib/FDSearch/Delete?format=json&FDID=1&faceLibType=blackFD")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                var response = await client.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                try
                {
                    return JObject.Parse(content);
                }
                catch
                {
                    return new JObject() { ["success"] = response.IsSuccessStatusCode, ["statusCode"] = (int)response.StatusCode };
                }
            }
        }


        /// <summary>
        /// Uploads a face image as multipart form data through HttpWebRequest instead of the
        /// HttpClient helpers. Every call in the body blocks, so the returned task completes only
        /// after the whole upload; an unauthenticated probe decides whether Digest credentials are
        /// attached to the real request.
        /// </summary>
        public async Task<JObject> UploadFaceAsync(string ip, int port, string user, string pass, string employeeNo, byte[] imageData)
        {
            string url = $"http://{ip}:{port}/ISAPI/Intelligent/FDLib/FaceDataRecord?format=json";
            // The hex tick suffix makes the boundary vary per call and unlikely to occur inside
            // the image bytes.
            string boundary = "----HikBoundary" + DateTime.Now.Ticks.ToString("x");

            // First request without auth to get the WWW-Authenticate header
            var probeRequest = (HttpWebRequest)WebRequest.Create(url);
            probeRequest.Method = "POST";
            probeRequest.Timeout = 15000;
            string wwwAuth = null;
            try
            {
                // The empty POST is expected to fail with 401; if it succeeds instead, wwwAuth
                // stays null and the upload goes out without credentials. Any other probe failure,
                // such as a timeout or a different status, is not caught and propagates to the
                // caller.
                probeRequest.GetResponse().Close();
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                wwwAuth = ex.Response.Headers["WWW-Authenticate"];
                ex.Response.Close();
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Timeout = 15000;

            // Build request with Digest Auth
            if (wwwAuth != null)
            {
                var cache = new CredentialCache();
                // Only the Digest scheme is registered, for the device root URI, so the
                // credentials apply to any path on that host and port.
                cache.Add(new Uri($"http://{ip}:{port}/"), "Digest", new NetworkCredential(user, pass));
                request.Credentials = cache;
                request.PreAuthenticate = true;
            }

            // Build multipart body
            var sb = new StringBuilder();
            // The first part carries the JSON descriptor; the image part's headers end with a
            // blank line so the raw JPEG bytes follow immediately.
            sb.AppendLine("--" + boundary);
            sb.AppendLine("Content-Disposition: form-data; name=\"FaceDataRecord\"");
            sb.AppendLine("Content-Type: application/json");
            sb.AppendLine();
            // FPID is the employee number escaped as a JSON string, and FDID and faceLibType match
            // the values the face search and delete calls use.
            sb.AppendLine("{\"faceLibType\":\"blackFD\",\"FDID\":\"1\",\"FPID\":" + JsonConvert.ToString(employeeNo) + "}");
            sb.AppendLine("--" + boundary);
            sb.AppendLine("Content-Disposition: form-data; name=\"img\"; filename=\"face.jpg\"");
            sb.AppendLine("Content-Type: image/jpeg");
            sb.AppendLine();

            byte[] header = Encoding.UTF8.GetBytes(sb.ToString());
            // The footer begins with a line break that ends the image bytes, then the closing
            // boundary with the trailing two dashes that mark the end of the body.
            byte[] footer = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            using (var stream = request.GetRequestStream())
            {
                // Header, image and footer must be written in this order; a null imageData throws
                // here.
                stream.Write(header, 0, header.Length);
                stream.Write(imageData, 0, imageData.Length);
                stream.Write(footer, 0, footer.Length);
            }

            try
            {
                // A success reply is parsed as JSON and returned unchanged; if it is not JSON the
                // parse exception propagates.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return JObject.Parse(reader.ReadToEnd());
            }
            catch (WebException we) when (we.Response != null)
            {
                // Non-success statuses arrive as a WebException with a response, and its body is
                // returned with the HTTP code and image size added. A WebException without a
                // response, such as a timeout, is not caught.
                using (var s = we.Response.GetResponseStream())
                using (var r = new StreamReader(s))
                {
                    string content = r.ReadToEnd();
                    int httpCode = (int)((HttpWebResponse)we.Response).StatusCode;
                    try
                    {
                        // Agregar codigo HTTP al JSON del Hikvision
                        var json = JObject.Parse(content);
                        json["httpStatus"] = httpCode;
                        json["imageSize"] = imageData.Length;
                        return json;
                    }
                    catch
                    {
                        // Non-JSON error bodies are truncated to 500 characters.
                        return new JObject() { ["success"] = false, ["httpStatus"] = httpCode, ["imageSize"] = imageData.Length, ["error"] = content.Length > 500 ? content.Substring(0,500) : content };
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a person by employee number; success is true when the device's JSON statusCode
        /// is 1 or the HTTP status is a success.
        /// </summary>
        public async Task<JObject> DeletePersonAsync(string ip, int port, string user, string pass, string employeeNo)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var body = new JObject
                {
                    ["UserInfoDelCond"] = new JObject
                    {
                        ["EmployeeNoList"] = new JArray()
                        {
                            new JObject() { ["employeeNo"] = employeeNo }
                        }
                    }
                }.ToString();
                var request = new HttpRequestMessage(HttpMethod.Put,
                    $"http://{ip}:{port}/ISAPI/AccessControl/UserInfo/Delete?format=json")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                var response = await client.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                try
                {
                    var json = JObject.Parse(content);
                    // statusCode here is the device's own field from the reply, while the fallback
                    // below stores the HTTP status under the same key.
                    int code = (int?)json["statusCode"] ?? 0;
                    json["success"] = (code == 1 || response.IsSuccessStatusCode);
                    return json;
                }
                catch
                {
                    // Unlike the other fallbacks, the raw reply text is not truncated here.
                    return new JObject() { ["success"] = response.IsSuccessStatusCode, ["statusCode"] = (int)response.StatusCode, ["response"] = content };
                }
            }
        }


        // =========================================================
        // GET/SET TIME CONFIGURATION
        // =========================================================
        public async Task<JObject> GetTimeConfigAsync(string ip, int port, string user, string pass)
        {
            // Two independent GETs fill the result: the time settings and the first NTP server. A
            // failed GET just leaves its fields out, and success is set true whenever no exception
            // occurs, even if both replies were errors; a reply that is not XML throws from
            // XDocument.Parse.
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var result = new JObject();

                // deviceTime
                var r1 = await client.GetAsync($"http://{ip}:{port}/ISAPI/System/time");
                if (r1.IsSuccessStatusCode)
                {
                    string xml1 = await r1.Content.ReadAsStringAsync();
                    var doc1 = XDocument.Parse(xml1);
                    XNamespace ns = doc1.Root.GetDefaultNamespace();
                    result["timeMode"]  = doc1.Root.Element(ns + "timeMode")?.Value  ?? "";
                    result["localTime"] = doc1.Root.Element(ns + "localTime")?.Value ?? "";
                    result["timeZone"]  = doc1.Root.Element(ns + "timeZone")?.Value  ?? "";
                    result["iana"]      = doc1.Root.Element(ns + "IANA")?.Value      ?? "";
                }

                // ntpServer
                var r2 = await client.GetAsync($"http://{ip}:{port}/ISAPI/System/time/NtpServers");
                if (r2.IsSuccessStatusCode)
                {
                    string xml2 = await r2.Content.ReadAsStringAsync();
                    var doc2 = XDocument.Parse(xml2);
                    XNamespace ns2 = doc2.Root.GetDefaultNamespace();
                    var srv = doc2.Root.Element(ns2 + "NTPServer");
                    if (srv != null)
                    {
                        // The host prefers hostName over ipAddress; port and interval are kept as
                        // strings, defaulting to 123 and 60 when absent.
                        result["ntpHost"]     = srv.Element(ns2 + "hostName")?.Value ?? srv.Element(ns2 + "ipAddress")?.Value ?? "";
                        result["ntpPort"]     = srv.Element(ns2 + "portNo")?.Value ?? "123";
                        result["ntpInterval"] = srv.Element(ns2 + "synchronizeInterval")?.Value ?? "60";
                    }
                }

                result["success"] = true;
                return result;
            }
        }

        /// <summary>
        /// Writes the time mode and zone first, then the NTP server only when timeMode is exactly
        /// NTP, compared case-sensitively, and a host is given. The result reflects only the first
        /// PUT; the NTP reply is not checked.
        /// </summary>
        public async Task<JObject> SetTimeConfigAsync(string ip, int port, string user, string pass,
            string timeZone, string timeMode, string ntpHost = "", int ntpPort = 123, int ntpInterval = 60)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                // 1. SET DEVICE TIMEZONE
                string timeXml = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Time xmlns=\"http://www.isapi.org/ver20/XMLSchema\">\n<timeMode>{System.Security.SecurityElement.Escape(timeMode)}</timeMode>\n<timeZone>{System.Security.SecurityElement.Escape(timeZone)}</timeZone>\n</Time>";
                // The mode and zone are XML-escaped with SecurityElement.Escape, so characters
                // such as < or & cannot break the document.
                var req1 = new HttpRequestMessage(HttpMethod.Put, $"http://{ip}:{port}/ISAPI/System/time")
                {
                    Content = new StringContent(timeXml, Encoding.UTF8, "application/xml")
                };
                var timeResp = await client.SendAsync(req1);

                // 2. UPDATE NTP (only if NTP mode)
                if (timeMode == "NTP" && !string.IsNullOrEmpty(ntpHost))
                {
                    // The server is always written as entry 1 with hostname addressing, and the
                    // numeric port and interval are inserted directly.
                    string ntpXml = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<NTPServerList xmlns=\"http://www.isapi.org/ver20/XMLSchema\">\n<NTPServer>\n<id>1</id>\n<addressingFormatType>hostname</addressingFormatType>\n<hostName>{System.Security.SecurityElement.Escape(ntpHost)}</hostName>\n<portNo>{ntpPort}</portNo>\n<synchronizeInterval>{ntpInterval}</synchronizeInterval>\n</NTPServer>\n</NTPServerList>";
                    var req2 = new HttpRequestMessage(HttpMethod.Put, $"http://{ip}:{port}/ISAPI/System/time/NtpServers")
                    {
                        Content = new StringContent(ntpXml, Encoding.UTF8, "application/xml")
                    };
                    await client.SendAsync(req2);
                }

                return new JObject() { ["success"] = timeResp.IsSuccessStatusCode, ["statusCode"] = (int)timeResp.StatusCode };
            }
        }


        // =========================================================
        // GET ALL ACCESS EVENTS (con paginacion automatica)
        // =========================================================
        public async Task<JObject> GetEventsAsync(string ip, int port, string user, string pass, int beginSerialNo)
        {
            // Pulls access events newer than beginSerialNo in pages of 30, using the same
            // position-advancing loop as ListPersonsAsync. The serial window runs from
            // beginSerialNo + 1 to beginSerialNo + 100000; for beginSerialNo 200 that is 201
            // through 100200, so a caller passing the last serial it stored gets only later
            // events.
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var allEvents = new JArray();
                int fromPos = 0;
                int pageSize = 30;

                while (true)
                {
                    string body = new JObject
                    {
                        ["AcsEventCond"] = new JObject
                        {
                            ["searchID"]             = "1",
                            ["searchResultPosition"] = fromPos,
                            ["maxResults"]           = pageSize,
                            ["major"]                = 5,
                            ["minor"]                = 0,
                            ["beginSerialNo"]        = beginSerialNo + 1,
                            ["endSerialNo"]          = beginSerialNo + 100000
                        }
                    }.ToString();

                    var resp = await client.PostAsync(
                        $"http://{ip}:{port}/ISAPI/AccessControl/AcsEvent?format=json",
                        new StringContent(body, Encoding.UTF8, "application/json"));

                    if (!resp.IsSuccessStatusCode)
                    {
                        string err = await resp.Content.ReadAsStringAsync();
                        // A failed page returns the events gathered so far plus an error with the
                        // HTTP code and at most 200 characters of the reply, rather than throwing.
                        return new JObject() { ["events"] = allEvents, ["total"] = allEvents.Count, ["error"] = $"HTTP {(int)resp.StatusCode}: {err.Substring(0, Math.Min(err.Length, 200))}" };
                    }

                    string content = await resp.Content.ReadAsStringAsync();
                    // DateParseHandling.None keeps event time strings exactly as the device sent
                    // them instead of converting them to DateTime values, which would change their
                    // text when serialized again.
                    var json = JsonConvert.DeserializeObject<JObject>(content,
                        new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                    var result = json["AcsEvent"];
                    if (result == null) break;

                    int total   = (int?)result["totalMatches"] ?? 0;
                    int matches = (int?)result["numOfMatches"] ?? 0;
                    if (matches == 0) break;

                    var infoList = result["InfoList"] as JArray;
                    if (infoList != null)
                        foreach (var item in infoList)
                            allEvents.Add(item);

                    // As with persons, the position advances by the count returned, and a missing
                    // totalMatches stops the loop after one page.
                    fromPos += matches;
                    if (fromPos >= total) break;
                }

                return new JObject() { ["events"] = allEvents, ["total"] = allEvents.Count };
            }
        }

        // =========================================================
        // OPEN / CLOSE DOOR
        // =========================================================
        public async Task<JObject> OpenDoorAsync(string ip, int port, string user, string pass, int doorNo)
        {
            // The open and close wrappers differ only in the command text they pass on.
            return await DoorControlAsync(ip, port, user, pass, doorNo, "open");
        }

        public async Task<JObject> CloseDoorAsync(string ip, int port, string user, string pass, int doorNo)
        {
            return await DoorControlAsync(ip, port, user, pass, doorNo, "close");
        }

        /// <summary>
        /// Sends the command to the numbered door and returns statusCode and statusString from the
        /// XML reply. The reply is parsed whatever the HTTP status, so a device error body comes
        /// back as data, while a non-XML reply throws. cmd is inserted without escaping and
        /// receives only open or close from the two wrappers.
        /// </summary>
        private async Task<JObject> DoorControlAsync(string ip, int port, string user, string pass, int doorNo, string cmd)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                string body = "<RemoteControlDoor xmlns=\"http://www.isapi.org/ver20/XMLSchema\"><cmd>" + cmd + "</cmd></RemoteControlDoor>";
                var response = await client.PutAsync(
                    $"http://{ip}:{port}/ISAPI/AccessControl/RemoteControl/door/{doorNo}",
                    new StringContent(body, Encoding.UTF8, "application/xml"));
                var xml = XDocument.Parse(await response.Content.ReadAsStringAsync());
                var ns = xml.Root.GetDefaultNamespace();
                return new JObject()
                {
                    ["statusCode"] = xml.Root.Element(ns + "statusCode")?.Value ?? "",
                    ["statusString"] = xml.Root.Element(ns + "statusString")?.Value ?? ""
                };
            }
        }

        // =========================================================
        // GET CARD READER CONFIG
        // =========================================================
        public async Task<JObject> GetCardReaderCfgAsync(string ip, int port, string user, string pass)
        {
            // Reads the configuration of card reader 1 only; a non-success status throws
            // HttpRequestException.
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                var response = await client.GetAsync(
                    $"http://{ip}:{port}/ISAPI/AccessControl/CardReaderCfg/1?format=json");
                response.EnsureSuccessStatusCode();
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        // =========================================================
        // FINGERPRINT DOWNLOAD (device → PC)
        // =========================================================
        public async Task<JObject> DownloadFingerprintAsync(string ip, int port, string user, string pass, string employeeNo)
        {
            // Returns the device's fingerprint reply unchanged, without the list normalization
            // GetPersonDetailAsync applies and without checking the HTTP status first, so a
            // non-JSON reply throws.
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                string body = "{\"FingerPrintCond\":{\"searchID\":\"1\",\"employeeNo\":" + JsonConvert.ToString(employeeNo) + "}}";
                var response = await client.PostAsync(
                    $"http://{ip}:{port}/ISAPI/AccessControl/FingerPrintUpload?format=json",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        // =========================================================
        // FINGERPRINT UPLOAD (PC → device)
        // Payload: FingerPrintCfg JSON
        // =========================================================
        public async Task<JObject> UploadFingerprintAsync(string ip, int port, string user, string pass, JObject fpData)
        {
            using (var handler = CreateHandler(user, pass))
            using (var client = CreateClient(handler))
            {
                // The caller's object is wrapped as FingerPrintCfg and posted to the
                // FingerPrintDownload path; the reply is parsed without checking the HTTP status.
                string body = new JObject { ["FingerPrintCfg"] = fpData }.ToString();
                var response = await client.PostAsync(
                    $"http://{ip}:{port}/ISAPI/AccessControl/FingerPrintDownload?format=json",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        private HttpClientHandler CreateHandler(string user, string pass)
        {
            // Credentials on the handler let it answer the device's authentication challenge by
            // resending the request, so each call can take two round trips.
            return new HttpClientHandler()
            {
                Credentials = new NetworkCredential(user, pass)
            };
        }

        private HttpClient CreateClient(HttpClientHandler handler)
        {
            // Requests that run longer than 15 seconds are cancelled and surface as
            // TaskCanceledException.
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }
    }
}
