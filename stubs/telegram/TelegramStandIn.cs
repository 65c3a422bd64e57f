// Stand-in for the Telegram Bot API (https://core.telegram.org/bots/api), so the agent's order bot can be
// run and tested without Telegram. A small HTTP server on 127.0.0.1 (a port the OS picks) for one bot token:
// getUpdates (long poll, offset, timeout; a newer poll ends an older one with 409 as Telegram does),
// sendMessage, sendPhoto (multipart upload, stored), answerCallbackQuery, editMessageReplyMarkup, getFile and
// the download /file/bot<token>/<file_path>. Updates are queued with increasing update_id; message ids are
// counted per chat. Its control members let a test, or a person at the console (`mono TelegramStandIn.exe
// [token]`), act as the clients and the owner: Text (also a reply), Photo, Document, Press a button of a
// message the bot sent, Sent (everything the bot sent to a chat) and AnswerTo (the bot's answer to a press).
using System;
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
    public class TelegramStandIn : IDisposable
    {
        /// <summary>One message the bot sent: its text or caption, the stored photo, its buttons (label, data).</summary>
        public class Said { public long Id; public string Text = "", Photo; public List<string[]> Buttons = new List<string[]>(); }

        class ApiError : Exception { public int Code; public ApiError(int code, string d) : base(d) { Code = code; } }

        public readonly string Token, Url, Dir;
        public event Action<long, Said> BotSent;
        readonly HttpListener http = new HttpListener();
        readonly object gate = new object();
        readonly List<Dictionary<string, object>> updates = new List<Dictionary<string, object>>();
        readonly Dictionary<long, List<Dictionary<string, object>>> chats = new Dictionary<long, List<Dictionary<string, object>>>();
        readonly Dictionary<long, Dictionary<string, object>> people = new Dictionary<long, Dictionary<string, object>>();
        readonly Dictionary<string, string> files = new Dictionary<string, string>();     // file_id -> file_path under Dir
        readonly Dictionary<string, string> answers = new Dictionary<string, string>();   // callback id -> answer (null: none yet)
        readonly Dictionary<string, object> bot;
        long nextUpdate = 1;
        int nextFile, nextCallback, polls;
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public TelegramStandIn(string token)
        {
            Token = token;
            long id; long.TryParse(token.Split(':')[0], out id);
            bot = new Dictionary<string, object> { { "id", id }, { "is_bot", true }, { "first_name", "Stand-in bot" } };
            Dir = Path.Combine(Path.GetTempPath(), "telegram-standin-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            Url = "http://127.0.0.1:" + port;
            http.Prefixes.Add(Url + "/");
            http.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { http.Close(); }

        /// <summary>How many getUpdates calls came in (the bot is listening once this grows).</summary>
        public int Polls { get { lock (gate) return polls; } }

        // ---------------------------------------------------------------- the client's and owner's side

        public long Text(long chat, string name, string text, long replyTo = 0)
        {
            // The replied-to message is put in as it is stored, so it can carry its own
            // reply_to_message; Telegram leaves that nested field out of a reply_to_message.
            return FromClient(chat, name, m => { m["text"] = text; if (replyTo != 0) m["reply_to_message"] = Message(chat, replyTo); });
        }

        public long Photo(long chat, string name, string file, string caption = null)
        {
            return FromClient(chat, name, m => { m["photo"] = new List<object> { Upload("photos", file) }; if (caption != null) m["caption"] = caption; });
        }

        /// <summary>A picture sent as a file (no compression): a document with its name and mime type.</summary>
        public long Document(long chat, string name, string file, string caption = null)
        {
            return FromClient(chat, name, m =>
            {
                var d = Upload("documents", file);
                string ext = Path.GetExtension(file).ToLowerInvariant().TrimStart('.');
                d["file_name"] = Path.GetFileName(file);
                d["mime_type"] = ext == "png" || ext == "gif" || ext == "webp" ? "image/" + ext : ext == "jpg" || ext == "jpeg" ? "image/jpeg" : "application/octet-stream";
                m["document"] = d;
                if (caption != null) m["caption"] = caption;
            });
        }

        /// <summary>Presses the button with this callback data under a message the bot sent; returns the query id.</summary>
        public string Press(long chat, long messageId, string data)
        {
            lock (gate)
            {
                var m = Message(chat, messageId);
                if (!Buttons(m).Any(b => b[1] == data)) throw new InvalidOperationException("Message " + messageId + " has no button " + data);
                string id = (++nextCallback).ToString();
                answers[id] = null;
                Queue("callback_query", new Dictionary<string, object> {
                    { "id", id }, { "from", Person(chat) }, { "message", m }, { "chat_instance", chat.ToString() }, { "data", data } });
                return id;
            }
        }

        /// <summary>The bot's answerCallbackQuery text for a press ("" without text), null until it answers.</summary>
        public string AnswerTo(string callbackId) { lock (gate) { string a; answers.TryGetValue(callbackId, out a); return a; } }

        /// <summary>Everything the bot sent to the chat, oldest first, with the buttons each message has now.</summary>
        public List<Said> Sent(long chat)
        {
            lock (gate)
                return chats.ContainsKey(chat) ? chats[chat].Where(m => m["from"] == bot).Select(ToSaid).ToList() : new List<Said>();
        }

        long FromClient(long chat, string name, Action<Dictionary<string, object>> fill)
        {
            lock (gate)
            {
                people[chat] = new Dictionary<string, object> { { "id", chat }, { "type", "private" }, { "first_name", name } };
                if (!chats.ContainsKey(chat)) chats[chat] = new List<Dictionary<string, object>>();
                var m = NewMessage(chat, Person(chat));
                fill(m);
                Queue("message", m);
                return (long)m["message_id"];
            }
        }

        Dictionary<string, object> Person(long chat)
        {
            return new Dictionary<string, object> { { "id", chat }, { "is_bot", false }, { "first_name", people[chat]["first_name"] } };
        }

        void Queue(string kind, object o)
        {
            updates.Add(new Dictionary<string, object> { { "update_id", nextUpdate++ }, { kind, o } });
            Monitor.PulseAll(gate);
        }

        Dictionary<string, object> Upload(string folder, string file)
        {
            return Store(folder, Path.GetExtension(file), File.ReadAllBytes(file));
        }

        // ---------------------------------------------------------------- the Bot API

        void Serve(HttpListenerContext c)
        {
            int code = 200; object answer = null; byte[] raw = null;
            string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
            try
            {
                string filePrefix = "/file/bot" + Token + "/", apiPrefix = "/bot" + Token + "/";
                if (path.StartsWith(filePrefix))
                {
                    string rel = path.Substring(filePrefix.Length);
                    lock (gate) if (!files.ContainsValue(rel)) throw new ApiError(404, "Not Found");
                    raw = File.ReadAllBytes(Path.Combine(Dir, rel));
                }
                else if (path.StartsWith(apiPrefix))
                    answer = new Dictionary<string, object> { { "ok", true }, { "result", Method(path.Substring(apiPrefix.Length), Args(c.Request)) } };
                else throw path.StartsWith("/bot") ? new ApiError(401, "Unauthorized") : new ApiError(404, "Not Found");
            }
            catch (Exception e)
            {
                var api = e as ApiError;
                code = api != null ? api.Code : 400;
                answer = new Dictionary<string, object> { { "ok", false }, { "error_code", code }, { "description", api != null ? e.Message : "Bad Request: " + e.Message } };
            }
            try
            {
                byte[] body = raw ?? Encoding.UTF8.GetBytes(Js.Serialize(answer));
                c.Response.StatusCode = code;
                c.Response.ContentType = raw != null ? "application/octet-stream" : "application/json";
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
            catch { }
        }

        /// <summary>The call's parameters: query string, JSON, url-encoded form or multipart form (files as name + bytes).</summary>
        static Dictionary<string, object> Args(HttpListenerRequest r)
        {
            var a = new Dictionary<string, object>();
            foreach (string k in r.QueryString) a[k] = r.QueryString[k];
            var mem = new MemoryStream();
            r.InputStream.CopyTo(mem);
            string type = r.ContentType ?? "", text = Encoding.UTF8.GetString(mem.ToArray());
            if (type.StartsWith("application/json") && text.Trim().Length > 0)
                foreach (var kv in (Dictionary<string, object>)Js.DeserializeObject(text)) a[kv.Key] = kv.Value;
            else if (type.StartsWith("application/x-www-form-urlencoded"))
            { var q = HttpUtility.ParseQueryString(text); foreach (string k in q) a[k] = q[k]; }
            else if (type.StartsWith("multipart/form-data"))
            {
                string all = Latin1.GetString(mem.ToArray()), sep = "--" + Regex.Match(type, "boundary=\"?([^\";]+)").Groups[1].Value;
                foreach (var part in all.Split(new[] { sep }, StringSplitOptions.None))
                {
                    int h = part.IndexOf("\r\n\r\n");
                    if (h < 0) continue;
                    string head = part.Substring(0, h), body = part.Substring(h + 4);
                    if (body.EndsWith("\r\n")) body = body.Substring(0, body.Length - 2);
                    string name = Regex.Match(head, "[; ]name=\"([^\"]*)\"").Groups[1].Value;
                    var file = Regex.Match(head, "filename=\"([^\"]*)\"");
                    a[name] = file.Success ? (object)new KeyValuePair<string, byte[]>(Utf8(file.Groups[1].Value), Latin1.GetBytes(body)) : Utf8(body);
                }
            }
            return a;
        }

        static string Utf8(string latin) { return Encoding.UTF8.GetString(Latin1.GetBytes(latin)); }

        object Method(string name, Dictionary<string, object> a)
        {
            lock (gate)
                switch (name)
                {
                    case "getUpdates": return GetUpdates(Long(a, "offset"), (int)Long(a, "timeout"), a.ContainsKey("limit") ? (int)Long(a, "limit") : 100);
                    case "sendMessage":
                    {
                        string text = Str(a, "text");
                        // Only empty text is refused; Telegram also refuses text over 4096
                        // characters with "message is too long", which this stub accepts.
                        if (text.Length == 0) throw new ApiError(400, "Bad Request: message text is empty");
                        // parse_mode is ignored, so the text is kept with any HTML or Markdown
                        // still in it; Telegram instead strips that markup from the text and
                        // returns it as entities.
                        return BotMessage(Chat(a), a, m => m["text"] = text);
                    }
                    case "sendPhoto":
                    {
                        long chat = Chat(a);
                        // A photo given as a string is accepted here only as a known file_id;
                        // Telegram also takes an HTTP URL and fetches it, which gives 400 in this
                        // stub.
                        object p; a.TryGetValue("photo", out p);
                        Dictionary<string, object> photo;
                        if (p is KeyValuePair<string, byte[]>)
                        {
                            var up = (KeyValuePair<string, byte[]>)p;
                            photo = Store("photos", Path.GetExtension(up.Key), up.Value);
                        }
                        else if (p is string && files.ContainsKey((string)p))
                            photo = new Dictionary<string, object> { { "file_id", p }, { "file_unique_id", "u" + p }, { "file_size", new FileInfo(Path.Combine(Dir, files[(string)p])).Length } };
                        else throw new ApiError(400, "Bad Request: there is no photo in the request");
                        // The photo list holds a single size with no width or height, here and for
                        // client photos alike; Telegram sends several PhotoSize entries, each with
                        // width and height.
                        return BotMessage(chat, a, m => { m["photo"] = new List<object> { photo }; if (Str(a, "caption").Length > 0) m["caption"] = Str(a, "caption"); });
                    }
                    case "answerCallbackQuery":
                    {
                        string id = Str(a, "callback_query_id");
                        if (!answers.ContainsKey(id) || answers[id] != null)
                            throw new ApiError(400, "Bad Request: query is too old and response timeout expired or query ID is invalid");
                        answers[id] = Str(a, "text");
                        return true;
                    }
                    case "editMessageReplyMarkup":
                    {
                        long chat = Chat(a), id = Long(a, "message_id");
                        var m = chats[chat].FirstOrDefault(x => (long)x["message_id"] == id && x["from"] == bot);
                        if (m == null) throw new ApiError(400, "Bad Request: message to edit not found");
                        object now, next = Markup(a);
                        m.TryGetValue("reply_markup", out now);
                        if (Js.Serialize(now) == Js.Serialize(next))
                            throw new ApiError(400, "Bad Request: message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");
                        if (next == null) m.Remove("reply_markup"); else m["reply_markup"] = next;
                        return m;
                    }
                    case "getFile":
                    {
                        string id = Str(a, "file_id");
                        if (!files.ContainsKey(id)) throw new ApiError(400, "Bad Request: invalid file_id");
                        return new Dictionary<string, object> { { "file_id", id }, { "file_unique_id", "u" + id },
                            { "file_size", new FileInfo(Path.Combine(Dir, files[id])).Length }, { "file_path", files[id] } };
                    }
                    // Any other method, getMe, sendDocument and setWebhook among them, answers 404
                    // Not Found here, while Telegram serves them.
                    default: throw new ApiError(404, "Not Found");
                }
        }

        /// <summary>Answers the updates from offset on, waiting up to timeout seconds for one; a newer call ends this one.</summary>
        List<Dictionary<string, object>> GetUpdates(long offset, int timeout, int limit)
        {
            int me = ++polls;
            Monitor.PulseAll(gate);
            var until = DateTime.UtcNow.AddSeconds(timeout);
            while (true)
            {
                if (me != polls) throw new ApiError(409, "Conflict: terminated by other getUpdates request; make sure that only one bot instance is running");
                // Only a positive offset confirms updates; Telegram also takes a negative offset
                // to read from the end of the queue, which this stub treats as no offset at all.
                if (offset > 0) updates.RemoveAll(u => (long)u["update_id"] < offset);   // confirmed
                var left = until - DateTime.UtcNow;
                if (updates.Count > 0 || left <= TimeSpan.Zero) return updates.Take(limit).ToList();
                Monitor.Wait(gate, left);
            }
        }

        Dictionary<string, object> BotMessage(long chat, Dictionary<string, object> a, Action<Dictionary<string, object>> fill)
        {
            var m = NewMessage(chat, bot);
            var markup = Markup(a);
            if (markup != null) m["reply_markup"] = markup;
            fill(m);
            var h = BotSent;
            if (h != null) h(chat, ToSaid(m));
            return m;
        }

        Dictionary<string, object> NewMessage(long chat, object from)
        {
            var m = new Dictionary<string, object> { { "message_id", (long)chats[chat].Count + 1 }, { "from", from }, { "chat", people[chat] },
                { "date", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds } };
            chats[chat].Add(m);
            return m;
        }

        Dictionary<string, object> Store(string folder, string ext, byte[] data)
        {
            string id = "F" + ++nextFile, rel = folder + "/file_" + nextFile + ext;
            Directory.CreateDirectory(Path.Combine(Dir, folder));
            File.WriteAllBytes(Path.Combine(Dir, rel), data);
            files[id] = rel;
            return new Dictionary<string, object> { { "file_id", id }, { "file_unique_id", "u" + id }, { "file_size", data.Length } };
        }

        long Chat(Dictionary<string, object> a)
        {
            long chat = Long(a, "chat_id");
            if (!chats.ContainsKey(chat)) throw new ApiError(400, "Bad Request: chat not found");
            return chat;
        }

        static object Markup(Dictionary<string, object> a)
        {
            object v;
            if (!a.TryGetValue("reply_markup", out v) || v == null) return null;
            var s = v as string;
            return s == null ? v : s.Trim().Length == 0 ? null : Js.DeserializeObject(s);
        }

        Dictionary<string, object> Message(long chat, long id)
        {
            lock (gate)
            {
                var m = chats.ContainsKey(chat) ? chats[chat].FirstOrDefault(x => (long)x["message_id"] == id) : null;
                if (m == null) throw new InvalidOperationException("No message " + id + " in chat " + chat);
                return m;
            }
        }

        static IEnumerable<string[]> Buttons(Dictionary<string, object> m)
        {
            object mk, rows = null;
            if (m.TryGetValue("reply_markup", out mk)) (mk as IDictionary<string, object>)?.TryGetValue("inline_keyboard", out rows);
            if (!(rows is System.Collections.IEnumerable)) return new string[0][];
            return ((System.Collections.IEnumerable)rows).Cast<System.Collections.IEnumerable>().SelectMany(r => r.Cast<IDictionary<string, object>>())
                .Select(b => new[] { Convert.ToString(b["text"]), Convert.ToString(b["callback_data"]) }).ToList();
        }

        Said ToSaid(Dictionary<string, object> m)
        {
            object t, photo;
            var s = new Said { Id = (long)m["message_id"], Buttons = Buttons(m).ToList() };
            if (m.TryGetValue("text", out t) || m.TryGetValue("caption", out t)) s.Text = (string)t;
            if (m.TryGetValue("photo", out photo))
                s.Photo = Path.Combine(Dir, files[(string)((Dictionary<string, object>)((List<object>)photo).Last())["file_id"]]);
            return s;
        }

        static string Str(Dictionary<string, object> a, string k) { object v; return a.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
        static long Long(Dictionary<string, object> a, string k) { string s = Str(a, k); return s.Length == 0 ? 0 : long.Parse(s); }

        // ---------------------------------------------------------------- for a person at the console

        public static void Main(string[] args)
        {
            var tg = new TelegramStandIn(args.Length > 0 ? args[0] : "123456:stand-in");
            Console.WriteLine("Telegram Bot API stand-in on " + tg.Url + " for the bot token " + tg.Token + " (files in " + tg.Dir + ")");
            Console.WriteLine("Point the agent at it: HKCU\\Software\\RushLayoutDesk\\Agent value tgApi = " + tg.Url);
            Console.WriteLine("Commands: text <chat> <name> <text> | reply <chat> <name> <message id> <text> | photo <chat> <name> <file> [caption]"
                + " | doc <chat> <name> <file> | press <chat> <message id> <data> | show <chat> | quit");
            tg.BotSent += (chat, s) => Console.WriteLine(Line(chat, s));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                try
                {
                    var w = line.Trim().Split(new[] { ' ' }, 3);
                    long chat = long.Parse(w[1]);
                    var r = w.Length > 2 ? w[2].Split(new[] { ' ' }, 2) : new string[0];   // r[0] = name or message id
                    string rest = r.Length > 1 ? r[1] : null;
                    switch (w[0])
                    {
                        case "text": tg.Text(chat, r[0], rest); break;
                        case "reply": { var x = rest.Split(new[] { ' ' }, 2); tg.Text(chat, r[0], x[1], long.Parse(x[0])); break; }
                        case "photo": { var x = rest.Split(new[] { ' ' }, 2); tg.Photo(chat, r[0], x[0], x.Length > 1 ? x[1] : null); break; }
                        case "doc": tg.Document(chat, r[0], rest); break;
                        case "press": Console.WriteLine("pressed: query " + tg.Press(chat, long.Parse(r[0]), rest)); break;
                        case "show": foreach (var s in tg.Sent(chat)) Console.WriteLine(Line(chat, s)); break;
                        default: Console.WriteLine("unknown command " + w[0]); break;
                    }
                }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            tg.Dispose();
        }

        static string Line(long chat, Said s)
        {
            return "[" + chat + "] #" + s.Id + " bot: " + s.Text + (s.Photo != null ? " (photo " + s.Photo + ")" : "")
                + string.Concat(s.Buttons.Select(b => " [" + b[0] + " | " + b[1] + "]"));
        }
    }
}
