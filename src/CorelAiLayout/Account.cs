/*
 * Keeps the plugin's sign-in state (token, email and credit balance) in static fields and talks to
 * the server as JSON over HTTP. The static constructor loads the saved token and email before
 * first use. Request is the single path to the server; SignIn, Sync and SignOut update the shared
 * fields and persist them through Settings. Request never throws: it reports failures through a
 * Reply's Status and Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace CorelAiLayout
{
    /// <summary>Token + sync against the production server, which issues plugin access
    /// only for its own HTTPS origin.</summary>
    static class Account
    {
        public const string DefaultServer = "https://server.example";
        internal const string PluginOrigin = "https://plugin-origin.example";

        /// <summary>
        /// SignedIn and Request read Token.Length, so Token is always set to "" rather than null
        /// when signed out.
        /// </summary>
        public static string Token;
        public static string Email;
        /// <summary>
        /// -1 means the balance is unknown: not yet loaded, or signed out.
        /// </summary>
        public static int Credits;

        /// <summary>The server the plugin uses. The built-in default is used when no
        /// override is stored; "" resets to it.</summary>
        public static string Server {
            get {
                string s = Settings.Get("server", "");
                return (s.Length > 0 ? s : DefaultServer).TrimEnd('/');
            }
        }

        public static bool SignedIn { get { return Token.Length > 0; } }

        static Account()
        {
            Token = Settings.LoadToken();
            Email = Settings.Get("email", "");
            Credits = -1;
            // The OR adds TLS 1.2 to the enabled protocols without removing any already allowed.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public class Reply
        {
            public int Status;
            public object Data;
            public string Message = "";
        }

        public static Reply Request(string method, string path, object body)
        {
            return Request(method, path, body, 30000);
        }

        public static Reply Request(string method, string path, object body, int timeoutMs)
        {
            Reply r = new Reply();
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + path);
                req.Method = method;
                req.Timeout = timeoutMs;
                // Timeout covers only getting the request stream and the response;
                // ReadWriteTimeout also bounds writing the body and reading the reply.
                req.ReadWriteTimeout = timeoutMs;
                req.ContentType = "application/json";
                req.UserAgent = "CORELDRAW-AI-LAYOUT/1.0";
                // The server grants plugin access only to its exact plugin origin.
                req.Headers["Origin"] = PluginOrigin;
                req.Referer = PluginOrigin + "/";
                if (Token.Length > 0) req.Headers["x-auth-token"] = Token;
                if (body != null) {
                    byte[] data = Encoding.UTF8.GetBytes(Json.Write(body));
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                HttpWebResponse resp;
                try {
                    resp = (HttpWebResponse)req.GetResponse();
                } catch (WebException ex) {
                    // HttpWebRequest throws on non-success statuses, so the attached response is
                    // used to still read the status and error body. With no response, such as a
                    // timeout or DNS failure, the outer catch handles it.
                    resp = ex.Response as HttpWebResponse;
                    if (resp == null) throw;
                }
                using (resp) using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    r.Status = (int)resp.StatusCode;
                    try { r.Data = Json.Parse(sr.ReadToEnd()); } catch { r.Data = null; }
                }
                object err = Json.Get(r.Data, "error");
                // The error may be a plain string or an object with a message. Then a top-level
                // message is tried, then generic status text; {"error":{"message":"Bad"}} gives
                // "Bad".
                string msg = err is string ? (string)err : Json.Str(err, "message");
                if (msg.Length == 0) msg = Json.Str(r.Data, "message");
                r.Message = msg.Length > 0 ? msg : "The server answered " + r.Status + ".";
            } catch (Exception e) {
                // Status 0 marks a transport failure, distinct from every real HTTP status.
                r.Status = 0;
                r.Message = "Could not reach the Design Grabber server (" + e.Message + ").";
            }
            return r;
        }

        /// <summary>Logs in and stores the token. Returns null on success.</summary>
        public static string SignIn(string email, string password)
        {
            // Clearing first keeps a stale token off the login request and leaves the user signed
            // out if login fails.
            Token = "";
            Reply r = Request("POST", "/api/auth/login",
                new Dictionary<string, object> { { "email", email }, { "password", password } });
            string token = Json.Str(r.Data, "token");
            if (r.Status != 200 || token.Length == 0) return r.Message;
            Token = token;
            object user = Json.Get(r.Data, "user");
            Email = Json.Has(user, "email") ? Json.Str(user, "email") : email;
            Credits = Json.Int(user, "credits");
            Settings.SaveToken(Token);
            Settings.Set("email", Email);
            return null;
        }

        /// <summary>Confirms the token and refreshes the credit balance. Returns false if the
        /// account is gone or the token is no longer accepted.</summary>
        public static bool Sync()
        {
            if (!SignedIn) return true;
            Reply r = Request("GET", "/api/user/sync", null);
            // Other failures, such as status 0 or 500, return true, so a network error does not
            // sign the user out.
            if (r.Status == 401) return false;
            object user = Json.Get(r.Data, "user");
            // A successful reply without a user object is treated as a deleted account.
            if (r.Status == 200 && !Json.Has(r.Data, "user")) return false;
            if (r.Status == 200) Credits = Json.Int(user, "credits");
            return true;
        }

        public static void SignOut()
        {
            Token = "";
            Credits = -1;
            // Email is left as it was, both in memory and in Settings.
            Settings.Set("token", "");
        }
    }
}
