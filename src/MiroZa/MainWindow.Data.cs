/*
 * Window-side glue and static tables for the main window. When the window is closed it hides to
 * the tray unless a real quit is under way, and several wrappers marshal account sync, quitting,
 * update prompts and a visibility check onto the dispatcher thread. A one-shot timer shows the
 * changelog once per version. Interop structs mirror native layouts for shell file info and window
 * accent effects. Read-only arrays hold garment, language, reaction, tier and download-option
 * data, and dictionaries cache images across windows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using WForms = System.Windows.Forms; // tray icon

namespace MiroZa {
    partial class MainWindow : Window {
        /// <summary>
        /// When quitting is set, the event is left uncancelled so the close goes through. In
        /// preview mode the tray icon is hidden before shutting down, so a close really exits.
        /// Otherwise the close is cancelled and the window hides, with a 3000 ms balloon tip.
        /// </summary>
        void HideOnClose(object s, System.ComponentModel.CancelEventArgs e) {
            // the X button hides to the tray; quit truly from the tray menu
            if (quitting) return;
            if (App.Preview) {
                tray.Visible = false;
                Application.Current.Shutdown();
                return;
            }
            e.Cancel = true;
            Hide();
            tray.ShowBalloonTip(3000, App.AppTitle, "Still running in the tray. Right-click the icon to quit.", WForms.ToolTipIcon.Info);
        }

        /// <summary>
        /// Each activation of the window triggers a fresh account sync.
        /// </summary>
        void SyncOnActivated(object sender, EventArgs e) { SyncAccount(); }

        /// <summary>
        /// BeginInvoke only queues the work, so these wrappers can be called from background
        /// threads without waiting for the UI.
        /// </summary>
        void SyncAccountOnUi() { Dispatcher.BeginInvoke(new Action(SyncAccount)); } // resync the account on the UI thread
        void QuitOnUi() { Dispatcher.BeginInvoke(new Action(Quit)); } // quit on the UI thread
        // is this window in front of the user: visible and not minimized
        bool IsInFront() { try { return Dispatcher.Invoke(new Func<bool>(delegate { return IsVisible && WindowState != WindowState.Minimized; })); } catch { return false; } }

        void ShowUpdateButtonOnUi() { Dispatcher.BeginInvoke(new Action(ShowUpdateButton)); } // an update came in, background check
        void ShowUpdateGateOnUi(Updater.Info info) { Dispatcher.BeginInvoke(new Action(delegate { ShowUpdateGate(info, true); })); }
        void ShowWhatsNewOnce() { // the changelog pops once per new version
            // A one-shot 1.5 s delay. The conditions are checked at tick time, so a gate opened or
            // a hidden window in the meantime suppresses the changelog, and it shows only while
            // the seen version differs from the current one.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            t.Tick += delegate {
                t.Stop();
                if (!gateOpen && IsVisible && Agent.SeenVersion != Updater.Current) ShowWhatsNew();
            };
            t.Start();
        }

        /// <summary>
        /// Mirrors the Win32 SHFILEINFO layout in Unicode; the fixed string sizes are MAX_PATH
        /// (260) and 80 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEINFO {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct AccentPolicy {
            public AccentState State;
            public int Flags;
            public uint GradientColor; // ABGR
            public int AnimationId;
        }

        /// <summary>
        /// Wrapper passed to the window composition call: Data points at an unmanaged buffer, such
        /// as an AccentPolicy, and SizeOfData gives its byte size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinCompAttrData {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        enum AccentState {
            ACCENT_DISABLED = 0,
            ACCENT_ENABLE_BLURBEHIND = 3,
            ACCENT_ENABLE_ACRYLICBLURBEHIND = 4
        }

        /// <summary>
        /// Each row pairs a display label with a second string.
        /// </summary>
        static readonly string[][] PatternNames = new[] {
            new[] { "Basketball - Upper (jersey)", "upper-jersey" },
            new[] { "Basketball - Lower (shorts)", "shorts" },
            new[] { "Basketball - Upper & Lower (set)", "upper and lower" },
            new[] { "Polo", "polo" },
            new[] { "T-Shirt", "tshirt" },
            new[] { "Warmer", "warmer" }
        };

        static readonly Tier[] Tiers = new[] {
            new Tier { Id = "ai-designer-layers", Name = "Convert to Layers", PerLayer = 3, Badge = "FAST SERVER", Blurb = "Standard resolution - enough for web mockups." }
        };

        static readonly string[][] LangNames = Lang.Names;

        /// <summary>
        /// Column order per row: key, English name, English subtitle, hex accent colour, then
        /// Spanish name and subtitle, then Thai name and subtitle.
        /// </summary>
        static readonly string[][] DeskGarments = new[] {
            new[] { "BALL", "Basketball Jersey", "Upper / Lower / Set", "#FFD60A", "Jersey de básquet", "Arriba / Abajo / Set", "เสื้อบาสเกตบอล", "เสื้อ / กางเกง / ชุด" },
            new[] { "Polo", "Polo", "Team or office", "#7DD3FC", "Polo", "Equipo u oficina", "เสื้อโปโล", "ทีมหรือออฟฟิศ" },
            new[] { "T-Shirt", "T-Shirt", "Full sublimation", "#FCA5A5", "Camiseta", "Sublimación completa", "เสื้อยืด", "พิมพ์ซับลิเมชั่นทั้งตัว" },
            new[] { "Warmer", "Warmer", "Jacket / hoodie", "#86EFAC", "Chaqueta", "Chaqueta / sudadera", "เสื้อวอร์ม", "แจ็กเก็ต / ฮู้ด" },
            new[] { "OTHER", "Other", "Tell us!", "#FFFFFF", "Otro", "¡Cuéntanos!", "อื่น ๆ", "บอกเราได้เลย!" }
        };
        /// <summary>
        /// Per row: short label, full English name, Spanish label, Thai label.
        /// </summary>
        static readonly string[][] DeskBallParts = new[] {
            new[] { "Upper (jersey)", "Basketball Jersey (Upper)", "Arriba (jersey)", "เสื้อ (ตัวบน)" },
            new[] { "Lower (shorts)", "Basketball Shorts (Lower)", "Abajo (short)", "กางเกง (ตัวล่าง)" },
            new[] { "Upper & Lower (set)", "Basketball Set (Upper & Lower)", "Arriba y abajo (set)", "ทั้งชุด (บน + ล่าง)" }
        };
        class DeskStep {
            public int Chat, Logos, Details;
            public Action Ask;
        }

        /// <summary>
        /// Each entry pairs a regex alternation (English, Spanish and Thai phrases and emoji) with
        /// an integer. Entries anchor "hi" and "hola" with ^, and the last one matches any literal
        /// question mark.
        /// </summary>
        static readonly object[][] Reactions = new[] {
            new object[] {"sorry|not a picture|went wrong|could not|can't|failed|❌|lo siento|no pude|salió mal|ขอโทษ|ไม่สำเร็จ|ผิดพลาด", 4},
            new object[] {"thank|salamat|🙏|gracias|ขอบคุณ", 8},
            new object[] {"approved|accepted|in line|sent ✅|aprobado|en fila|อนุมัติ|เข้าคิว", 1},
            new object[] {"^hi\\b|welcome|^hola|bienvenid|สวัสดี|ยินดีต้อนรับ", 0},
            new object[] {"nice design|is ready|🎨|está lista|qué buen|พร้อมแล้ว|สวยมาก", 3},
            new object[] {"noted|got it|👍|✅|anotado|entendido|รับทราบ|ได้เลย", 9},
            new object[] {"please|paste|upload|drop|por favor|pega|sube|กรุณา|วาง|อัปโหลด", 10},
            new object[] {"\\?", 6}
        };

        static readonly Dictionary<int, ImageSource> faces = new Dictionary<int, ImageSource>();
        /// <summary>
        /// Matches a digit run that may hold commas, dots or spaces, then "CR" at a word boundary.
        /// "1,250 CR" and "13CR" both match.
        /// </summary>
        static readonly Regex CreditRx = new Regex(@"\d[\d,. ]*CR\b");

        static readonly Brush ChoiceIdle = Ui.Gloss("#34343E", "#1D1D23");
        static readonly Brush ChoicePicked = Ui.Gloss("#34D27A", "#15964A");

        static readonly Dictionary<string, ImageSource> programIcons = new Dictionary<string, ImageSource>();
        static readonly string[] ImageExts = new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };

        /// <summary>
        /// Alternates a group heading string with that group's array of options, so items at even
        /// indexes are headings and odd ones are Dl arrays.
        /// </summary>
        static readonly object[] DlGroups = new object[] {
            "SUBLIMATION UPSCALES", new[] {
                new Dl { Label = "Upscale 4K", Sub = "sharper print", Cr = 13, Badge = "13 CR", ToolId = "result-upscale-4k-vli2-download", Provider = "freepik", Model = "nano-banana-pro-4k" },
                new Dl { Label = "Print Clean", Sub = "solid colors", Cr = 13, Badge = "13 CR", ToolId = "result-print-clean-nano-banana-4k" },
                new Dl { Label = "Vector AI", Sub = "editable svg", Cr = 10, Badge = "10 CR", ToolId = "result-recraft-v4-1-pro-auto-vectorize" },
                new Dl { Label = "Upscaylyx", Sub = "DG esrgan · pay per sec", Cr = 1, Badge = "~1 CR", Kind = "esrgan" }
            },
            "AI IMAGE UPSCALE", new[] {
                new Dl { Label = "HDR High", Sub = "punchy contrast", Cr = 15, Badge = "15 CR", ToolId = "result-hdr-high-download-menu" },
                new Dl { Label = "High Fidelity V3", Sub = "max detail · auto price", Cr = 0, Badge = "AUTO", ToolId = "hifi-v3-upscaler" }
            },
            "REGULAR DOWNLOAD", new[] {
                new Dl { Label = "Export", Sub = "PNG · default format", Cr = 0, Badge = "FREE", Kind = "png" },
                new Dl { Label = "Export as JPEG", Sub = "flatten bg", Cr = 0, Badge = "FREE", Kind = "jpeg" }
            }
        };
        /// <summary>
        /// Kind defaults to "ai" unless an entry sets another, and Provider and Model default to
        /// empty strings.
        /// </summary>
        class Dl { public string Label, Sub, Badge, ToolId, Provider = "", Model = "", Kind = "ai"; public int Cr; }

        /// <summary>
        /// Hold rounds 17 times PerLayer up to a whole number. For PerLayer 3 that gives ceil(51) =
        /// 51, and 2.5 would give ceil(42.5) = 43.
        /// </summary>
        class Tier { public string Id, Name, Blurb, Badge; public double PerLayer; public int Hold { get { return (int)Math.Ceiling(17 * PerLayer); } } }
    }
}
