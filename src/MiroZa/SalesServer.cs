/*
 * Calls the sales server over HTTP, sending the registry value salesKey as the x-agent-key header.
 * Request sends JSON, Upload sends raw file bytes and Download saves the answer to a file, and all
 * three go through Send. Send turns network errors into Status 0 with a message, and it reads the
 * body of HTTP error answers as well. The registry is read on each access, so a new key or address
 * takes effect without a restart.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>The shop's sales server (the web order page). Its agent key and address live in
    /// HKCU\Software\JECDLAYOUT\Agent (salesKey, salesUrl); no key means web orders are off.</summary>
    static class SalesServer
    {
        const string Key = @"Software\JECDLAYOUT\Agent";
        public const string DefaultUrl = "https://sales.example";

        /// <summary>
        /// A missing key, a missing value or a value that is not a string gives ""; the result is
        /// always trimmed.
        /// </summary>
        static string Reg(string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Key))
                return ((k == null ? null : k.GetValue(name) as string) ?? "").Trim();
        }

        public static string Url { get { string u = Reg("salesUrl"); return (u.Length > 0 ? u : DefaultUrl).TrimEnd('/'); } }

        public static bool Configured { get { return Reg("salesKey").Length > 0; } }

        public static Account.Reply Request(string method, string path, object body = null)
        {
            // A null body sends no request body at all.
            return Send(method, path, body == null ? null : Encoding.UTF8.GetBytes(Json.Write(body)), "application/json", null);
        }

        /// <summary>Sends a file as the raw request body.</summary>
        public static Account.Reply Upload(string path, string file)
        {
            // The file is read whole before Send runs, so a missing file throws from here rather
            // than coming back as a Reply.
            return Send("POST", path, File.ReadAllBytes(file), "application/octet-stream", null);
        }

        /// <summary>Saves the answer's body in file (only on 200).</summary>
        public static Account.Reply Download(string path, string file)
        {
            // Non-200 answers are not written to file; their body is parsed for an error message
            // instead.
            return Send("GET", path, null, null, file);
        }

        static Account.Reply Send(string method, string path, byte[] body, string type, string saveTo)
        {
            var r = new Account.Reply();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Url + path);
                req.Method = method;
                // 120000 ms is two minutes, applied both to getting the response and to stream
                // reads.
                req.Timeout = req.ReadWriteTimeout = 120000;
                req.UserAgent = "RUSH-LAYOUT-DESK/1.0";
                req.Headers["x-agent-key"] = Reg("salesKey");
                if (body != null)
                {
                    req.ContentType = type;
                    req.ContentLength = body.Length;
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw; }
                using (resp)
                {
                    r.Status = (int)resp.StatusCode;
                    var mem = new MemoryStream();
                    using (var s = resp.GetResponseStream()) s.CopyTo(mem);
                    // A successful download returns early with Message "ok" and Data left unset.
                    if (saveTo != null && r.Status == 200) { File.WriteAllBytes(saveTo, mem.ToArray()); r.Message = "ok"; return r; }
                    // A body that is not JSON leaves Data null.
                    try { r.Data = Json.Parse(Encoding.UTF8.GetString(mem.ToArray())); } catch { r.Data = null; }
                }
                // The error may be a plain string or an object with a message, so
                // {"error":{"message":"bad key"}} gives "bad key".
                object err = Json.Get(r.Data, "error");
                string msg = err is string ? (string)err : Json.Str(err, "message");
                // Message is also set when the call succeeds, so callers must check Status rather
                // than Message.
                r.Message = msg.Length > 0 ? msg : "The sales server answered " + r.Status + ".";
            }
            catch (Exception e) { r.Status = 0; r.Message = "Could not reach the sales server (" + e.Message + ")."; }
            return r;
        }
    }
}
