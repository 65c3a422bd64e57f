/*
 * Turns a picture of a handwritten sample sheet into a TrueType font file in a chosen folder. Run
 * checks the sign-in and the picture, sends the picture as a base64 data URI to queue a job, then
 * polls the job every 2.5 seconds until it stops reporting "processing" or a deadline passes. When
 * the job is done, Download fetches the font, and Run writes it under a name that does not
 * overwrite an existing file. Progress goes out through the say callback, and every failure is
 * thrown as an Exception whose message is meant for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>
    /// Font Generation: sends a handwritten sample sheet to the server, waits while the
    /// job runs, and saves the finished .ttf in the chosen folder.
    /// </summary>
    internal static class MixFont
    {
        // credits per tier
        public const int StandardCr = 18;
        public const int ExtendedCr = 45;

        public static Result Run(string image, bool extended, string saveDir, Action<string> say)
        {
            if (!Account.SignedIn)
                throw new Exception("Sign in with your Design Grabber account first (SETTINGS).");
            if (!File.Exists(image))
                throw new Exception("That picture is gone: " + image);
            // The size is checked before ReadAllBytes, so a file over 25 MB (26,214,400 bytes) is
            // never loaded into memory.
            if (new FileInfo(image).Length > 25L * 1024 * 1024)
                throw new Exception("That picture is over 25 MB - the server will not take it.");

            byte[] bytes = File.ReadAllBytes(image);
            string ext = (Path.GetExtension(image) ?? "").ToLowerInvariant();
            // The MIME type comes only from the lowercased extension, so "Sheet.JPG" becomes
            // image/jpeg, and any other extension, or none at all, is labelled image/png.
            string mime = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg"
                        : ext == ".webp" ? "image/webp"
                        : "image/png";

            var body = new Dictionary<string, object> {
                { "imageBase64", "data:" + mime + ";base64," + Convert.ToBase64String(bytes) },
                { "tier", extended ? "extended" : "standard" }
            };

            say("Font Generator: sending " + Path.GetFileName(image) + "…");
            Account.Reply queued = Account.Request("POST", "/api/mixfont-generate", body, 180000);
            string jobId = Json.Str(queued.Data, "jobId");
            // A failed queue request, or a reply with no jobId, ends the run before any polling
            // starts, and the server's message becomes the exception text.
            if (queued.Status >= 400 || jobId.Length == 0)
                throw new Exception(queued.Message);

            say(extended ? "Font Generator: building 319 glyphs - this takes 2-3 minutes…"
                         : "Font Generator: building 72 glyphs…");
            // The deadline is counted in UTC so that a local clock change cannot stretch or
            // shorten it: 11 minutes for the extended tier and 6 for the standard one.
            DateTime giveUp = DateTime.UtcNow.AddMinutes(extended ? 11 : 6);
            object last = null;
            Account.Reply r;
            while (true)
            {
                if (DateTime.UtcNow > giveUp)
                    throw new Exception("Font Generation is taking unusually long. The credits were spent - the font is on the Design Grabber web app.");
                // The sleep comes before each poll, so the first status check happens 2.5 seconds
                // after the job is queued.
                Thread.Sleep(2500);
                r = Account.Request("GET", "/api/mixfont-generate/" + Uri.EscapeDataString(jobId), null);
                // A missing reply (status 0), a 5xx or a 429 counts as passing: the loop polls
                // again without touching last, so only the deadline can end a run of these.
                if (r.Status == 0 || r.Status >= 500 || r.Status == 429) continue;
                last = r.Data;
                // Any other 4xx ends the loop, and so does any job status other than "processing",
                // whether it is done, failed or something unknown.
                if (r.Status >= 400 || Json.Str(last, "status") != "processing") break;
            }
            // The loop only exits through the break after r has been assigned, so r is always a
            // real reply here.
            if (r.Status >= 400)
                throw new Exception(r.Message);
            string ttfUrl = Json.Str(last, "ttfUrl");
            // A finished job that is not "done", or that has no ttfUrl, is reported using the
            // message field inside the reply's error object.
            if (Json.Str(last, "status") != "done" || ttfUrl.Length == 0)
                throw new Exception(Json.Str(Json.Get(last, "error"), "message"));
            string name = Json.Str(last, "fontName");
            if (name.Length == 0) name = "custom-font";
            // Characters that cannot appear in a file name become spaces, and the ends are then
            // trimmed, so "My/Font" is saved as "My Font".
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, ' ');
            name = name.Trim();

            byte[] font = Download(ttfUrl);
            if (font == null || font.Length == 0)
                throw new Exception("The server sent an empty font file.");
            Directory.CreateDirectory(saveDir);
            string outPath = Path.Combine(saveDir, name + ".ttf");
            // When a file with this name already exists, a number is added instead of overwriting:
            // "Name.ttf", then "Name 2.ttf", then "Name 3.ttf", and so on.
            for (int n = 2; File.Exists(outPath); n++)
                outPath = Path.Combine(saveDir, name + " " + n + ".ttf");
            File.WriteAllBytes(outPath, font);

            say("Font Generator: saved " + Path.GetFileName(outPath));
            return new Result { File = outPath, Name = name };
        }

        /// <summary>Fetches the .ttf; the session token is sent only to our own server.</summary>
        private static byte[] Download(string url)
        {
            // A relative URL such as "/files/x.ttf" counts as ours and is resolved against
            // Account.Server on the next line.
            bool ours = url.StartsWith("/") || url.StartsWith(Account.Server, StringComparison.OrdinalIgnoreCase);
            var h = (HttpWebRequest)WebRequest.Create(url.StartsWith("/") ? Account.Server + url : url);
            h.Method = "GET";
            // Both timeouts are in milliseconds, so waiting for the response and each stream read
            // are each limited to 2 minutes.
            h.Timeout = h.ReadWriteTimeout = 120000;
            h.UserAgent = "CORELDRAW-AI-LAYOUT/1.0";
            if (ours)
            {
                h.Headers["Origin"] = "https://desk-agent.example";
                h.Referer = "https://desk-agent.example/";
                if (Account.Token.Length > 0) h.Headers["x-auth-token"] = Account.Token;
            }
            // GetResponse throws a WebException for an HTTP error status, so a failed download
            // reaches Run's caller as an exception, not as empty bytes.
            using (var res = (HttpWebResponse)h.GetResponse())
            using (Stream s = res.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                // The response is copied in 80 KB chunks until Read returns 0, which marks the end
                // of the stream.
                var buf = new byte[81920];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Holds the path that was actually written, which may carry a number suffix, and the
        /// cleaned font name that was used before that suffix.
        /// </summary>
        public class Result
        {
            public string File = "";
            public string Name = "";
        }
    }
}
