// STAND-IN for the shop's sales server (MiroZa.SalesServer): the web order page's server, as Agent.cs ("WEB
// CUSTOMER ORDERS") calls it under /api/sales-agent with the header x-agent-key, and a plain /order/admin page
// for people. It is not that server: an HttpListener on 127.0.0.1 at a port the OS picks, one agent key,
// everything in memory. Orders, client chat lines, client decisions, requests for a person, artists' files
// and admin-page buttons exist only when a control call (or the admin page) makes them; what the agent sends
// back (statuses, previews, acks, command results, job.cdr, the final file, the mail setting, the spot
// guide) is kept for reading. A person runs it with `mono SalesStandIn.exe [key]`: it prints its address and
// key and reads commands from stdin ("help" lists them); tests use the same control calls in-process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace StandIns
{
    public class SalesStandIn : IDisposable
    {
        class WebOrder
        {
            public string Id, Status = "new";
            public Dictionary<string, object> Fields = new Dictionary<string, object>();   // as listed: name, email, garment, files, logos, marks...
            public Dictionary<string, string> Files = new Dictionary<string, string>();    // file name -> data URL
            public List<Dictionary<string, object>> Chats = new List<Dictionary<string, object>>();   // unanswered client lines, oldest first
            public Dictionary<string, object> Human, Artist, Decision;
            public List<Dictionary<string, object>> Commands = new List<Dictionary<string, object>>();
            public Dictionary<string, string> Results = new Dictionary<string, string>();  // command id -> the agent's result
            public List<string> Statuses = new List<string>(), Messages = new List<string>(), Acks = new List<string>();
            public List<byte[]> Previews = new List<byte[]>();
            public byte[] Cdr, ArtistCdr, Final;
            public string FinalExt = "", Listed, Again;    // the last listing (JSON) and one to list once more
            public int Finals;
        }

        readonly HttpListener http = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object gate = new object();
        readonly Dictionary<string, WebOrder> orders = new Dictionary<string, WebOrder>();
        long lastStamp;
        int polls, settingsCalls, nextCommand;
        bool? mailApproved;
        List<object> guideSpots;

        /// <summary>The address and the agent key to store as salesUrl and salesKey.</summary>
        public readonly string Url, Key;

        /// <summary>False: an older server that has no email switch (the settings call answers 404).</summary>
        public volatile bool MailSwitch = true;

        public SalesStandIn(string key)
        {
            Key = key;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            http.Prefixes.Add(Url + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true, Name = "sales-stand-in" }.Start();
        }

        public void Dispose() { try { http.Close(); } catch { } }

        // ---------------------------------------------------------------- control calls: the client and the admin page

        /// <summary>A client sends the order form: name, email or phone, garment, app, mode (or asIs), team, layer,
        /// details (a list), mockup (a picture file or data URL), logos (a list of {file, spot, note, box}) and
        /// marks (a list of {file, text}). The server keeps each picture under a name of its own. Returns the id.</summary>
        public string PlaceOrder(IDictionary<string, object> fields)
        {
            var o = new WebOrder();
            foreach (var kv in fields) if (kv.Key != "mockup" && kv.Key != "logos" && kv.Key != "marks") o.Fields[kv.Key] = kv.Value;
            o.Fields["files"] = new Dictionary<string, object> { { "mockup", Keep(o, "mockup", Convert.ToString(fields["mockup"])) } };
            foreach (var list in new[] { "logos", "marks" })
            {
                var kept = new List<object>();
                if (fields.ContainsKey(list))
                    foreach (IDictionary<string, object> item in (IEnumerable)fields[list])
                        kept.Add(new Dictionary<string, object>(item) { ["file"] = Keep(o, list.TrimEnd('s') + "-" + (kept.Count + 1), Convert.ToString(item["file"])) });
                o.Fields[list] = kept;
            }
            lock (gate)
            {
                o.Id = "W" + DateTime.Now.ToString("MMdd-HHmmss");
                for (int n = 2; orders.ContainsKey(o.Id); n++) o.Id = "W" + DateTime.Now.ToString("MMdd-HHmmss") + "-" + n;
                orders[o.Id] = o;
            }
            return o.Id;
        }

        /// <summary>The client writes a line in the order page's chat.</summary>
        public void ClientSays(string id, string text)
        {
            lock (gate) { var o = orders[id]; o.Chats.Add(Event("text", text)); }
        }

        /// <summary>The client approves the design (type "approve") or asks for a change (type "change") with a
        /// text, a marked picture (file, may be null) and the parts to redo (body, sleeves, legs).</summary>
        public void ClientDecides(string id, string type, string text = "", string markPicture = null, params string[] parts)
        {
            lock (gate)
            {
                var o = orders[id];
                var d = Event("type", type);
                d["text"] = text ?? "";
                d["parts"] = parts.ToList();
                if (!string.IsNullOrEmpty(markPicture)) d["mark"] = Keep(o, "fix-" + (o.Files.Count + 1), markPicture);
                if (type == "approve") o.Status = "approved";
                o.Decision = d;
            }
        }

        /// <summary>The client asks a person to make the change: the order goes to human_edit.</summary>
        public void AskPerson(string id, string text)
        {
            lock (gate) { var o = orders[id]; o.Human = Event("text", text); o.Status = "human_edit"; }
        }

        /// <summary>An artist sends their change to the client, with their .cdr (file, may be null).</summary>
        public void ArtistSends(string id, string artist, string cdrFile)
        {
            byte[] cdr = string.IsNullOrEmpty(cdrFile) ? null : File.ReadAllBytes(cdrFile);
            lock (gate)
            {
                var o = orders[id];
                o.ArtistCdr = cdr;
                o.Artist = Event("artist", artist);
                o.Artist["cdr"] = cdr == null ? "" : Path.GetFileName(cdrFile);
                o.Status = "client_review";
            }
        }

        /// <summary>A button on the admin page (yes, no, ok, redo, fix, resend, layerize, vectorize). Returns its id.</summary>
        public string Command(string id, string action, string text = "")
        {
            lock (gate)
            {
                string cid = "c" + ++nextCommand;
                orders[id].Commands.Add(new Dictionary<string, object> { { "id", cid }, { "action", action }, { "text", text ?? "" } });
                return cid;
            }
        }

        /// <summary>Lists the order once more exactly as it was last listed, as when the agent's answers were lost.</summary>
        public void Relist(string id)
        {
            lock (gate) { var o = orders[id]; o.Again = o.Listed; }
        }

        // ---------------------------------------------------------------- control calls: what the agent sent

        public int Polls { get { lock (gate) return polls; } }
        public int SettingsCalls { get { lock (gate) return settingsCalls; } }
        /// <summary>The agent's "email the file after approval" switch; null until it sends it.</summary>
        public bool? MailApproved { get { lock (gate) return mailApproved; } }
        public int GuideSpots { get { lock (gate) return guideSpots == null ? 0 : guideSpots.Count; } }

        /// <summary>Every status the agent posted for the order, oldest first.</summary>
        public List<string> Statuses(string id) { lock (gate) return orders[id].Statuses.ToList(); }
        public List<byte[]> Previews(string id) { lock (gate) return orders[id].Previews.ToList(); }
        /// <summary>Every ack, oldest first: chat, human, artist, command, decision.</summary>
        public List<string> Acks(string id) { lock (gate) return orders[id].Acks.ToList(); }
        /// <summary>The agent's answer to an admin-page button; null before it answers.</summary>
        public string Result(string id, string commandId) { lock (gate) { string r; return orders[id].Results.TryGetValue(commandId, out r) ? r : null; } }
        /// <summary>The job.cdr the agent sent for the artist (null: none).</summary>
        public byte[] Cdr(string id) { lock (gate) return orders[id].Cdr; }
        /// <summary>The final file the agent sent for the client (null: none), its extension and how often it came.</summary>
        public byte[] Final(string id, out string ext, out int times)
        {
            lock (gate) { var o = orders[id]; ext = o.FinalExt; times = o.Finals; return o.Final; }
        }

        // ---------------------------------------------------------------- the server

        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        void Handle(HttpListenerContext c)
        {
            int status = 200;
            string type = "application/json", location = null;
            byte[] data;
            try
            {
                string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
                var mem = new MemoryStream();
                c.Request.InputStream.CopyTo(mem);
                byte[] raw = mem.ToArray();
                var body = (c.Request.ContentType ?? "").Contains("json") && raw.Length > 0
                    ? json.DeserializeObject(Encoding.UTF8.GetString(raw)) as Dictionary<string, object> : null;
                object reply = new Dictionary<string, object> { { "ok", true } };
                byte[] file = null;
                Match m;
                lock (gate)
                {
                    WebOrder o = null;
                    if (path == "/order/admin")
                    {
                        if (method == "POST")
                        {
                            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(raw));
                            if (orders.ContainsKey(form["id"] ?? "")) Command(form["id"], form["action"] ?? "");
                            status = 303; location = "/order/admin";
                        }
                        type = "text/html; charset=utf-8";
                        file = Encoding.UTF8.GetBytes(AdminPage());
                    }
                    else if (!path.StartsWith("/api/sales-agent/")) { status = 404; reply = Error("Not found: " + method + " " + path); }
                    else if ((c.Request.Headers["x-agent-key"] ?? "") != Key) { status = 401; reply = Error("Wrong agent key."); }
                    else if (method == "GET" && path == "/api/sales-agent/pending")
                    {
                        polls++;
                        var list = new List<object>();
                        foreach (var w in orders.Values)
                            if (w.Again != null) { list.Add(json.DeserializeObject(w.Again)); w.Again = null; }
                            else if (Waiting(w)) { var item = Item(w); w.Listed = json.Serialize(item); list.Add(item); }
                        reply = new Dictionary<string, object> { { "orders", list } };
                    }
                    else if (method == "POST" && path == "/api/sales-agent/settings")
                    {
                        settingsCalls++;
                        if (!MailSwitch) { status = 404; reply = Error("Not found: " + method + " " + path); }
                        else mailApproved = body != null && body.ContainsKey("mailApproved") && Convert.ToBoolean(body["mailApproved"]);
                    }
                    else if (method == "POST" && path == "/api/sales-agent/guide")
                        guideSpots = body != null && body.ContainsKey("spots") ? ((IEnumerable)body["spots"]).Cast<object>().ToList() : new List<object>();
                    else if (!(m = Regex.Match(path, "^/api/sales-agent/orders/([^/]+)/(.+)$")).Success
                             || !orders.TryGetValue(Uri.UnescapeDataString(m.Groups[1].Value), out o))
                    { status = 404; reply = Error("No such order."); }
                    else
                    {
                        string what = method + " " + m.Groups[2].Value;
                        if (what.StartsWith("GET file/"))
                        {
                            string url;
                            if (o.Files.TryGetValue(Uri.UnescapeDataString(m.Groups[2].Value.Substring(5)), out url))
                                reply = new Dictionary<string, object> { { "dataUrl", url } };
                            else { status = 404; reply = Error("No such file."); }
                        }
                        else if (what == "POST ack") Ack(o, body);
                        else if (what == "POST status")
                        {
                            o.Status = Str(body, "status");
                            o.Statuses.Add(o.Status);
                            o.Messages.Add(Str(body, "message"));
                            string pv = Str(body, "preview");
                            if (pv.Length > 0) o.Previews.Add(Convert.FromBase64String(pv.Substring(pv.IndexOf(',') + 1)));
                        }
                        else if (what == "POST final") { o.Final = raw; o.FinalExt = c.Request.QueryString["ext"] ?? ""; o.Finals++; }
                        else if (what == "POST cdr") o.Cdr = raw;
                        else if (what == "GET artist-cdr")
                        {
                            if (o.ArtistCdr != null) { file = o.ArtistCdr; type = "application/octet-stream"; }
                            else { status = 404; reply = Error("The artist sent no file."); }
                        }
                        else { status = 404; reply = Error("Not found: " + method + " " + path); }
                    }
                    data = file ?? Encoding.UTF8.GetBytes(json.Serialize(reply));
                }
            }
            catch (Exception e) { status = 500; type = "application/json"; data = Encoding.UTF8.GetBytes(json.Serialize(Error(e.Message))); }
            try
            {
                c.Response.StatusCode = status;
                c.Response.ContentType = type;
                if (location != null) c.Response.RedirectLocation = location;
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
                c.Response.Close();
            }
            catch { }
        }

        /// <summary>An event is handled: the server stops listing it. A command's result is kept for the admin page.</summary>
        static void Ack(WebOrder o, Dictionary<string, object> body)
        {
            string what = Str(body, "what");
            o.Acks.Add(what.Length > 0 ? what : "decision");       // the agent acks a client decision with what ""
            if (what == "chat") { if (o.Chats.Count > 0) o.Chats.RemoveAt(0); }
            else if (what == "human") o.Human = null;
            else if (what == "artist") o.Artist = null;
            else if (what == "command")
            {
                string cid = Str(body, "id");
                o.Commands.RemoveAll(x => Str(x, "id") == cid);
                o.Results[cid] = Str(body, "result");
            }
            else o.Decision = null;
        }

        // A new order, or one with an event the agent has not acked, is waiting.
        static bool Waiting(WebOrder o)
        {
            return o.Status == "new" || o.Chats.Count > 0 || o.Human != null || o.Artist != null || o.Commands.Count > 0 || o.Decision != null;
        }

        static Dictionary<string, object> Item(WebOrder o)
        {
            var d = new Dictionary<string, object>(o.Fields) { ["id"] = o.Id, ["status"] = o.Status, ["commands"] = o.Commands.ToList() };
            if (o.Chats.Count > 0) d["chat"] = o.Chats[0];
            if (o.Human != null) d["human"] = o.Human;
            if (o.Artist != null) d["artistDone"] = o.Artist;
            if (o.Decision != null) d["decision"] = o.Decision;
            return d;
        }

        // Every event carries its own "at" stamp, a millisecond apart at least, so two events never share one.
        Dictionary<string, object> Event(string key, string value)
        {
            lock (gate)
            {
                lastStamp = Math.Max(DateTime.UtcNow.Ticks, lastStamp + TimeSpan.TicksPerMillisecond);
                return new Dictionary<string, object> { { "at", new DateTime(lastStamp, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") }, { key, value ?? "" } };
            }
        }

        // A picture the page uploaded: kept as a data URL under name + its extension; returns that name.
        static string Keep(WebOrder o, string name, string picture)
        {
            string url = picture, e = picture.StartsWith("data:") ? "" : Path.GetExtension(picture).ToLowerInvariant();
            if (!picture.StartsWith("data:"))
                url = "data:" + (e == ".png" ? "image/png" : e == ".webp" ? "image/webp" : e == ".jpg" || e == ".jpeg" ? "image/jpeg" : "application/octet-stream")
                    + ";base64," + Convert.ToBase64String(File.ReadAllBytes(picture));
            string mime = url.Substring(5, Math.Max(0, url.IndexOf(';') - 5));
            name += mime == "image/png" ? ".png" : mime == "image/webp" ? ".webp" : mime == "image/jpeg" ? ".jpg" : e;
            o.Files[name] = url;
            return name;
        }

        string AdminPage()
        {
            var h = new StringBuilder("<!doctype html><meta charset=utf-8><title>Web orders (stand-in)</title><h1>Web orders</h1>"
                + "<table border=1 cellpadding=4><tr><th>Order<th>Client<th>Status<th>Preview<th></tr>");
            foreach (var o in orders.Values.Reverse())
            {
                var pv = o.Previews.LastOrDefault();
                h.Append("<tr><td>" + Enc(o.Id) + "<td>" + Enc(Str(o.Fields, "name")) + "<td>" + Enc(o.Status + " " + o.Messages.LastOrDefault())
                    + "<td>" + (pv == null ? "" : "<img width=120 src=\"data:image/png;base64," + Convert.ToBase64String(pv) + "\">")
                    + "<td><form method=post><input type=hidden name=id value=\"" + Enc(o.Id) + "\">"
                    + "<button name=action value=yes>Approve</button> <button name=action value=no>Decline</button></form></tr>");
            }
            return h.Append("</table>").ToString();
        }

        static string Enc(string s) { return HttpUtility.HtmlEncode(s ?? ""); }

        static Dictionary<string, object> Error(string message) { return new Dictionary<string, object> { { "error", message } }; }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        // ---------------------------------------------------------------- run by a person

        static void Main(string[] args)
        {
            var s = new SalesStandIn(args.Length > 0 ? args[0] : Guid.NewGuid().ToString("N"));
            Console.WriteLine("Sales server stand-in on " + s.Url + "  agent key " + s.Key + "\n(set HKCU\\Software\\JECDLAYOUT\\Agent salesUrl and salesKey to them;"
                + " admin page " + s.Url + "/order/admin; \"help\" lists commands)");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var a = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                string rest = a.Length > 2 ? a[2] : "";
                try
                {
                    switch (a[0])
                    {
                        case "order":
                            var fields = (Dictionary<string, object>)s.json.DeserializeObject(File.ReadAllText(a[1]));
                            Console.WriteLine("web order " + s.PlaceOrder(fields) + " placed"); break;
                        case "say": s.ClientSays(a[1], rest); Console.WriteLine("the client wrote"); break;
                        case "approve": s.ClientDecides(a[1], "approve"); Console.WriteLine("the client approved"); break;
                        case "change": s.ClientDecides(a[1], "change", rest); Console.WriteLine("the client asked for a change"); break;
                        case "person": s.AskPerson(a[1], rest); Console.WriteLine("the client asked for a person"); break;
                        case "artist":
                            var ar = rest.Split(new[] { ' ' }, 2);
                            s.ArtistSends(a[1], ar[0], ar.Length > 1 ? ar[1] : null); Console.WriteLine("the artist's change is sent"); break;
                        case "admin":
                            var ad = rest.Split(new[] { ' ' }, 2);
                            Console.WriteLine("admin button " + s.Command(a[1], ad[0], ad.Length > 1 ? ad[1] : "") + " pressed"); break;
                        case "relist": s.Relist(a[1]); Console.WriteLine("listed again"); break;
                        case "show":
                            WebOrder o;
                            lock (s.gate)
                            {
                                o = s.orders[a[1]];
                                for (int i = 0; i < o.Statuses.Count; i++) Console.WriteLine("status " + o.Statuses[i] + " " + o.Messages[i]);
                                Console.WriteLine("acks: " + string.Join(", ", o.Acks));
                                foreach (var r in o.Results) Console.WriteLine("button " + r.Key + ": " + r.Value);
                                for (int i = 0; i < o.Previews.Count; i++) File.WriteAllBytes(o.Id + "-preview-" + (i + 1) + ".png", o.Previews[i]);
                                if (o.Cdr != null) File.WriteAllBytes(o.Id + "-job.cdr", o.Cdr);
                                if (o.Final != null) File.WriteAllBytes(o.Id + "-final." + o.FinalExt, o.Final);
                                Console.WriteLine(o.Previews.Count + " preview(s)" + (o.Cdr != null ? ", job.cdr" : "") + (o.Final != null ? ", the final file" : "") + " saved here");
                            }
                            break;
                        case "quit": return;
                        default:
                            Console.WriteLine("order ORDER.json | say ID TEXT | approve ID | change ID TEXT | person ID TEXT | artist ID NAME [FILE.cdr]\n"
                                + "admin ID ACTION [TEXT] (yes, no, ok, redo, fix, resend, layerize, vectorize) | relist ID | show ID | quit\n"
                                + "ORDER.json: {\"name\",\"email\",\"phone\",\"garment\",\"app\",\"mode\",\"team\",\"layer\",\"details\":[..],\"mockup\":\"pic.png\","
                                + "\"logos\":[{\"file\":\"logo.png\",\"spot\",\"note\",\"box\":[x,y,w,h]}],\"marks\":[{\"file\":\"marked.png\",\"text\"}]}");
                            break;
                    }
                }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }
    }
}
