// STAND-IN, part of the account server stand-in (AccountStandIn.cs): the picture-tool APIs that
// DgTools.Run, Upscaler.Generate and MixFont.Run call - /api/generate-job (+ /:id?binary=1,
// /:id/result) and /api/mixfont-generate (+ /:id, and the font file its answer points at).
// It bills: a job costs what the program shows for it, and one past the user's balance is refused
// with an error message. Every result is computed from the picture sent (toolId decides how):
//   remove-bg                                  the corner colour (and colours near it) made transparent
//   esrgan-upscaler, Upscale 4K, High Fidelity twice the size
//   Print Clean / HDR High                     solid colours (4 levels a channel) / stronger contrast
//   Vector AI                                  an SVG of colour runs on a coarse grid
//   ai-designer-layers                         one layer per main colour (up to 17), plus the whole picture
//   custom-prompt                              tinted to a colour the prompt names, and/or lighter or darker
//   mixfont                                    a TrueType font whose glyph is the picture's ink on a coarse grid
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIns
{
    public partial class AccountStandIn
    {
        class PictureJob
        {
            public string Id, Email, Status = "processing", Error = "", FontName = "", Mime = "image/png";
            public int Cost;
            public byte[] Result;
            public List<string> Layers = new List<string>();
        }

        readonly Dictionary<string, PictureJob> pictureJobs = new Dictionary<string, PictureJob>();

        // The program's own prices (DlGroups, the Remove Background page, the desk's 15 CR a design).
        static readonly Dictionary<string, int> Price = new Dictionary<string, int> {
            { "remove-bg", 2 }, { "result-upscale-4k-vli2-download", 13 }, { "result-print-clean-nano-banana-4k", 13 },
            { "result-recraft-v4-1-pro-auto-vectorize", 10 }, { "result-hdr-high-download-menu", 15 }, { "custom-prompt", 15 } };
        const double EsrganCrPerSecond = 0.138;                  // Upscaler.CrPerSecond, at least 1 CR
        const int LayerCr = 3, LayerHold = 17 * LayerCr;         // Tiers: 3 CR a layer, 51 held while it runs
        const int FontStandardCr = 18, FontExtendedCr = 45;      // MixFont.StandardCr / ExtendedCr

        static readonly Dictionary<string, Color> Named = new Dictionary<string, Color> {
            { "red", Color.FromArgb(220, 38, 38) }, { "green", Color.FromArgb(22, 163, 74) }, { "blue", Color.FromArgb(37, 99, 235) },
            { "navy", Color.FromArgb(30, 41, 99) }, { "yellow", Color.FromArgb(250, 204, 21) }, { "gold", Color.FromArgb(212, 175, 55) },
            { "orange", Color.FromArgb(249, 115, 22) }, { "purple", Color.FromArgb(126, 34, 206) }, { "pink", Color.FromArgb(236, 72, 153) },
            { "black", Color.Black }, { "white", Color.White }, { "gray", Color.Gray }, { "grey", Color.Gray } };

        /// <summary>Answers the picture-tool paths; false when the path is none of them.</summary>
        bool PictureRoute(string method, string path, string query, Dictionary<string, object> body, User u,
                          ref int status, out object reply, ref byte[] file)
        {
            reply = null;
            Match m;
            PictureJob job;
            if (method == "POST" && (path == "/api/generate-job" || path == "/api/mixfont-generate"))
            {
                bool font = path == "/api/mixfont-generate";
                string tool = font ? "mixfont-" + Str(body, "tier") : Str(body, "toolId"), prompt = Str(body, "prompt");
                Bitmap src = Picture(Str(body, "imageBase64"));
                int hold, price;
                if (src == null) { status = 400; reply = Error("The picture could not be read."); return true; }
                if (tool == "mixfont-standard" || tool == "mixfont-extended") hold = tool == "mixfont-extended" ? FontExtendedCr : FontStandardCr;
                else if (tool == "esrgan-upscaler") hold = 1;
                else if (tool == "hifi-v3-upscaler") hold = Megapixels(src.Width * 2, src.Height * 2);
                else if (tool == "ai-designer-layers") hold = LayerHold;
                else if (Price.TryGetValue(tool, out price)) hold = price;
                else { status = 400; reply = Error("Unknown tool: " + tool); return true; }
                if (tool == "custom-prompt" && Tint(prompt) == null && !Regex.IsMatch(prompt, @"\b(light|bright|dark)", RegexOptions.IgnoreCase))
                { status = 400; reply = Error("This stand-in follows prompts that name a colour, or say lighter or darker."); return true; }
                if (u.Credits < hold)
                { status = 402; reply = Error("Not enough credits: this needs " + hold + " CR and the account has " + u.Credits + " CR."); return true; }
                u.Credits -= hold;
                job = new PictureJob { Id = (font ? "font-" : "job-") + Guid.NewGuid().ToString("N").Substring(0, 12), Email = u.Email };
                pictureJobs[job.Id] = job;
                ThreadPool.QueueUserWorkItem(_ => Work(job, u, tool, src, prompt, hold));
                reply = new Dictionary<string, object> { { "jobId", job.Id }, { "status", job.Status } };
                return true;
            }
            m = Regex.Match(path, "^/api/(generate-job|mixfont-generate)/([^/]+)(/result|/font\\.ttf)?$");
            if (method != "GET" || !m.Success) return false;
            if (!pictureJobs.TryGetValue(m.Groups[2].Value, out job) || !job.Email.Equals(u.Email, StringComparison.OrdinalIgnoreCase)
                || job.Id.StartsWith("font-") != (m.Groups[1].Value == "mixfont-generate"))
            { status = 404; reply = Error("No such job."); return true; }
            if (m.Groups[3].Value.Length > 0)
            {
                if (job.Result == null) { status = 404; reply = Error("The job has no result yet."); }
                else file = job.Result;
                return true;
            }
            var r = new Dictionary<string, object> { { "status", job.Status } };
            if (job.Status == "failed") r["error"] = new Dictionary<string, object> { { "message", job.Error } };
            else if (job.Status == "completed" && job.FontName.Length > 0)
            { r["status"] = "done"; r["ttfUrl"] = "/api/mixfont-generate/" + job.Id + "/font.ttf"; r["fontName"] = job.FontName; }
            else if (job.Status == "completed")
            {
                r["quote"] = new Dictionary<string, object> { { "credits", job.Cost } };
                r["layers"] = job.Layers;
                if (query.Contains("binary=1")) r["resultBinary"] = true;
                else r["result"] = "data:" + job.Mime + ";base64," + Convert.ToBase64String(job.Result);
            }
            reply = r;
            return true;
        }

        // The work, off the request; the hold comes back less what the job cost.
        void Work(PictureJob job, User u, string tool, Bitmap src, string prompt, int held)
        {
            var started = DateTime.Now;
            int cost = held;
            byte[] result = null;
            string error = null, fontName = "";
            var layers = new List<string>();
            try
            {
                using (src)
                    switch (tool)
                    {
                        case "remove-bg": result = Png(ClearCorner(src)); break;
                        case "esrgan-upscaler": case "result-upscale-4k-vli2-download": case "hifi-v3-upscaler": result = Png(Scale(src, 2)); break;
                        case "result-print-clean-nano-banana-4k": result = Png(Map(src, c => Color.FromArgb(c.A, c.R / 64 * 85, c.G / 64 * 85, c.B / 64 * 85))); break;
                        case "result-hdr-high-download-menu": result = Png(Map(src, c => Color.FromArgb(c.A, Contrast(c.R), Contrast(c.G), Contrast(c.B)))); break;
                        case "result-recraft-v4-1-pro-auto-vectorize": result = Svg(src); break;
                        case "custom-prompt": result = Png(Prompted(src, prompt)); break;
                        case "ai-designer-layers":
                            foreach (Bitmap layer in Layers(src)) using (layer) layers.Add("data:image/png;base64," + Convert.ToBase64String(Png(layer)));
                            result = Png(src);
                            cost = LayerCr * layers.Count;
                            break;
                        default: result = Font(src, tool == "mixfont-extended", out fontName); break;
                    }
                if (tool == "esrgan-upscaler") cost = Math.Max(1, (int)Math.Ceiling(EsrganCrPerSecond * (DateTime.Now - started).TotalSeconds));
            }
            catch (Exception e) { error = e.Message; cost = tool.StartsWith("mixfont") ? held : 0; }
            lock (gate)
            {
                cost = Math.Min(cost, held + u.Credits);
                u.Credits += held - cost;
                job.Cost = cost; job.Result = result; job.Layers = layers; job.FontName = fontName;
                if (result != null && result[0] == '<') job.Mime = "image/svg+xml";
                job.Error = error ?? "";
                job.Status = error == null ? "completed" : "failed";
            }
        }

        // ---------------------------------------------------------------- pictures

        static Bitmap Picture(string dataUrl)
        {
            try
            {
                var raw = Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',') + 1));
                using (var img = Image.FromStream(new MemoryStream(raw)))
                {
                    var b = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(b)) { g.CompositingMode = CompositingMode.SourceCopy; g.DrawImage(img, 0, 0, img.Width, img.Height); }
                    return b;
                }
            }
            catch { return null; }
        }

        static int Megapixels(int w, int h) { return Math.Max(1, (int)Math.Ceiling(w * (double)h / 1000000)); }
        static int Contrast(int c) { return Math.Max(0, Math.Min(255, (int)((c - 128) * 1.4 + 128))); }
        static int Distance(Color a, Color b) { return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B); }

        static byte[] Png(Bitmap b) { using (var mem = new MemoryStream()) { b.Save(mem, ImageFormat.Png); return mem.ToArray(); } }

        // The pixels as ARGB ints, row after row.
        static int[] Argb(Bitmap b)
        {
            var bd = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new int[b.Width * b.Height];
            System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
            b.UnlockBits(bd);
            return px;
        }

        static Bitmap Map(Bitmap src, Func<Color, Color> f)
        {
            int[] px = Argb(src);
            for (int i = 0; i < px.Length; i++) px[i] = f(Color.FromArgb(px[i])).ToArgb();
            var to = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            var bd = to.LockBits(new Rectangle(0, 0, to.Width, to.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            System.Runtime.InteropServices.Marshal.Copy(px, 0, bd.Scan0, px.Length);
            to.UnlockBits(bd);
            return to;
        }

        static Bitmap ClearCorner(Bitmap src)
        {
            Color bg = src.GetPixel(0, 0);
            return Map(src, c => Distance(c, bg) <= 48 ? Color.FromArgb(0, c.R, c.G, c.B) : c);
        }

        static Bitmap Scale(Bitmap src, int k)
        {
            var to = new Bitmap(src.Width * k, src.Height * k, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(to))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, to.Width, to.Height);
            }
            return to;
        }

        static Color? Tint(string prompt)
        {
            foreach (Match w in Regex.Matches(prompt.ToLowerInvariant(), "[a-z]+"))
                if (Named.ContainsKey(w.Value)) return Named[w.Value];
            return null;
        }

        static Bitmap Prompted(Bitmap src, string prompt)
        {
            Color? tint = Tint(prompt);
            double light = Regex.IsMatch(prompt, @"\b(light|bright)", RegexOptions.IgnoreCase) ? 0.35 : Regex.IsMatch(prompt, @"\bdark", RegexOptions.IgnoreCase) ? -0.35 : 0;
            Func<int, int, int> shade = (c, t) =>
            {
                double v = tint == null ? c : (c + t) / 2.0;
                v = light >= 0 ? v + (255 - v) * light : v * (1 + light);
                return (int)Math.Round(v);
            };
            return Map(src, c => Color.FromArgb(c.A, shade(c.R, tint?.R ?? 0), shade(c.G, tint?.G ?? 0), shade(c.B, tint?.B ?? 0)));
        }

        // One layer for each of the 16 commonest colours (32 steps a channel), the rest on a 17th.
        static List<Bitmap> Layers(Bitmap src)
        {
            Func<Color, int> key = c => (c.R >> 5) << 6 | (c.G >> 5) << 3 | c.B >> 5;
            var count = new Dictionary<int, int>();
            foreach (int argb in Argb(src))
            {
                Color c = Color.FromArgb(argb);
                if (c.A == 0) continue;
                int k = key(c);
                count[k] = count.ContainsKey(k) ? count[k] + 1 : 1;
            }
            var top = count.OrderByDescending(kv => kv.Value).Take(16).Select(kv => kv.Key).ToList();
            var layers = top.Select(k => Map(src, c => c.A > 0 && key(c) == k ? c : Color.Transparent)).ToList();
            if (count.Count > top.Count) layers.Add(Map(src, c => c.A > 0 && !top.Contains(key(c)) ? c : Color.Transparent));
            return layers;
        }

        // Colour runs on a grid at most 64 cells wide, one rect each.
        static byte[] Svg(Bitmap src)
        {
            int cell = Math.Max(1, (int)Math.Ceiling(Math.Max(src.Width, src.Height) / 64.0)), w = src.Width;
            int[] px = Argb(src);
            var s = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + src.Width + "\" height=\"" + src.Height + "\" viewBox=\"0 0 " + src.Width + " " + src.Height + "\">\n");
            for (int y = 0; y < src.Height; y += cell)
                for (int x = 0; x < src.Width;)
                {
                    Color c = Color.FromArgb(px[y * w + x]);
                    int x1 = x + cell;
                    while (x1 < src.Width && Distance(Color.FromArgb(px[y * w + x1]), c) < 24) x1 += cell;
                    if (c.A > 0)
                        s.Append("<rect x=\"" + x + "\" y=\"" + y + "\" width=\"" + (Math.Min(x1, src.Width) - x) + "\" height=\"" + Math.Min(cell, src.Height - y)
                            + "\" fill=\"#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2") + "\"/>\n");
                    x = x1;
                }
            return Encoding.UTF8.GetBytes(s.Append("</svg>\n").ToString());
        }

        // ---------------------------------------------------------------- the font

        // A TrueType font mapping the tier's characters (72, or 319 Latin ones) to one glyph: the
        // picture's ink (what differs from the corner colour) on a grid at most 16 cells high.
        static byte[] Font(Bitmap src, bool extended, out string name)
        {
            int[] px = Argb(src);
            Color bg = Color.FromArgb(px[0]);
            Func<int, int, bool> inkAt = (x, y) => { Color c = Color.FromArgb(px[y * src.Width + x]); return c.A >= 128 && Distance(c, bg) >= 96; };
            int x0 = src.Width, y0 = src.Height, x1 = -1, y1 = -1;
            for (int y = 0; y < src.Height; y++) for (int x = 0; x < src.Width; x++)
            {
                if (!inkAt(x, y)) continue;
                x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
            }
            if (x1 < 0) throw new Exception("No lettering found in the picture.");
            int cellPx = Math.Max(1, (int)Math.Ceiling((y1 - y0 + 1) / 16.0)), rows = (y1 - y0) / cellPx + 1, cols = (x1 - x0) / cellPx + 1, unit = 700 / rows;
            var rects = new List<int[]>();
            for (int r = 0; r < rows; r++)
                for (int col = 0; col < cols;)
                {
                    Func<int, bool> ink = cc =>
                    {
                        for (int y = y0 + r * cellPx; y < Math.Min(y1 + 1, y0 + (r + 1) * cellPx); y++)
                            for (int x = x0 + cc * cellPx; x < Math.Min(x1 + 1, x0 + (cc + 1) * cellPx); x++)
                                if (inkAt(x, y)) return true;
                        return false;
                    };
                    if (!ink(col)) { col++; continue; }
                    int end = col + 1;
                    while (end < cols && ink(end)) end++;
                    rects.Add(new[] { col * unit, (rows - 1 - r) * unit, end * unit, (rows - r) * unit });
                    col = end;
                }
            var chars = new List<int>();
            if (extended) { for (int c = 0x20; c <= 0x17F; c++) if (c < 0x7F || c >= 0xA0) chars.Add(c); }
            else chars.AddRange("!\"&'(),-.0123456789?ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".Select(c => (int)c));
            name = "Mix " + (rects.Aggregate(17, (h, q) => h * 31 + q[0] * 7 + q[1] * 13 + q[2]) & 0xFFFFFF).ToString("x6");
            return Ttf(name, rects, cols * unit, chars);
        }

        static byte[] Ttf(string name, List<int[]> rects, int width, List<int> chars)
        {
            int xMin = rects.Min(q => q[0]), xMax = rects.Max(q => q[2]), yMin = rects.Min(q => q[1]), yMax = rects.Max(q => q[3]), advance = width + 100;
            var glyf = new BigEndianWriter();
            glyf.I16(rects.Count); glyf.I16(xMin); glyf.I16(yMin); glyf.I16(xMax); glyf.I16(yMax);
            for (int i = 0; i < rects.Count; i++) glyf.U16(i * 4 + 3);
            glyf.U16(0);                                                       // no instructions
            for (int i = 0; i < rects.Count * 4; i++) glyf.U8(1);              // all on the curve
            var pts = rects.SelectMany(q => new[] { new[] { q[0], q[1] }, new[] { q[0], q[3] }, new[] { q[2], q[3] }, new[] { q[2], q[1] } }).ToList();
            for (int a = 0; a < 2; a++) { int last = 0; foreach (var p in pts) { glyf.I16(p[a] - last); last = p[a]; } }   // clockwise
            glyf.Pad();
            var loca = new BigEndianWriter(); loca.U32(0); loca.U32(0); loca.U32(glyf.Length);
            var head = new BigEndianWriter();
            head.U32(0x10000); head.U32(0x10000); head.U32(0); head.U32(0x5F0F3CF5); head.U16(0x000B); head.U16(1000);
            head.U32(0); head.U32(0); head.U32(0); head.U32(0);                // created, modified
            head.I16(xMin); head.I16(yMin); head.I16(xMax); head.I16(yMax); head.U16(0); head.U16(8); head.I16(2); head.I16(1); head.I16(0);
            var hhea = new BigEndianWriter();
            hhea.U32(0x10000); hhea.I16(800); hhea.I16(-200); hhea.I16(0); hhea.U16(advance); hhea.I16(0); hhea.I16(advance - xMax); hhea.I16(xMax);
            hhea.I16(1); hhea.I16(0); hhea.I16(0); for (int i = 0; i < 5; i++) hhea.I16(0); hhea.U16(2);
            var hmtx = new BigEndianWriter(); hmtx.U16(500); hmtx.I16(0); hmtx.U16(advance); hmtx.I16(xMin);
            var maxp = new BigEndianWriter();
            maxp.U32(0x10000); maxp.U16(2); maxp.U16(rects.Count * 4); maxp.U16(rects.Count); maxp.U16(0); maxp.U16(0); maxp.U16(2);
            for (int i = 0; i < 8; i++) maxp.U16(0);
            var os2 = new BigEndianWriter();
            os2.U16(1); os2.I16(advance); os2.U16(400); os2.U16(5); os2.U16(0);
            foreach (int v in new[] { 650, 700, 0, 140, 650, 700, 0, 480, 50, 250 }) os2.I16(v);
            os2.I16(0); for (int i = 0; i < 10; i++) os2.U8(0);
            os2.U32(7); os2.U32(0); os2.U32(0); os2.U32(0); os2.Bytes(Encoding.ASCII.GetBytes("NONE"));
            os2.U16(0x40); os2.U16(chars.Min()); os2.U16(chars.Max()); os2.I16(800); os2.I16(-200); os2.I16(0); os2.U16(800); os2.U16(200);
            os2.U32(1); os2.U32(0);
            var cmap = new BigEndianWriter();
            int segs = chars.Count + 1, search = 2, select = 0;
            while (search * 2 <= segs * 2) { search *= 2; select++; }
            cmap.U16(0); cmap.U16(1); cmap.U16(3); cmap.U16(1); cmap.U32(12);
            cmap.U16(4); cmap.U16(16 + segs * 8); cmap.U16(0); cmap.U16(segs * 2); cmap.U16(search); cmap.U16(select); cmap.U16(segs * 2 - search);
            foreach (int c in chars) cmap.U16(c); cmap.U16(0xFFFF); cmap.U16(0);
            foreach (int c in chars) cmap.U16(c); cmap.U16(0xFFFF);
            foreach (int c in chars) cmap.U16((1 - c) & 0xFFFF); cmap.U16(1);
            for (int i = 0; i < segs; i++) cmap.U16(0);
            var names = new[] { name, "Regular", name + " Regular", name, name.Replace(" ", "") + "-Regular" };
            int[] ids = { 1, 2, 3, 4, 6 };
            var nameTable = new BigEndianWriter(); var strings = new BigEndianWriter();
            nameTable.U16(0); nameTable.U16(ids.Length); nameTable.U16(6 + 12 * ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                byte[] s = Encoding.BigEndianUnicode.GetBytes(names[i]);
                nameTable.U16(3); nameTable.U16(1); nameTable.U16(0x409); nameTable.U16(ids[i]); nameTable.U16(s.Length); nameTable.U16(strings.Length);
                strings.Bytes(s);
            }
            nameTable.Bytes(strings.ToArray());
            var post = new BigEndianWriter(); post.U32(0x30000); post.U32(0); post.I16(-100); post.I16(50); for (int i = 0; i < 5; i++) post.U32(0);

            var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) {
                { "OS/2", os2.ToArray() }, { "cmap", cmap.ToArray() }, { "glyf", glyf.ToArray() }, { "head", head.ToArray() }, { "hhea", hhea.ToArray() },
                { "hmtx", hmtx.ToArray() }, { "loca", loca.ToArray() }, { "maxp", maxp.ToArray() }, { "name", nameTable.ToArray() }, { "post", post.ToArray() } };
            var font = new BigEndianWriter();
            font.U32(0x10000); font.U16(tables.Count); font.U16(128); font.U16(3); font.U16(tables.Count * 16 - 128);
            int offset = 12 + 16 * tables.Count, headAt = 0;
            foreach (var t in tables)
            {
                if (t.Key == "head") headAt = offset;
                font.Bytes(Encoding.ASCII.GetBytes(t.Key)); font.U32(Sum(t.Value)); font.U32(offset); font.U32(t.Value.Length);
                offset += (t.Value.Length + 3) & ~3;
            }
            foreach (var t in tables) { font.Bytes(t.Value); font.Pad(); }
            byte[] all = font.ToArray();
            uint adjust = 0xB1B0AFBA - Sum(all);
            for (int i = 0; i < 4; i++) all[headAt + 8 + i] = (byte)(adjust >> (24 - 8 * i));
            return all;
        }

        static uint Sum(byte[] b)
        {
            uint s = 0;
            for (int i = 0; i < b.Length; i += 4)
                s += (uint)((b[i] << 24) | ((i + 1 < b.Length ? b[i + 1] : 0) << 16) | ((i + 2 < b.Length ? b[i + 2] : 0) << 8) | (i + 3 < b.Length ? b[i + 3] : 0));
            return s;
        }

        // Big-endian bytes, as TrueType keeps them.
        class BigEndianWriter
        {
            readonly MemoryStream m = new MemoryStream();
            public int Length { get { return (int)m.Length; } }
            public void U8(int v) { m.WriteByte((byte)v); }
            public void U16(int v) { U8(v >> 8); U8(v); }
            public void I16(int v) { U16(v & 0xFFFF); }
            public void U32(long v) { U16((int)(v >> 16) & 0xFFFF); U16((int)v & 0xFFFF); }
            public void Bytes(byte[] b) { m.Write(b, 0, b.Length); }
            public void Pad() { while (m.Length % 4 != 0) U8(0); }
            public byte[] ToArray() { return m.ToArray(); }
        }
    }
}
