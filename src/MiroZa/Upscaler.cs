/*
 * Makes a 2x copy of an image, either through a remote generate-job HTTP service or through the
 * local engine, and keeps the result beside the source as a cache. Run reuses a fresh cached copy,
 * tries the cloud path when the setting selects it and an account is signed in, and falls back to
 * Engine.Upscale on any exception. The cloud path loads the image as 32bpp ARGB, shrinks it to the
 * input limit, bleeds colors into transparent areas, and posts it as a base64 PNG. It then polls
 * the job, resizes the reply to exactly twice the original size and restores the alpha. BeginJob
 * and EndJob bracket a batch: BeginJob resets the static credit and image counters that Generate
 * adds to, and EndJob reports them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using CorelAiLayout;

namespace MiroZa
{
    static class Upscaler
    {
        public const double CrPerSecond = 0.138;
        const string ToolId = "esrgan-upscaler";
        /// <summary>
        /// Longest edge sent to the cloud; a larger image is scaled so its long edge becomes
        /// exactly this.
        /// </summary>
        const int MaxInputEdge = 4096;
        const string Prompt = "Upscale this image with ESRGAN (RealESRGAN_x2plus), preserving the original artwork, text, " +
                              "logos, numbers, colors, and layout exactly.";
        /// <summary>
        /// Static totals since the last BeginJob, fed by job quotes in Generate and read by EndJob.
        /// </summary>
        static int spent;
        static int cloudCount;

        public static bool Cloud
        {
            // Only the exact cloud value selects the cloud; any other stored value reads as local.
            get { return CorelAiLayout.Settings.Get("upscaler", "local") == "upscaylyx"; }
            set { CorelAiLayout.Settings.Set("upscaler", value ? "upscaylyx" : "local"); }
        }

        public static void BeginJob() { spent = 0; cloudCount = 0; }
        public static void EndJob()
        {
            // Nothing is logged or synced unless at least one quoted cloud job finished; a failing
            // Sync is swallowed so the report never fails the batch.
            if (cloudCount == 0) { return; }
            Agent.Log("  Upscaylyx: " + cloudCount + " image(s), " + spent + " CR");
            // re-read the balance after the cloud charges
            try { Account.Sync(); } catch { }
        }

        /// The configured upscaler, falling back to the local one if the cloud is unavailable.
        public static string Run(string src)
        {
            string dst = Engine.File2x(src);
            // A cached copy counts only if it is at least as new as the source, so editing the
            // source makes it stale.
            if (File.Exists(dst) && File.GetLastWriteTimeUtc(dst) >= File.GetLastWriteTimeUtc(src)) { return dst; }  // cached
            if (Cloud)
            {
                if (!Account.SignedIn) { Agent.Log("  Upscaylyx needs the Design Grabber sign-in - using the local upscaler"); }
                else
                {
                    try { return CloudUpscale(src, dst); }
                    catch (Exception err) { Agent.Log("  Upscaylyx failed (" + err.Message + ") - using the local upscaler"); }
                }
            }
            // Reached when the cloud is off, when no account is signed in, or when the cloud path
            // threw.
            return Engine.Upscale(src);
        }

        /// Upscales one image through the cloud only, overwriting its cached 2x sibling.
        /// No fallback to the local upscaler.
        public static string RunCloudOnly(string src)
        {
            // Unlike Run, this ignores the cache timestamp and lets any cloud error reach the
            // caller.
            if (!Account.SignedIn) { throw new Exception("Sign in with your Design Grabber account first (SETTINGS)."); }
            return CloudUpscale(src, Engine.File2x(src));
        }

        /// The cloud path.
        /// An image whose long edge is over 4096 is scaled down first, and the result is resized to
        /// the exact double of the original. An image with transparency has its colors bled into the
        /// transparent pixels before it is sent, and its alpha is taken from an ordinary resize of
        /// the original.
        static string CloudUpscale(string src, string dst)
        {
            byte[] png;
            int w, h;
            bool alpha;
            // Only the PNG bytes, the original size and the alpha flag outlive this block; the
            // bitmaps are disposed before the slow network call.
            using (var original = Load(src))
            {
                w = original.Width; h = original.Height;
                alpha = HasAlpha(original);
                // Example: 6000x3000 gives scale 4096/6000 ≈ 0.683 and a 4096x2048 upload;
                // anything up to 4096 keeps scale 1, and Math.Max(1, …) keeps a very thin image at
                // least one pixel wide.
                double scale = Math.Min(1.0, (double)MaxInputEdge / Math.Max(w, h));     // stay under the input limit
                using (var fit = Resize(original, Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale))))
                {
                    // The alpha flag was taken before this step, because BleedEdges leaves the
                    // bitmap fully opaque.
                    if (alpha) { BleedEdges(fit); }                                      // stop color crossing the silhouette
                    png = Png(fit);
                }
            }

            var started = DateTime.Now;
            var upscaled = Generate(png);
            // The target comes from the original size, not the upload size, so a 6000x3000 source
            // ends at 12000x6000 whatever size the service returns.
            int w2 = w * 2, h2 = h * 2;
            using (var big = new Bitmap(new MemoryStream(upscaled)))
            using (var scaled = Resize(big, w2, h2))                                     // exact 2x, whatever 4x gave
            {
                if (alpha)
                {
                    // The source is reloaded because the first copy was already disposed; the real
                    // alpha comes from a plain resize of it to the same w2 x h2, so indexes line
                    // up.
                    using (var orig = Load(src))
                    using (var mask = Resize(orig, w2, h2))
                    { CopyAlpha(mask, scaled); }
                }
                // Writing to a side file and then moving it means an interrupted save never leaves
                // a truncated dst that Run's timestamp check would accept.
                var part = dst + ".part";
                scaled.Save(part, ImageFormat.Png);
                // File.Move does not overwrite on this framework, so the old result is removed
                // first.
                if (File.Exists(dst)) { File.Delete(dst); }
                File.Move(part, dst);
            }
            Agent.Log("    Upscaylyx " + w + "x" + h + " -> " + w2 + "x" + h2 + " in " + (int)(DateTime.Now - started).TotalSeconds + " s");
            return dst;
        }

        static byte[] Generate(byte[] png)
        {
            var body = new Dictionary<string, object> {
                { "requestId", Guid.NewGuid().ToString() },
                { "imageBase64", "data:image/png;base64," + Convert.ToBase64String(png) },
                { "prompt", Prompt },
                { "userEmail", Account.Email },
                { "operationType", "upscale" },
                { "options", new Dictionary<string, object>() },
                { "provider", "jury" },
                { "toolId", ToolId }
            };
            var bytes = Encoding.UTF8.GetBytes(Json.Write(body));
            object reply; int status;
            // Http returns error statuses normally and throws only when no response arrives; such
            // failures get 3 attempts with 1.5 s and 3 s waits, and 429 gets 5 attempts 15 s
            // apart.
            for (int attempt = 1; ; attempt++)
            {
                try { status = Http("POST", "/api/generate-job", bytes, 180, out reply); }
                catch (WebException) { if (attempt >= 3) { throw; } System.Threading.Thread.Sleep(1500 * attempt); continue; }
                if (status != 429 || attempt >= 5) { break; }
                System.Threading.Thread.Sleep(15000);
            }
            // A fifth 429 also ends up here and throws with the server's text.
            if (status >= 400) { throw new Exception(Message(reply, status)); }
            var jobId = Json.Str(reply, "jobId");
            // An empty jobId means the reply already carries the image, and such an answer adds
            // nothing to the credit counters.
            if (jobId.Length == 0) { return Decode(Json.Str(reply, "result")); }      // answered inline

            // Polls every 1.5 s for up to 20 minutes; a dropped connection just waits for the next
            // poll, but an error status aborts at once.
            var deadline = DateTime.Now.AddMinutes(20);
            while (DateTime.Now < deadline)
            {
                System.Threading.Thread.Sleep(1500);
                try { status = Http("GET", "/api/generate-job/" + Uri.EscapeDataString(jobId) + "?binary=1", null, 90, out reply); }
                catch (WebException) { continue; }
                if (status >= 400) { throw new Exception(Message(reply, status)); }
                if (Json.Str(reply, "status") != "completed") { continue; }
                var quote = Json.Get(reply, "quote");
                // Credits and the image count grow only when the finished job carries a quote.
                if (quote != null) { spent += Json.Int(quote, "credits"); cloudCount++; }
                // A binary result is fetched from the separate /result path; otherwise the inline
                // result string wins over resultUrl.
                if (Json.Bool(reply, "resultBinary")) { return Download("/api/generate-job/" + Uri.EscapeDataString(jobId) + "/result"); }
                return Decode(Json.Str(reply, "result").Length > 0 ? Json.Str(reply, "result") : Json.Str(reply, "resultUrl"));
            }
            throw new Exception("Upscaylyx took too long");
        }

        /// The error text of a reply, which holds it either as a string or as an object with a message.
        internal static string Message(object data, int status)
        {
            var err = Json.Get(data, "error");
            var msg = err as string ?? Json.Str(err, "message");
            // An empty message falls back to the status, e.g. "the server answered 502".
            return msg.Length > 0 ? msg : "the server answered " + status;
        }

        /// <summary>
        /// Every request carries the account token; the timeout in seconds covers both connecting
        /// and reading, converted to milliseconds.
        /// </summary>
        static HttpWebRequest Req(string method, string path, int timeoutSec)
        {
            var req = (HttpWebRequest)WebRequest.Create(Account.Server + path);
            req.Method = method;
            req.Timeout = req.ReadWriteTimeout = timeoutSec * 1000;
            req.UserAgent = "CORELDRAW-AI-LAYOUT/1.0";
            req.Headers["Origin"] = "https://origin.example";
            req.Referer = "https://origin.example/";
            req.Headers["x-auth-token"] = Account.Token;
            return req;
        }

        internal static int Http(string method, string path, byte[] body, int timeoutSec, out object data)
        {
            var req = Req(method, path, timeoutSec);
            if (body != null)
            {
                req.ContentType = "application/json";
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream()) { stream.Write(body, 0, body.Length); }
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException err) { res = err.Response as HttpWebResponse; if (res == null) { throw; } }
            using (res)
            using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                // A body that is not JSON yields null data, so callers go by the status alone.
                try { data = Json.Parse(reader.ReadToEnd()); } catch { data = null; }
                return (int)res.StatusCode;
            }
        }

        /// The result image as raw bytes; a dropped connection is retried.
        internal static byte[] Download(string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var res = (HttpWebResponse)Req("GET", path, 120).GetResponse())
                    using (var stream = res.GetResponseStream())
                    using (var mem = new MemoryStream())
                    {
                        stream.CopyTo(mem);
                        return mem.ToArray();
                    }
                }
                catch (WebException err) { if (err.Response != null) { err.Response.Close(); } if (attempt >= 3) { throw; } System.Threading.Thread.Sleep(1500 * attempt); }
            }
        }

        /// <summary>
        /// A data URL is decoded from the text after its first comma, and an http(s) URL is
        /// downloaded; anything else, including an empty string, throws.
        /// </summary>
        internal static byte[] Decode(string result)
        {
            if (result.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            { return Convert.FromBase64String(result.Substring(result.IndexOf(',') + 1)); }
            if (result.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            { using (WebClient wc = new WebClient()) { return wc.DownloadData(result); } }
            throw new Exception("no image came back");
        }

        static Bitmap Load(string file)
        {
            // Reading the whole file first and redrawing into a new ARGB bitmap leaves neither the
            // file nor the stream tied to the result.
            byte[] raw = File.ReadAllBytes(file);
            using (var mem = new MemoryStream(raw))
            using (var image = System.Drawing.Image.FromStream(mem))
            {
                Bitmap argbCopy = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                using (var g = System.Drawing.Graphics.FromImage(argbCopy))
                {
                    // SourceCopy writes source pixels, alpha included, instead of blending them
                    // over the empty bitmap.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(image, 0, 0, image.Width, image.Height);             // the copy no longer needs the stream
                }
                return argbCopy;
            }
        }

        static Bitmap Resize(Bitmap src, int w, int h)
        {
            var to = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(to))
            using (var wrap = new ImageAttributes())
            {
                // Mirroring the edge pixels keeps the bicubic kernel from darkening or lightening
                // the border.
                wrap.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);      // sampling past the edge would drag in white
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, new System.Drawing.Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, System.Drawing.GraphicsUnit.Pixel, wrap);
            }
            return to;
        }

        static byte[] Png(Bitmap bmp) { using (var mem = new MemoryStream()) { bmp.Save(mem, ImageFormat.Png); return mem.ToArray(); } }

        /// The pixels as a 32bpp ARGB buffer; the bitmap stays locked until UnlockPixels.
        static byte[] LockPixels(Bitmap bmp, out BitmapData bd)
        {
            bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                              ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // The buffer includes any stride padding; in memory Format32bppArgb stores each pixel
            // as B, G, R, A.
            byte[] px = new byte[bd.Stride * bmp.Height];
            System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
            return px;
        }
        static void UnlockPixels(Bitmap bmp, BitmapData bd, byte[] px)
        {
            // The whole buffer is written back, so callers that only read unlock directly and skip
            // this copy.
            System.Runtime.InteropServices.Marshal.Copy(px, 0, bd.Scan0, px.Length);
            bmp.UnlockBits(bd);
        }

        static bool HasAlpha(Bitmap bmp)
        {
            BitmapData bd;
            var px = LockPixels(bmp, out bd); bmp.UnlockBits(bd);
            // Index 3 and every fourth byte after it is an alpha byte; a fully opaque image
            // returns false and the cloud path skips bleeding and alpha restore.
            for (int i = 3; i < px.Length; i += 4) { if (px[i] < 255) { return true; } }
            return false;
        }

        /// Copies the mask's alpha channel onto the image it masks.
        static void CopyAlpha(Bitmap mask, Bitmap dst)
        {
            BitmapData m, d;
            var a = LockPixels(mask, out m); mask.UnlockBits(m);
            var px = LockPixels(dst, out d);
            // The length guard stops at the shorter buffer if the two sizes ever differ.
            for (int i = 3; i < px.Length && i < a.Length; i += 4) { px[i] = a[i]; }
            UnlockPixels(dst, d, px);
        }

        /// Spreads the visible colors into the transparent and partly transparent pixels through a
        /// premultiplied mip chain, then makes the image opaque. The real alpha is put back after
        /// the upscale.
        static void BleedEdges(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            BitmapData bd;
            byte[] px = LockPixels(bmp, out bd);
            int stride = bd.Stride;
            List<float[]> levels = new List<float[]>();
            float[] first = new float[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // o indexes the locked BGRA rows with stride; p indexes a packed RGBA float
                    // buffer of width w.
                    int o = y * stride + x * 4, p = (y * w + x) * 4;
                    float a = px[o + 3] / 255f;
                    // Colors are premultiplied, so a fully transparent pixel weighs nothing in the
                    // averages below.
                    first[p] = px[o + 2] / 255f * a;
                    first[p + 1] = px[o + 1] / 255f * a;
                    first[p + 2] = px[o] / 255f * a;
                    first[p + 3] = a;
                }
            }
            levels.Add(first);
            List<int[]> sizes = new List<int[]>();
            sizes.Add(new[] { w, h });
            // Each level halves the size, rounding up, until 1x1; e.g. 5x3 → 3x2 → 2x1 → 1x1, and
            // children past an odd edge are skipped.
            while (sizes[sizes.Count - 1][0] > 1 || sizes[sizes.Count - 1][1] > 1)
            {
                int sw = sizes[sizes.Count - 1][0], sh = sizes[sizes.Count - 1][1];
                int tw = (sw + 1) / 2, th = (sh + 1) / 2;
                float[] sr = levels[levels.Count - 1];
                float[] dr = new float[tw * th * 4];
                for (int y = 0; y < th; y++)
                {
                    for (int x = 0; x < tw; x++)
                    {
                        float r = 0, g = 0, b = 0, a = 0;
                        for (int yy = 0; yy < 2; yy++)
                        {
                            for (int xx = 0; xx < 2; xx++)
                            {
                                int sx = x * 2 + xx, sy = y * 2 + yy;
                                if (sx >= sw || sy >= sh) { continue; }
                                int o = (sy * sw + sx) * 4;
                                r += sr[o]; g += sr[o + 1]; b += sr[o + 2]; a += sr[o + 3];
                            }
                        }
                        int q = (y * tw + x) * 4;
                        if (a > 0)
                        {   // premultiplied mip; unclamped sums would brighten the visible halo
                            // Four opaque children sum to a = 4 and are scaled by 0.25 into their
                            // average; one half-visible child (a = 0.5) keeps scale 1. A sum of
                            // zero leaves the pixel at zero.
                            float clampScale = Math.Min(1f, a) / a;
                            dr[q] = r * clampScale; dr[q + 1] = g * clampScale; dr[q + 2] = b * clampScale;
                            dr[q + 3] = Math.Min(1f, a);
                        }
                    }
                }
                levels.Add(dr); sizes.Add(new[] { tw, th });
            }
            // Going from coarse to fine, each pixel keeps its own premultiplied color and fills
            // its missing fraction (1 − alpha) with a bilinear sample of the coarser level. It is
            // then marked opaque, so the next finer level samples a fully filled level.
            for (int level = levels.Count - 2; level >= 0; level--)
            {
                int sw = sizes[level][0], sh = sizes[level][1], lw = sizes[level + 1][0], lh = sizes[level + 1][1];
                float[] sr = levels[level + 1], dr = levels[level];
                if (level == levels.Count - 2)
                {       // the last mip is the visible color average
                    // The floor avoids dividing by zero when the whole image is transparent; the
                    // colors then stay zero.
                    float coverage = Math.Max(sr[3], 0.000001f);
                    sr[0] /= coverage; sr[1] /= coverage; sr[2] /= coverage; sr[3] = 1f;
                }
                for (int y = 0; y < sh; y++)
                {
                    // Maps the center of fine row y to coarse coordinates; e.g. y = 3 gives 1.25,
                    // rows 1 and 2, weight 0.25.
                    float fy = Math.Max(0, Math.Min(lh - 1, (y + 0.5f) / 2f - 0.5f));
                    int y0 = (int)fy, y1 = Math.Min(lh - 1, y0 + 1); float ty = fy - y0;
                    for (int x = 0; x < sw; x++)
                    {
                        int o = (y * sw + x) * 4;
                        float hidden = 1f - dr[o + 3];
                        // A fully opaque pixel keeps its color unchanged.
                        if (hidden <= 0f) { dr[o + 3] = 1f; continue; }
                        float fx = Math.Max(0, Math.Min(lw - 1, (x + 0.5f) / 2f - 0.5f));
                        int x0 = (int)fx, x1 = Math.Min(lw - 1, x0 + 1); float tx = fx - x0;
                        int p00 = (y0 * lw + x0) * 4, p01 = (y0 * lw + x1) * 4, p10 = (y1 * lw + x0) * 4, p11 = (y1 * lw + x1) * 4;
                        for (int c = 0; c < 3; c++)
                        {
                            float top = sr[p00 + c] * (1 - tx) + sr[p01 + c] * tx;
                            float bottom = sr[p10 + c] * (1 - tx) + sr[p11 + c] * tx;
                            dr[o + c] += hidden * (top * (1 - ty) + bottom * ty);
                        }
                        dr[o + 3] = 1f;
                    }
                }
            }
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int o = y * stride + x * 4, p = (y * w + x) * 4;
                    // Floats go back to bytes rounded and clamped to 0..255, with R and B swapped
                    // back into BGRA order.
                    px[o + 2] = (byte)Math.Max(0, Math.Min(255, levels[0][p] * 255f + .5f));
                    px[o + 1] = (byte)Math.Max(0, Math.Min(255, levels[0][p + 1] * 255f + .5f));
                    px[o] = (byte)Math.Max(0, Math.Min(255, levels[0][p + 2] * 255f + .5f));
                    px[o + 3] = 255;
                }
            }
            UnlockPixels(bmp, bd, px);
        }
    }
}
