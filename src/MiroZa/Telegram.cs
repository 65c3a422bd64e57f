using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Win32;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>The Telegram Bot API client the agent's order bot runs on. No token: off.
    /// The API's address is the value tgApi beside the token (Agent's key), the real one by default.</summary>
    internal class Telegram
    {
        const string Key = "Software\\RushLayoutDesk\\Agent";
        public const string DefaultApi = "https://api.telegram.org";
        readonly string token;

        public Telegram(string token) { this.token = (token ?? "").Trim(); }

        public bool On { get { return token.Length > 0; } }

        static string Api
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Key))
                {
                    string v = ((k == null ? null : k.GetValue("tgApi") as string) ?? "").Trim();
                    return (v.Length > 0 ? v : DefaultApi).TrimEnd('/');
                }
            }
        }

        // Desk and web orders go on with no bot or no owner linked (chat 0): a message to nobody is not sent.
        public void Send(long chat, string text, object keyboard = null)
        {
            if (!On || chat == 0) return;
            var a = new Dictionary<string, object> { { "chat_id", chat }, { "text", text } };
            if (keyboard != null) a["reply_markup"] = keyboard;
            Call("sendMessage", a);
        }

        /// <summary>Uploads the picture; returns the message id (0 when not sent to anyone).</summary>
        public long SendPhoto(long chat, string file, string caption, object keyboard = null)
        {
            if (!On || chat == 0) return 0;
            var a = new Dictionary<string, object> { { "chat_id", chat }, { "caption", caption ?? "" } };
            if (keyboard != null) a["reply_markup"] = keyboard;
            return Convert.ToInt64(Json.Get(Call("sendPhoto", a, file), "message_id"));
        }

        /// <summary>Long poll: waits up to timeoutSec for updates from offset on.</summary>
        public List<object> GetUpdates(long offset, int timeoutSec)
        {
            var r = Call("getUpdates", new Dictionary<string, object> { { "offset", offset }, { "timeout", timeoutSec } }, null, (timeoutSec + 30) * 1000);
            return Json.Arr(r).Cast<object>().ToList();
        }

        public void Download(string fileId, string file)
        {
            string path = Json.Str(Call("getFile", new Dictionary<string, object> { { "file_id", fileId } }), "file_path");
            int status;
            byte[] data = Http(Api + "/file/bot" + token + "/" + path, null, null, 120000, out status);
            if (status != 200) throw new Exception("Telegram file " + path + ": " + status);
            File.WriteAllBytes(file, data);
        }

        public void AnswerButton(string callbackId, string text = null)
        {
            var a = new Dictionary<string, object> { { "callback_query_id", callbackId } };
            if (text != null) a["text"] = text;
            Call("answerCallbackQuery", a);
        }

        /// <summary>Takes the buttons off a message. Decide clears the same buttons OnButton just cleared, and
        /// Telegram refuses that ("message is not modified"): buttons already gone are no failure.</summary>
        public void RemoveButtons(long chat, long messageId)
        {
            if (!On || chat == 0 || messageId == 0) return;
            try { Call("editMessageReplyMarkup", new Dictionary<string, object> { { "chat_id", chat }, { "message_id", messageId } }); }
            catch { }
        }

        /// <summary>An inline keyboard: each row is label, data, label, data...</summary>
        public static object Keyboard(params string[][] rows)
        {
            return new Dictionary<string, object> { { "inline_keyboard", rows.Select(r => Enumerable.Range(0, r.Length / 2)
                .Select(i => (object)new Dictionary<string, object> { { "text", r[2 * i] }, { "callback_data", r[2 * i + 1] } }).ToList()).ToList() } };
        }

        /// <summary>One Bot API method: JSON, or multipart/form-data when a photo file goes up.
        /// Answers "result"; ok:false throws with Telegram's description.</summary>
        object Call(string method, Dictionary<string, object> args, string photo = null, int timeoutMs = 60000)
        {
            byte[] body; string type;
            if (photo == null) { body = Encoding.UTF8.GetBytes(Json.Write(args)); type = "application/json"; }
            else
            {
                string b = "----tg" + Guid.NewGuid().ToString("N");
                var mem = new MemoryStream();
                Action<string> put = s => { var x = Encoding.UTF8.GetBytes(s); mem.Write(x, 0, x.Length); };
                foreach (var kv in args)
                    put("--" + b + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n"
                        + (kv.Value as string ?? Json.Write(kv.Value)) + "\r\n");
                put("--" + b + "\r\nContent-Disposition: form-data; name=\"photo\"; filename=\"" + Path.GetFileName(photo)
                    + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                var data = File.ReadAllBytes(photo);
                mem.Write(data, 0, data.Length);
                put("\r\n--" + b + "--\r\n");
                body = mem.ToArray(); type = "multipart/form-data; boundary=" + b;
            }
            int status;
            byte[] answer = Http(Api + "/bot" + token + "/" + method, body, type, timeoutMs, out status);
            object o = null;
            try { o = Json.Parse(Encoding.UTF8.GetString(answer)); } catch { }
            if (!Json.Bool(o, "ok"))
                throw new Exception("Telegram " + method + ": " + (Json.Has(o, "description") ? Json.Str(o, "description") : "HTTP " + status));
            return Json.Get(o, "result");
        }

        static byte[] Http(string url, byte[] body, string type, int timeoutMs, out int status)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = body == null ? "GET" : "POST";
            req.Timeout = req.ReadWriteTimeout = timeoutMs;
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
            using (var s = resp.GetResponseStream())
            {
                status = (int)resp.StatusCode;
                var mem = new MemoryStream();
                s.CopyTo(mem);
                return mem.ToArray();
            }
        }
    }
}
