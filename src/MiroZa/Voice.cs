/*
 * Plays short mp3 clips for named events and keeps the on/off switch and volume in the current
 * user's registry. Say picks a clip for the event from the desk language's folder and avoids
 * repeating the last pick. It then plays it through one shared MediaPlayer on the WPF dispatcher,
 * and an eight-second busy window keeps tap and start clips from talking over one another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace MiroZa
{
    static class Voice
    {
        const string Key = @"Software\RushLayoutDesk\Agent";
        /// <summary>
        /// Desk languages with their own clip folders; any other language uses en.
        /// </summary>
        static readonly string[] Langs = { "en", "ceb", "fil", "th", "es" };
        static readonly Random rnd = new Random();
        /// <summary>
        /// Index of the clip last played for each event.
        /// </summary>
        static readonly Dictionary<string, int> last = new Dictionary<string, int>();
        static MediaPlayer player;
        /// <summary>
        /// Set 8 s after a clip starts and cleared when it ends; only tap and start respect it, and
        /// other events cut in.
        /// </summary>
        static DateTime busyUntil = DateTime.MinValue;

        public static string Dir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voice"); } }
        public static bool On { get { return Get("voice", "1") == "1"; } set { Set("voice", value ? "1" : "0"); } }
        public static int Volume
        {
            // An unparsable value reads as 80 and an out-of-range one is clamped, e.g. "150" reads
            // as 100.
            get { int v; return int.TryParse(Get("voiceVol", "80"), out v) ? Math.Max(0, Math.Min(100, v)) : 80; }
            set { Set("voiceVol", Math.Max(0, Math.Min(100, value)).ToString()); if (player != null) { OnUiThread(() => player.Volume = value / 100.0); } }
        }

        /// Plays one of the clips for an event, never the same one twice in a row; only for the
        /// samantha model unless forced. Clips come from the voice folder of the desk language,
        /// and a missing folder reads from voice/en.
        public static void Say(string ev, bool force = false)
        {
            try
            {
                if (!force && (!On || App.Preview || Agent.Model != "samantha")) { return; }
                if (ev == "tap" || ev == "start") { if (DateTime.Now < busyUntil) { return; } }
                var lang = Langs.Contains(Agent.DeskLang) ? Agent.DeskLang : "en";
                var dir = Path.Combine(Dir, lang);
                if (!Directory.Exists(dir)) { dir = Path.Combine(Dir, "en"); }
                // Files are sorted by name so that an index means the same clip between calls;
                // every file whose name starts with the event name matches.
                var files = Directory.Exists(dir) ? Directory.GetFiles(dir, ev + "*.mp3").OrderBy(f => f).ToArray() : new string[0];
                if (files.Length == 0) { return; }
                int pick = rnd.Next(files.Length);
                // If the random pick repeats the last one, the next clip is taken instead,
                // wrapping to the first.
                if (files.Length > 1 && last.TryGetValue(ev, out int prev) && prev == pick) { pick = (pick + 1) % files.Length; }
                last[ev] = pick;
                var file = files[pick];
                OnUiThread(() =>
                {
                    if (player == null) { player = new MediaPlayer(); player.MediaEnded += (s, e) => busyUntil = DateTime.MinValue; }
                    player.Stop();
                    player.Open(new Uri(file));
                    player.Volume = Volume / 100.0;
                    player.Play();
                    busyUntil = DateTime.Now.AddSeconds(8);          // don't talk over a clip
                });
            }
            catch { }        // a missing sound is never worth a crash
        }

        static void OnUiThread(Action a)
        {
            var app = Application.Current;            // without an application there is nothing to play on
            if (app == null) { return; }
            // Runs at once on the dispatcher thread, otherwise queues it without waiting;
            // exceptions are swallowed either way.
            if (app.Dispatcher.CheckAccess()) { try { a(); } catch { } }
            else { app.Dispatcher.BeginInvoke((Action)(() => { try { a(); } catch { } })); }
        }
        /// <summary>
        /// A missing key, a missing value or a registry error all return the default.
        /// </summary>
        static string Get(string name, string def) { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) { var v = k == null ? null : k.GetValue(name) as string; return v ?? def; } } catch { return def; } }
        static void Set(string name, string value) { try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) { k.SetValue(name, value); } } catch { } }
    }
}
