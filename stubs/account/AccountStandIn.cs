// STAND-IN for the account server (Account.Server): sign-in, credit balance and the phone app's
// order relay, as Account.cs and Agent.cs ("RUSH phone orders") call them, and the picture-tool jobs
// (PictureJobs.cs). It is not that server:
// an HttpListener on 127.0.0.1 at a port the OS picks, holding everything in memory.
// Users exist only when a control call makes them; they start with 0 credits (unpaid) and only a
// control call adds credits. A person runs it with `mono AccountStandIn.exe`: it prints its address
// and reads commands from stdin ("help" lists them); tests use the same control calls in-process.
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
using System.Web.Script.Serialization;

namespace StandIns
{
    public partial class AccountStandIn : IDisposable
    {
        class User { public string Email, Password; public int Credits; }

        class PhoneOrder
        {
            public string Id, Email, Mockup;
            public Dictionary<string, object> Order;
            public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public bool Pending = true;           // listed until the agent says "taken"
            public List<string> Statuses = new List<string>();
            public List<byte[]> Previews = new List<byte[]>();
        }

        readonly HttpListener http = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object gate = new object();
        readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        readonly Dictionary<string, PhoneOrder> orders = new Dictionary<string, PhoneOrder>();
        readonly Random rnd = new Random();

        /// <summary>The address to store as the program's "server" setting.</summary>
        public readonly string Url;

        public AccountStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            http.Prefixes.Add(Url + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true, Name = "account-stand-in" }.Start();
        }

        public void Dispose() { try { http.Close(); } catch { } }

        // ---------------------------------------------------------------- control calls

        public void AddUser(string email, string password)
        {
            lock (gate) users[email] = new User { Email = email, Password = password };
        }

        /// <summary>The billing side: the only way credits come. Returns the new balance.</summary>
        public int AddCredits(string email, int credits)
        {
            lock (gate) return users[email].Credits += credits;
        }

        /// <summary>The server no longer accepts this token (as after a password change).</summary>
        public void Forget(string token)
        {
            lock (gate) tokens.Remove(token ?? "");
        }

        /// <summary>Queues a phone order for the account: client, garment, app, mode, team, layer,
        /// parts, details (a list), mockup (a picture file) and logos (a list of {file, spot} with
        /// picture files). The program fetches each picture under its file name. Returns the id.</summary>
        public string QueueOrder(string email, IDictionary<string, object> fields)
        {
            var o = new PhoneOrder { Email = email, Order = new Dictionary<string, object>() };
            foreach (var kv in fields) if (kv.Key != "mockup" && kv.Key != "logos") o.Order[kv.Key] = kv.Value;
            o.Mockup = Keep(o, (string)fields["mockup"]);
            var logos = new List<object>();
            if (fields.ContainsKey("logos"))
                foreach (IDictionary<string, object> l in (IEnumerable)fields["logos"])
                    logos.Add(new Dictionary<string, object> { { "file", Keep(o, (string)l["file"]) }, { "spot", l["spot"] } });
            o.Order["logos"] = logos;
            lock (gate)
            {
                do o.Id = "R" + DateTime.Now.ToString("yyMMdd-HHmmss") + "-" + rnd.Next(0x10000).ToString("x4");
                while (orders.ContainsKey(o.Id));
                orders[o.Id] = o;
            }
            return o.Id;
        }

        static string Keep(PhoneOrder o, string file)
        {
            string name = Path.GetFileName(file);
            o.Files[name] = File.ReadAllBytes(file);
            return name;
        }

        /// <summary>Lists a taken order again, as when the phone app sends it once more.</summary>
        public void Relist(string id)
        {
            lock (gate) orders[id].Pending = true;
        }

        /// <summary>Every status the agent posted for the order, oldest first.</summary>
        public List<string> Statuses(string id)
        {
            lock (gate) return orders[id].Statuses.ToList();
        }

