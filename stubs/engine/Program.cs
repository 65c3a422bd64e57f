// Stand-in for the layout engine program (Engine.Exe, the Settings value "engine"), for the tests and
// for trying the program without the real engine and its server. It answers the four commands the
// program gives it, with the arguments Designer.cs, Designer.PlaceAndRevise.cs and Agent.cs pass, and prints one
// JSON event a line: {event:"step",state:"start",label}, {event:"log",msg}, {event:"error",msg},
// {event:"result",files:{role:path},changed}. Every picture is computed from its input:
//   run        cuts the mockup into one picture per piece at the piece's size from shapes.json
//              (run<n>_<part>.png, <role>.png, texts.json, layers.json with --layered)
//   vector     an SVG of the picture (colour runs of a coarse grid)
//   edit       changes the picture as far as the prompt names a colour, lighter or darker
//   logo-clean makes the logo's plain background (the corner colour) transparent
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Program
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly string[] Valued = { "--mockup", "--out", "--env", "--garment", "--layout", "--shapes", "--layer-parts", "--notes",
        "--keep-design", "--keep-layers", "--in", "--prompt", "--mode" };
    static readonly Dictionary<string, string> opt = new Dictionary<string, string>();
    static readonly HashSet<string> flags = new HashSet<string>();

    static int Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        try
        {
            for (int i = 1; i < args.Length; i++)
                if (Valued.Contains(args[i]) && i + 1 < args.Length) opt[args[i]] = args[++i];
                else flags.Add(args[i]);
            switch (args.Length > 0 ? args[0] : "")
            {
                case "run": Run(); break;
                case "vector": Vector(); break;
                case "edit": Edit(); break;
                case "logo-clean": LogoClean(); break;
                default: throw new Exception("unknown command \"" + (args.Length > 0 ? args[0] : "") + "\" (run, vector, edit, logo-clean)");
            }
            return 0;
        }
        catch (Exception e) { Say("error", "msg", e.Message); return 1; }
    }

    static void Say(string ev, params object[] kv)
    {
        var d = new Dictionary<string, object> { { "event", ev } };
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        Console.WriteLine(Js.Serialize(d));
    }
    static void Step(string label) { Say("step", "state", "start", "label", label); }
    static void Log(string msg) { Say("log", "msg", msg); }
    static string Opt(string name) { string v; return opt.TryGetValue(name, out v) ? v : ""; }
    static string Need(string name) { string v = Opt(name); if (v.Length == 0) throw new Exception(name + " is missing"); return v; }
    static string In(string name) { string f = Need(name); if (!File.Exists(f)) throw new Exception("no such file: " + f); return f; }

    // ------------------------------------------------------------------ run
    static void Run()
    {
        string mockup = In("--mockup"), outDir = Need("--out"), notes = Opt("--notes"), garment = Opt("--garment"), layerParts = Opt("--layer-parts");
        var shapes = (Dictionary<string, object>)Js.DeserializeObject(File.ReadAllText(In("--shapes")));
        bool blank = flags.Contains("--blank"), layered = flags.Contains("--layered") && !blank, resume = flags.Contains("--resume");
        string keep = "," + Opt("--keep-design") + ",";
        string team = NoteValue(notes, "Team name"), name = NoteValue(notes, "Player name"), number = NoteValue(notes, "Number");
        Directory.CreateDirectory(outDir);
        string marker = Path.Combine(outDir, "unfinished.txt");
        File.WriteAllText(marker, "run started " + DateTime.Now.ToString("s"));   // left behind when a run dies: --resume next time
        var parts = new[] {
            new { Id = "front_back", File = "run1_front_back.png", A = "front", B = "back", Off = flags.Contains("--no-body"), Label = "front & back" },
            new { Id = "sleeves", File = garment == "warmer" ? "run2_long_sleeves.png" : "run2_sleeves.png", A = "left_sleeve", B = "right_sleeve", Off = flags.Contains("--no-sleeves"), Label = "sleeves" },
            new { Id = "legs", File = "run1_legs.png", A = "left_leg", B = "right_leg", Off = false, Label = "shorts" } };
        var files = new Dictionary<string, object>();
        var texts = new Dictionary<string, object>();
        var layers = new Dictionary<string, object>();
        Step("Reading the mockup");
        using (var mock = Load(mockup))
            foreach (var part in parts)
            {
                if (part.Off || !shapes.ContainsKey(part.A) || !shapes.ContainsKey(part.B)) continue;
                int wa = Size(shapes[part.A], "w"), ha = Size(shapes[part.A], "h"), wb = Size(shapes[part.B], "w"), hb = Size(shapes[part.B], "h");
                string runFile = Path.Combine(outDir, part.File);
                Bitmap run;
                if ((resume || keep.Contains("," + part.Id + ",")) && File.Exists(runFile))
                {
                    Log("kept the " + part.Label + " design of the last run");
                    using (var old = Load(runFile)) run = Resize(old, wa + wb, Math.Max(ha, hb));
                }
                else
                {
                    Step("Designing the " + part.Label);
                    run = Resize(mock, wa + wb, Math.Max(ha, hb));
                    if (blank) { var b = Blank(run); run.Dispose(); run = b; }
                    run.Save(runFile, ImageFormat.Png);
                }
                using (run)
                    foreach (var p in new[] { new { Role = part.A, X = 0, W = wa, H = ha }, new { Role = part.B, X = wa, W = wb, H = hb } })
                        using (var piece = run.Clone(new Rectangle(p.X, 0, p.W, p.H), PixelFormat.Format32bppArgb))
                        {
                            string file = Path.Combine(outDir, p.Role + ".png");
                            piece.Save(file, ImageFormat.Png);
                            files[p.Role] = file;
                            if (blank) continue;
                            string ink = Ink(piece);
                            bool layeredHere = layered && (layerParts == "all" || (layerParts == "sleeves" ? part.Id == "sleeves" : layerParts == "lower" ? part.Id == "legs" : part.Id == "front_back"));
                            var list = new List<object>();
                            Action<string, string, double, double, double, double> add = (kind, text, cx, cy, h, maxw) =>
                            {
                                if (text.Length > 0) list.Add(new Dictionary<string, object> { { "kind", kind }, { "text", text }, { "color", ink },
                                    { "fonts", new[] { "Impact", "Arial Black" } }, { "cx", cx }, { "cy", cy }, { "h", h }, { "maxw", maxw } });
                            };
                            // A layered front carries the team name as art (below); a flat one as text.
                            if (p.Role == "front" && !layeredHere) add("team", team, .5, .3, .07, .7);
                            if (p.Role == "back") { add("name", name, .5, .17, .06, .6); add("number", number, .5, .42, .25, .5); }
                            texts[p.Role] = list;
                            if (!layeredHere) continue;
                            string bg = Path.Combine(outDir, p.Role + "_bg.png");
                            using (var b = Blank(piece)) b.Save(bg, ImageFormat.Png);
                            var art = new List<object>();
                            if (p.Role == "front" && team.Length > 0)
                            {
                                string af = Path.Combine(outDir, "front_art1.png");
                                using (var t = Lettering(team, (int)(p.W * .6), (int)(p.H * .12), ink)) t.Save(af, ImageFormat.Png);
                                art.Add(new Dictionary<string, object> { { "file", af }, { "name", "team name text" }, { "x", .2 }, { "y", .24 }, { "w", .6 }, { "h", .12 } });
                            }
                            layers[p.Role] = new Dictionary<string, object> { { "background", bg }, { "art", art } };
                        }
            }
        if (files.Count == 0) throw new Exception("shapes.json names no pieces to design (FRONT/BACK, sleeves or legs)");
        File.WriteAllText(Path.Combine(outDir, "texts.json"), Js.Serialize(texts));
        if (layered) File.WriteAllText(Path.Combine(outDir, "layers.json"), Js.Serialize(layers));
        File.Delete(marker);
        Say("result", "files", files);
    }

    static int Size(object o, string key) { return Math.Max(1, Convert.ToInt32(((Dictionary<string, object>)o)[key], CultureInfo.InvariantCulture)); }
    static string NoteValue(string notes, string label)
    {
        var m = Regex.Match(notes ?? "", @"\b" + label + @":\s*([^;]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    // The background alone: every detail finer than a sixteenth of the picture smoothed away.
    static Bitmap Blank(Bitmap src)
    {
        using (var small = Resize(src, Math.Max(1, src.Width / 16), Math.Max(1, src.Height / 16))) return Resize(small, src.Width, src.Height);
    }

    // Dark ink on a light piece, white on a dark one.
    static string Ink(Bitmap b)
    {
        var px = Pixels(b);
        double lum = px.Average(c => 0.299 * ((c >> 16) & 255) + 0.587 * ((c >> 8) & 255) + 0.114 * (c & 255));
        return lum > 140 ? "#1A1A1A" : "#FFFFFF";
    }

    static Bitmap Lettering(string text, int w, int h, string color)
    {
        var b = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(b))
        using (var f = new Font(FontFamily.GenericSansSerif, Math.Max(1, h * .7f), FontStyle.Bold, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(ColorTranslator.FromHtml(color)))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(text, f, brush, new RectangleF(0, 0, b.Width, b.Height), sf);
        }
        return b;
    }

    // ------------------------------------------------------------------ vector
    static void Vector()
    {
        string src = In("--in"), svg = Need("--out");
        bool simple = Opt("--mode") == "simple";
        Step("Vectorizing");
        var sb = new StringBuilder();
        Func<double, string> n = v => v.ToString("0.##", CultureInfo.InvariantCulture);
        using (var img = Load(src))
        {
            double s = Math.Min(1.0, (simple ? 48 : 96) / (double)Math.Max(img.Width, img.Height));
            int gw = Math.Max(1, (int)Math.Round(img.Width * s)), gh = Math.Max(1, (int)Math.Round(img.Height * s)), levels = simple ? 3 : 6;
            int[] px;
            using (var small = Resize(img, gw, gh)) px = Pixels(small);
            double cw = img.Width / (double)gw, ch = img.Height / (double)gh;
            Func<int, int, int> q = (c, sh) => (int)Math.Round(((c >> sh) & 255) * (levels - 1) / 255.0) * 255 / (levels - 1);
            // A cell's colour on the coarse palette; "" for a transparent one.
            Func<int, string> fill = c => ((c >> 24) & 255) < 128 ? "" : string.Format("#{0:X2}{1:X2}{2:X2}", q(c, 16), q(c, 8), q(c, 0));
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + img.Width + "\" height=\"" + img.Height + "\" viewBox=\"0 0 " + img.Width + " " + img.Height + "\">\n");
            for (int y = 0; y < gh; y++)
                for (int x = 0, run; x < gw; x += run)
                {
                    string f = fill(px[y * gw + x]);
                    for (run = 1; x + run < gw && fill(px[y * gw + x + run]) == f; run++) { }
                    if (f.Length > 0)
                        sb.Append("<rect x=\"" + n(x * cw) + "\" y=\"" + n(y * ch) + "\" width=\"" + n(run * cw + .5) + "\" height=\"" + n(ch + .5) + "\" fill=\"" + f + "\"/>\n");
                }
            sb.Append("</svg>\n");
        }
        File.WriteAllText(svg, sb.ToString());
        Say("result", "files", new Dictionary<string, object> { { "svg", svg } });
    }

    // ------------------------------------------------------------------ edit
    static readonly Dictionary<string, Color> Colours = new Dictionary<string, Color> {
        { "red", Color.Red }, { "blue", Color.Blue }, { "green", Color.Green }, { "yellow", Color.Yellow }, { "orange", Color.Orange },
        { "purple", Color.Purple }, { "pink", Color.HotPink }, { "black", Color.Black }, { "white", Color.White }, { "gray", Color.Gray }, { "grey", Color.Gray } };

    static void Edit()
    {
        string src = In("--in"), dst = Need("--out"), prompt = Opt("--prompt").ToLowerInvariant();
        Step("Editing the picture");
        var tint = Colours.Where(kv => Regex.IsMatch(prompt, @"\b" + kv.Key + @"\b")).Select(kv => (Color?)kv.Value).FirstOrDefault();
        int shift = Regex.IsMatch(prompt, @"\b(brighter|lighter)\b") ? 50 : Regex.IsMatch(prompt, @"\bdarker\b") ? -50 : 0;
        int changed = 0, total;
        using (var img = Load(src))
        {
            var px = Pixels(img);
            total = px.Length;
            for (int i = 0; i < px.Length; i++)
            {
                int c = px[i], a = (c >> 24) & 255;
                if (a == 0) continue;
                int[] ch = { (c >> 16) & 255, (c >> 8) & 255, c & 255 };
                int[] to = tint == null ? null : new int[] { tint.Value.R, tint.Value.G, tint.Value.B };
                for (int k = 0; k < 3; k++)
                    ch[k] = Math.Max(0, Math.Min(255, (to == null ? ch[k] : (int)(ch[k] + (to[k] - ch[k]) * .45)) + shift));
                int nc = (a << 24) | (ch[0] << 16) | (ch[1] << 8) | ch[2];
                if (nc != c) { changed++; px[i] = nc; }
            }
            using (var o = FromPixels(px, img.Width, img.Height)) o.Save(dst, ImageFormat.Png);
        }
        if (changed == 0) Log("the prompt names nothing this engine can change (a colour, lighter or darker)");
        Say("result", "files", new Dictionary<string, object> { { "image", dst } }, "changed", Math.Round(changed / (double)Math.Max(1, total), 4));
    }

    // ------------------------------------------------------------------ logo-clean
    static void LogoClean()
    {
        string src = In("--in"), dst = Need("--out");
        using (var img = Load(src))
        {
            int w = img.Width, h = img.Height, cleared = 0;
            var px = Pixels(img);
            int corner = px[0];
            Func<int, bool> plain = c => (((c >> 24) & 255) < 16 && ((corner >> 24) & 255) < 16)
                || Math.Abs(((c >> 16) & 255) - ((corner >> 16) & 255)) + Math.Abs(((c >> 8) & 255) - ((corner >> 8) & 255)) + Math.Abs((c & 255) - (corner & 255)) <= 60;
            // Flood from the border: only the background joined to the edge goes, not the same
            // colour inside the logo.
            var seen = new bool[px.Length];
            var todo = new Queue<int>();
            for (int x = 0; x < w; x++) { todo.Enqueue(x); todo.Enqueue((h - 1) * w + x); }
            for (int y = 0; y < h; y++) { todo.Enqueue(y * w); todo.Enqueue(y * w + w - 1); }
            while (todo.Count > 0)
            {
                int i = todo.Dequeue();
                if (seen[i] || !plain(px[i])) continue;
                seen[i] = true; px[i] = 0; cleared++;
                int x = i % w;
                if (x > 0) todo.Enqueue(i - 1);
                if (x < w - 1) todo.Enqueue(i + 1);
                if (i >= w) todo.Enqueue(i - w);
                if (i < px.Length - w) todo.Enqueue(i + w);
            }
            using (var o = FromPixels(px, w, h)) o.Save(dst, ImageFormat.Png);
            Log("logo background: " + Math.Round(100.0 * cleared / px.Length) + "% made transparent");
        }
        Say("result", "files", new Dictionary<string, object> { { "logo", dst } });
    }

    // ------------------------------------------------------------------ pictures
    static Bitmap Load(string file)
    {
        using (var s = new MemoryStream(File.ReadAllBytes(file)))
        using (var b = new Bitmap(s))
            return Resize(b, b.Width, b.Height);
    }

    static Bitmap Resize(Image src, int w, int h)
    {
        var b = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(b))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.CompositingMode = CompositingMode.SourceCopy;
            using (var wrap = new ImageAttributes())
            {
                wrap.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(src, new Rectangle(0, 0, b.Width, b.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, wrap);
            }
        }
        return b;
    }

    static int[] Pixels(Bitmap b)
    {
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new int[b.Width * b.Height];
        Marshal.Copy(d.Scan0, px, 0, px.Length);
        b.UnlockBits(d);
        return px;
    }

    static Bitmap FromPixels(int[] px, int w, int h)
    {
        var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(px, 0, d.Scan0, px.Length);
        b.UnlockBits(d);
        return b;
    }
}
