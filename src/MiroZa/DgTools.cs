/*
 * Sends one picture to the account server as a base64 data URL inside a JSON job request, then
 * polls the job until it completes, fails or runs past twenty minutes. Run does the whole exchange
 * and passes status lines to the caller's progress callback. Save picks a file extension from the
 * result bytes and finds a free file name. The result and any extra layers from the final reply
 * are written beside the source picture. Their paths replace the shared LastFiles list under a
 * lock, so a reader on another thread can copy them safely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>The Design Grabber picture tools (remove background, layout upscales, own prompt),
    /// run on the account server like Upscaler.Generate.</summary>
    static class DgTools
    {
        /// <summary>
        /// Settings for one tool. Id becomes the output file suffix. Prompt is sent unless Custom
        /// is set, in which case the caller supplies the text. ToolId, Operation, Provider and
        /// Model go into the request body unchanged.
        /// </summary>
        public class Tool
        {
            public string Id = "", Label = "", Prompt = "", Note = "", Cost = "", ToolId = "", Operation = "", Provider = "", Model = "";
            public bool Custom;
        }

        /// <summary>The files the last run produced (the layer stack shows them).</summary>
        public static readonly List<string> LastFiles = new List<string>();

        /// <summary>Runs one tool on the picture and saves the result beside it as
        /// "&lt;name&gt;-&lt;tool&gt;" (never over an earlier one); the extra layers a run sends back are saved
        /// as "…-layer-N". Returns the result file; throws with the server's message.</summary>
        public static string Run(Tool tool, string file, string prompt, Action<string> progress)
        {
            if (!Account.SignedIn)
                throw new Exception("Sign in with your Design Grabber account first (SETTINGS).");
            if (!File.Exists(file))
                throw new Exception("That picture is gone: " + file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Only .jpg, .jpeg and .webp get their own type; anything else, such as a .gif or
            // .bmp, is still labelled image/png in the data URL.
            string mime = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".webp" ? "image/webp" : "image/png";
            // Each call gets a fresh GUID as requestId and an empty options object, and a null
            // prompt is sent as an empty string.
            var body = new Dictionary<string, object> {
                { "requestId", Guid.NewGuid().ToString() },
                { "imageBase64", "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(file)) },
                { "prompt", prompt ?? "" },
                { "userEmail", Account.Email },
                { "operationType", tool.Operation },
                { "options", new Dictionary<string, object>() },
                { "provider", tool.Provider },
                { "toolId", tool.ToolId },
                { "model", tool.Model }
            };
            progress(tool.Label + ": sending " + Path.GetFileName(file) + "…");
            object reply;
            // Submits the job with a 180 second timeout. Any status of 400 or more becomes an
            // exception carrying the text Upscaler.Message returns for that reply.
            int status = Upscaler.Http("POST", "/api/generate-job", Encoding.UTF8.GetBytes(Json.Write(body)), 180, out reply);
            if (status >= 400) throw new Exception(Upscaler.Message(reply, status));
            string jobId = Json.Str(reply, "jobId");
            byte[] result = null;
            // An empty job id: the server answered in the first reply.
            if (jobId.Length == 0) result = Upscaler.Decode(Json.Str(reply, "result"));
            string path = "/api/generate-job/" + Uri.EscapeDataString(jobId), lastState = "";
            // The deadline is checked before each 1.5 second wait, so a stuck job ends with an
            // exception at the first check after twenty minutes.
            var deadline = DateTime.Now.AddMinutes(20);
            while (result == null)
            {
                if (DateTime.Now > deadline) throw new Exception(tool.Label + " took too long");
                System.Threading.Thread.Sleep(1500);
                // A network error on one poll is ignored and the loop tries again after the next
                // wait, still bounded by the deadline.
                try { status = Upscaler.Http("GET", path + "?binary=1", null, 90, out reply); }
                catch (WebException) { continue; }
                if (status >= 400) throw new Exception(Upscaler.Message(reply, status));
                string state = Json.Str(reply, "status");
                if (state == "failed") throw new Exception(Upscaler.Message(reply, status));
                if (state != "completed")
                {
                    // A line is reported only when the state changes, so many polls in the same
                    // state produce one progress line.
                    if (state != lastState) progress(tool.Label + ": " + state + "…");
                    lastState = state;
                    continue;
                }
                // A completed job either flags resultBinary, in which case the bytes are fetched
                // from the job's /result path, or carries them inline. The inline value is taken
                // from result when it is non-empty, otherwise from resultUrl.
                result = Json.Bool(reply, "resultBinary") ? Upscaler.Download(path + "/result")
                    : Upscaler.Decode(Json.Str(reply, "result").Length > 0 ? Json.Str(reply, "result") : Json.Str(reply, "resultUrl"));
            }

            // Example: for cat.png and tool Id "Remove BG!", the lowercased id "remove bg!"
            // becomes "remove-bg-" and then "remove-bg" after the edge dashes are trimmed. The
            // stem is therefore cat-remove-bg in the picture's folder.
            string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)),
                Path.GetFileNameWithoutExtension(file) + "-" + Regex.Replace(tool.Id.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-'));
            var files = new List<string> { Save(stem, result) };
            int n = 1;
            // Layers are read from the last reply received: the first reply if the job finished at
            // once, otherwise the completed poll. They are numbered from 1, as in
            // cat-remove-bg-layer-1.png.
            foreach (object layer in Json.Arr(Json.Get(reply, "layers")))
                files.Add(Save(stem + "-layer-" + n++, Upscaler.Decode(Convert.ToString(layer))));
            // The list is cleared and refilled inside one lock, so a reader holding the same lock
            // never sees it half filled.
            lock (LastFiles) { LastFiles.Clear(); LastFiles.AddRange(files); }
            progress(tool.Label + ": saved " + Path.GetFileName(files[0]) + (files.Count > 1 ? " + " + (files.Count - 1) + " layers" : ""));
            return files[0];
        }

        // Written under the stem with the extension its bytes call for; "name 2", "name 3"… when taken.
        static string Save(string stem, byte[] data)
        {
            // JPEG is recognised by its FF D8 opening bytes and WebP by the ASCII text WEBP at
            // offset 8. Data whose first 200 bytes, after a BOM and whitespace, start with "<" is
            // treated as SVG. Everything else, including empty data, gets .png.
            string ext = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 ? ".jpg"
                       : data.Length > 11 && Encoding.ASCII.GetString(data, 8, 4) == "WEBP" ? ".webp"
                       : data.Length > 0 && Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 200)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("<") ? ".svg"
                       : ".png";
            string to = stem + ext;
            // If cat-remove-bg.png exists, this tries "cat-remove-bg 2.png", then " 3", and so on
            // until it finds a free name.
            for (int i = 2; File.Exists(to); i++) to = stem + " " + i + ext;
            File.WriteAllBytes(to, data);
            return to;
        }
    }
}
