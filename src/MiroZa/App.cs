/*
 * Starts the agent process and supplies its shop identity and visual theme. Main first handles an
 * update-apply switch, then a preview flag, then a named mutex so only one copy per mode keeps
 * running. After that it builds the main window, starts the updater and runs the WPF loop until an
 * explicit shutdown. Shop name and tagline come from a per-user registry key written by SetShop,
 * with fallbacks when a value is absent or blank. Ui holds the palette, gradient and shadow
 * builders, a font loader that prefers bundled font files, and Apply, which writes brush resources
 * onto a root element after the shared styles.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using CorelAiLayout;

namespace MiroZa
{
    static class App
    {
        // Per-shop identity from the registry; overrides the defaults below. Registry: HKCU\Software\RushLayoutDesk\Agent
        const string ShopKey = @"Software\RushLayoutDesk\Agent";
        public const string DefaultShopName = "YOUR SHOP NAME";
        public static string ShopName
        {
            // ShopReg trims, so a value that is empty or only whitespace also falls back to the
            // placeholder name.
            get { string v = ShopReg("shopName"); return v.Length > 0 ? v : DefaultShopName; }
        }
        public static string AppTitle { get { return ShopName + " Layout Agent"; } }   // window / MessageBox titles
        public static string ShopTagline
        {
            get { string v = ShopReg("shopTagline"); return v.Length > 0 ? v : "Layout"; }
        }
        // Optional shop logo — shop-logo.png in the agent's folder (Agent.Root).
        public static string ShopLogo { get { return Path.Combine(Agent.Root, "shop-logo.png"); } }

        /// <summary>
        /// A missing key, a missing value or any exception all come back as "", so callers only
        /// need to test Length.
        /// </summary>
        static string ShopReg(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ShopKey))
                {
                    // The "as string" cast means a value stored as a number or binary reads as
                    // absent rather than failing.
                    string v = k == null ? null : k.GetValue(name) as string; return (v ?? "").Trim();
                }
            }
            catch { return ""; }
        }
        /// <summary>
        /// CreateSubKey opens the key or creates it. Null arguments are stored as empty strings,
        /// which the getters then treat as unset.
        /// </summary>
        public static void SetShop(string name, string tagline)   // first-run / settings
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ShopKey))
            {
                k.SetValue("shopName", (name ?? "").Trim());
                k.SetValue("shopTagline", (tagline ?? "").Trim());
            }
        }

        /// <summary>
        /// Held in a static field for the whole run, so the named mutex stays owned while the
        /// window is up.
        /// </summary>
        static System.Threading.Mutex single;
        public static bool Preview;                // UI preview mode — no agent/CorelDRAW activity

        [STAThread]
        static int Main(string[] args)
        {
            // This returns the updater's exit code before the mutex is taken, so an update run
            // never trips the single-instance check.
            if (args.Contains("--apply-update")) return Updater.ApplyUpdate();
            Preview = args.Contains("--ui-preview");
            // SINGLE INSTANCE: a second copy (e.g. the boot autostart while the window is
            // open) must NOT create a tray icon — it just tells you it's running and exits.
            bool created;
            // Preview uses its own mutex name, so a preview copy can run alongside the normal
            // agent but not alongside another preview.
            single = new System.Threading.Mutex(true, Preview ? "RUSHDESK.Agent.Preview" : "RUSHDESK.Agent", out created);
            if (!created)
            {
                MessageBox.Show(AppTitle + " is already running (look for its icon in the tray).", AppTitle);
                return 0;
            }
            // With OnExplicitShutdown, closing or hiding windows does not end the process; only an
            // explicit Shutdown call stops app.Run.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            new MainWindow(args.Contains("--minimized"));
            Updater.Minimized = args.Contains("--minimized");
            if (!Preview) Updater.Start();         // passive auto-update
            app.Run();
            // Keeps the mutex referenced until the message loop returns, so a second launch keeps
            // finding it owned.
            GC.KeepAlive(single);
            return 0;
        }
    }

    // Rush Layout DESK theme: glossy blue, themed skin + custom font.
    static class Ui
    {
        public static readonly Color Bg   = Theme.Hex("#08080A");
        public static readonly Color Card = Theme.Hex("#16161B");
        public static readonly Color Card2= Theme.Hex("#1E1E25");
        public static readonly Color Line = Theme.Hex("#1C3A5E");
        public static readonly Color Field= Theme.Hex("#0E0E12");
        public static readonly Color Txt  = Theme.Hex("#F4F4F7");
        public static readonly Color Dim  = Theme.Hex("#9C9CA8");
        public static readonly Color Blue = Theme.Hex("#2F8CFF");
        public static readonly Color Cyan = Theme.Hex("#5FD0FF");
        public static readonly Color DeepBlue = Theme.Hex("#1B5FD9");
        public static readonly Color Ok   = Theme.Hex("#22C55E");
        public static readonly Color Warn = Theme.Hex("#F59E0B");
        public static readonly Color Bad  = Theme.Hex("#F43F5E");
        public static readonly Color Paper = Theme.Hex("#0B0B0E");
        public static readonly FontFamily Heading = new FontFamily("Segoe UI Black, Segoe UI");
        public static readonly FontFamily Comic = FontFrom("Comic Neue", "Comic Sans MS");

        public static Brush Grad(Color a, Color b) { return new LinearGradientBrush(a, b, 0); }
        // Rush Layout DESK — polished "glossy gel" panel: vivid top sheen, crisp mid-split, saturated base.
        public static Brush Gloss(string top, string bottom)
        {
            Color t = Theme.Hex(top), b = Theme.Hex(bottom);
            LinearGradientBrush g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // Each channel of the top colour is lifted by 26 and capped at 255 to make the sheen.
            // For example, #2F8CFF becomes #49A6FF.
            g.GradientStops.Add(new GradientStop(Color.FromRgb((byte)Math.Min(255, t.R + 26), (byte)Math.Min(255, t.G + 26), (byte)Math.Min(255, t.B + 26)), 0.0));
            // The stops at 0.48 and 0.52 are close together, which gives a near-hard split between
            // the top and bottom colours.
            g.GradientStops.Add(new GradientStop(t, 0.48)); g.GradientStops.Add(new GradientStop(b, 0.52)); g.GradientStops.Add(new GradientStop(b, 1.0));
            return g;
        }
        public static DropShadowEffect Glow(Color c, double blur = 18, double opacity = 0.75)
        { return new DropShadowEffect { Color = c, ShadowDepth = 0, BlurRadius = blur, Opacity = opacity }; }

        // Tinted-glass panel: the gel's top→bottom gradient, translucent.
        public static Brush GlassGloss(string top, string bottom, byte alpha)
        {
            Color t = Theme.Hex(top), b = Theme.Hex(bottom);
            LinearGradientBrush g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // This uses the same lifted sheen as Gloss, made translucent with the given alpha.
            g.GradientStops.Add(new GradientStop(Alpha(Color.FromRgb((byte)Math.Min(255, t.R + 26), (byte)Math.Min(255, t.G + 26), (byte)Math.Min(255, t.B + 26)), alpha), 0.0));
            g.GradientStops.Add(new GradientStop(Alpha(t, alpha), 0.5));
            // The bottom is ten steps more opaque, capped so that an alpha of 250 gives 255
            // instead of wrapping past the byte range.
            g.GradientStops.Add(new GradientStop(Alpha(b, (byte)Math.Min(255, alpha + 10)), 1.0));
            return g;
        }
        public static Color Alpha(Color c, byte a) { return Color.FromArgb(a, c.R, c.G, c.B); }
        /// <summary>
        /// Offset and blur scale with depth, and Direction 270 puts the shadow straight below. The
        /// default depth of 5 gives an offset of 2 and a blur of 17.5.
        /// </summary>
        public static DropShadowEffect Ink(double depth = 5)
        { return new DropShadowEffect { Color = Colors.Black, ShadowDepth = depth * 0.4, Direction = 270, BlurRadius = depth * 3.5, Opacity = 0.28 }; }
        /// <summary>
        /// Both dot and step are ignored; only the background colour is used.
        /// </summary>
        public static Brush Dots(Color bg, Color dot, double step = 14)   // retired (legacy dot-grid); flat fill
        { return new SolidColorBrush(bg); }

        // Fonts are read from the shipped assets/fonts folder; falls back to the
        // system Comic Sans if missing. No install.
        static FontFamily FontFrom(string name, string fallback)
        {
            try
            {
                string dir = Path.Combine(Engine.InstallDir, "assets", "fonts");
                // The folder must hold at least one .ttf file, otherwise the system fallback is
                // used.
                if (Directory.Exists(dir) && Directory.GetFiles(dir, "*.ttf").Length > 0)
                    return new FontFamily(new Uri(dir.TrimEnd('\\') + "\\"), "./#" + name + ", " + fallback);
            }
            catch { }
            // Reached when the folder is absent, holds no fonts, or any step above throws.
            return new FontFamily(fallback);
        }
        // Stamp the resource keys the shared style factory reads
        public static void Apply(FrameworkElement root)
        {
            // The keys below are written last, so they replace any same-named entries the two
            // earlier calls put into root.Resources.
            Styles.Apply(root);
            Theme.Apply(root);
            ResourceDictionary r = root.Resources;
            r["B.Win"]=Theme.B(Bg); r["B.Panel"]=Theme.B(Card2); r["B.Border"]=Theme.B(Line);
            r["B.Text"]=Theme.B(Txt); r["B.Muted"]=Theme.B(Dim); r["B.Accent"]=Theme.B(Blue);
            r["B.Input"]=Theme.B(Field); r["B.InputFg"]=Theme.B(Txt); r["B.AccentFg"]=Theme.B(Colors.White);
            // The hover shade is a fixed colour outside the palette fields above.
            r["B.Hover"]=Theme.B(Theme.Hex("#3A3A45"));
        }
    }
}
