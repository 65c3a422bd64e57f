using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CorelAiLayout
{
    /// <summary>The external layout engine program. It prints one JSON event a line:
    /// step / log / error / result.</summary>
    static class Engine
    {
        /// <summary>The install folder (it holds assets\ and the engine).</summary>
        public static string InstallDir { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); } }

        /// <summary>The engine program: the Settings value "engine", else the one shipped in the install folder.</summary>
        public static string Exe
        {
            get { string s = Settings.Get("engine", ""); return s.Length > 0 ? s : Path.Combine(InstallDir, "engine", "layout-engine.exe"); }
        }

        /// <summary>One command-line argument, quoted the way Windows programs split them.</summary>
        public static string Quote(string arg)
        {
            arg = arg ?? "";
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            // Backslashes are doubled only where they come before a quote (or the closing quote).
            string s = Regex.Replace(arg, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            return "\"" + Regex.Replace(s, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>The last event called name, or null.</summary>
        public static object LastEvent(List<object> events, string name)
        {
            return events.LastOrDefault(e => Json.Str(e, "event") == name);
        }

        /// <summary>Runs a quick engine command and waits for it. A command that fails or runs
        /// past timeoutMs leaves no output file, which is what its callers check.</summary>
        public static void RunSync(string[] args, int timeoutMs)
        {
            try
            {
                var psi = new ProcessStartInfo(Exe, string.Join(" ", args.Select(Quote)))
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                using (var p = Process.Start(psi))
                {
                    p.OutputDataReceived += (_, __) => { };
                    p.ErrorDataReceived += (_, __) => { };
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    if (!p.WaitForExit(timeoutMs)) try { p.Kill(); } catch { }
                }
            }
            catch { }
        }

        static readonly Regex TwoX = new Regex(@"@2x(?=\.[^.\\/]*$)", RegexOptions.IgnoreCase);

        /// <summary>The cached 2x sibling of a picture: a.png -> a@2x.png.</summary>
        public static string File2x(string file)
        {
            if (TwoX.IsMatch(file)) return file;
            return Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "@2x" + Path.GetExtension(file));
        }

        /// <summary>The picture a 2x file was made from (the inverse of File2x).</summary>
        public static string BaseFile(string file) { return TwoX.Replace(file ?? "", ""); }

        /// <summary>The local upscaler: a smooth 2x resize written to File2x(src).</summary>
        public static string Upscale(string src)
        {
            string dst = File2x(src);
            using (var img = new Bitmap(new MemoryStream(File.ReadAllBytes(src))))
            using (var big = new Bitmap(img.Width * 2, img.Height * 2, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(big))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingMode = CompositingMode.SourceCopy;
                    using (var wrap = new ImageAttributes())
                    {
                        wrap.SetWrapMode(WrapMode.TileFlipXY);   // no dark seam at the edges
                        g.DrawImage(img, new Rectangle(0, 0, big.Width, big.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, wrap);
                    }
                }
                big.Save(dst, ImageFormat.Png);
            }
            return dst;
        }
    }
}