        /// <summary>The preview pictures the agent posted with its statuses.</summary>
        public List<byte[]> Previews(string id)
        {
            lock (gate) return orders[id].Previews.ToList();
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
            object reply;
            byte[] file = null;
            try
            {
                string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
                string text = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var body = text.Length > 0 ? json.DeserializeObject(text) as Dictionary<string, object> : null;
                Match m;
                lock (gate)
                {
                    User u;
                    if (method == "POST" && path == "/api/auth/login")
                    {
                        string email = Str(body, "email"), password = Str(body, "password");
                        if (!users.TryGetValue(email, out u) || u.Password != password)
                        { status = 401; reply = Error("Wrong email or password."); }
                        else
                        {
                            string token = Guid.NewGuid().ToString("N");
                            tokens[token] = u;
                            reply = new Dictionary<string, object> { { "token", token }, { "user", UserJson(u) } };
                        }
                    }
                    else if (!tokens.TryGetValue(c.Request.Headers["x-auth-token"] ?? "", out u))
                    { status = 401; reply = Error("Not signed in."); }
                    else if (method == "GET" && path == "/api/user/sync")
                        reply = new Dictionary<string, object> { { "user", UserJson(u) } };
                    else if (method == "GET" && path == "/rush/api/pending")
                        reply = new Dictionary<string, object> { { "orders", orders.Values
                            .Where(o => o.Email.Equals(u.Email, StringComparison.OrdinalIgnoreCase) && o.Pending)
                            .Select(o => new Dictionary<string, object> { { "id", o.Id }, { "mockup", o.Mockup }, { "order", o.Order } })
                            .ToList() } };
                    else if (method == "GET" && (m = Regex.Match(path, "^/rush/api/orders/([^/]+)/files/([^/]+)$")).Success)
                    {
                        var o = Mine(u, m.Groups[1].Value);
                        if (o == null || !o.Files.TryGetValue(m.Groups[2].Value, out file)) { status = 404; reply = Error("No such file."); }
                        else reply = null;
                    }
                    else if (method == "POST" && (m = Regex.Match(path, "^/rush/api/orders/([^/]+)/status$")).Success)
                    {
                        var o = Mine(u, m.Groups[1].Value);
                        if (o == null) { status = 404; reply = Error("No such order."); }
                        else
                        {
                            string st = Str(body, "status");
                            o.Statuses.Add(st);
                            if (st == "taken") o.Pending = false;
                            if (Str(body, "preview").Length > 0) o.Previews.Add(Convert.FromBase64String(Str(body, "preview")));
                            reply = new Dictionary<string, object> { { "ok", true } };
                        }
                    }
                    else if (PictureRoute(method, path, c.Request.Url.Query, body, u, ref status, out reply, ref file)) { }
                    else { status = 404; reply = Error("Not found: " + method + " " + path); }
                }
            }
            catch (Exception e) { status = 500; reply = Error(e.Message); file = null; }
            try
            {
                c.Response.StatusCode = status;
                c.Response.ContentType = file != null ? "application/octet-stream" : "application/json";
                byte[] data = file ?? Encoding.UTF8.GetBytes(json.Serialize(reply));
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
                c.Response.Close();
            }
            catch { }
        }

        PhoneOrder Mine(User u, string id)
        {
            PhoneOrder o;
            return orders.TryGetValue(id, out o) && o.Email.Equals(u.Email, StringComparison.OrdinalIgnoreCase) ? o : null;
        }

        static Dictionary<string, object> UserJson(User u)
        {
            return new Dictionary<string, object> { { "email", u.Email }, { "credits", u.Credits } };
        }

        static Dictionary<string, object> Error(string message) { return new Dictionary<string, object> { { "error", message } }; }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        // ---------------------------------------------------------------- run by a person

        static void Main()
        {
            var s = new AccountStandIn();
            Console.WriteLine("Account server stand-in on " + s.Url + "  (set it as the program's \"server\" setting; \"help\" lists commands)");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                try
                {
                    switch (a[0])
                    {
                        case "user": s.AddUser(a[1], a[2]); Console.WriteLine("user " + a[1] + " made, 0 credits"); break;
                        case "credits": Console.WriteLine(a[1] + " now has " + s.AddCredits(a[1], int.Parse(a[2])) + " credits"); break;
                        case "forget": s.Forget(a[1]); Console.WriteLine("token forgotten"); break;
                        case "order":
                            var fields = (Dictionary<string, object>)s.json.DeserializeObject(File.ReadAllText(a[2]));
                            Console.WriteLine("phone order " + s.QueueOrder(a[1], fields) + " queued"); break;
                        case "relist": s.Relist(a[1]); Console.WriteLine("listed again"); break;
                        case "status":
                            Console.WriteLine(string.Join(" -> ", s.Statuses(a[1])));
                            var previews = s.Previews(a[1]);
                            for (int i = 0; i < previews.Count; i++)
                            {
                                File.WriteAllBytes(a[1] + "-preview-" + (i + 1) + ".png", previews[i]);
                                Console.WriteLine("preview saved: " + a[1] + "-preview-" + (i + 1) + ".png");
                            }
                            break;
                        case "quit": return;
                        default:
                            Console.WriteLine("user EMAIL PASSWORD | credits EMAIL N | forget TOKEN | order EMAIL ORDER.json | relist ID | status ID | quit\n"
                                + "ORDER.json: {\"client\",\"garment\",\"app\",\"mode\",\"team\",\"layer\",\"parts\",\"details\":[..],\"mockup\":\"pic.png\",\"logos\":[{\"file\":\"logo.png\",\"spot\":\"..\"}]}");
                            break;
                    }
                }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }
    }
}
