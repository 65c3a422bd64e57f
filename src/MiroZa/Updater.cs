using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>The program's own updates: the passive background check and the --apply-update run.
    /// The feed is a small JSON manifest {version, url (the installer), notes} at the registry value
    /// updateUrl under the Agent's key, else the real one. The window hands in its handlers
    /// (MainWindow.Data.cs QuitOnUi, IsInFront, ShowUpdateButtonOnUi, ShowUpdateGateOnUi) when it is built.</summary>
    static class Updater
    {
        public const string Current = "2.0.3";          // this build
        const string Key = @"Software\RushLayoutDesk\Agent";
        // Inno Setup's switches: no windows, no questions, no reboot.
        const string SilentArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

        public class Info { public string Version = "", Url = "", Notes = ""; }

        public static bool Minimized;                    // started with Windows, in the tray
        public static Info Latest;                       // the newest version found; the header's update button opens it

        // The window's handlers: quit on the UI thread, is the window in front, show the update
        // button, show the update gate.
        public static Action Quit, ShowButton;
        public static Func<bool> InFront;
        public static Action<Info> ShowGate;

        static string Url { get { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return (k == null ? null : k.GetValue("updateUrl") as string) ?? "https://downloads.example/downloads/autolayout/latest.json"; } }

        /// <summary>The newest version on the feed, or null when this one is the newest. Throws when
        /// the feed cannot be read.</summary>
        public static Info Fetch()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            string text;
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) text = wc.DownloadString(Url);
            object m;
            try { m = Json.Parse(text); } catch { m = null; }
            var info = new Info { Version = Json.Str(m, "version"), Url = Json.Str(m, "url"), Notes = Json.Str(m, "notes") };
            Version v;
            if (!Version.TryParse(info.Version, out v) || info.Url.Length == 0) throw new Exception(Url + " is not an update feed.");
            if (v <= Version.Parse(Current)) return null;
            return Latest = info;
        }

        /// <summary>The passive check: once shortly after the start, then every six hours until a
        /// newer version turns up. In front of the user it shows the gate, else only the header's
        /// update button. Never throws and never holds up the start; a failed check is silent.</summary>
        public static void Start()
        {
            try
            {
                new Thread(() =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(30));      // the window and the changelog come first
                    while (true)
                    {
                        try
                        {
                            Info got = Fetch();
                            if (got != null)
                            {
                                Agent.Log("Update " + got.Version + " is out (this is " + Current + ").");
                                if (!Minimized && InFront != null && InFront()) { if (ShowGate != null) ShowGate(got); }
                                else if (ShowButton != null) ShowButton();
                                return;
                            }
                        }
                        catch { }
                        Thread.Sleep(TimeSpan.FromHours(6));
                    }
                }) { IsBackground = true, Name = "updates" }.Start();
            }
            catch { }
        }

        /// <summary>Update now: a temp copy of this exe with --apply-update and the path of this one,
        /// elevated (the installer writes to the install folder; a copy so the exe it replaces is
        /// not in use), then the window quits. Throws when Windows refuses the elevation (the user
        /// said no).</summary>
        public static void Install()
        {
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string copy = Path.Combine(Path.GetTempPath(), "LayoutAgent-update.exe");
            File.Copy(exe, copy, true);
            Process.Start(new ProcessStartInfo(copy, "--apply-update \"" + exe + "\"") { UseShellExecute = true, Verb = "runas" });
            if (Quit != null) Quit();
        }

        /// <summary>The --apply-update run: downloads the newest installer to a temp file and runs
        /// it silently. Its exit code; 0 when there is nothing to apply. After a good install the
        /// program starts again as the signed-in user (through Explorer, not elevated).</summary>
        public static int ApplyUpdate()
        {
            try
            {
                Info info = Fetch();
                if (info == null) return 0;
                string file = Path.Combine(Path.GetTempPath(), "LayoutAgent-" + info.Version + "-setup.exe");
                using (var wc = new WebClient()) wc.DownloadFile(info.Url, file);
                int code;
                using (var p = Process.Start(new ProcessStartInfo(file, SilentArgs) { UseShellExecute = false }))
                { p.WaitForExit(); code = p.ExitCode; }
                try { File.Delete(file); } catch { }
                Agent.Log(code == 0 ? "Updated to " + info.Version + "." : "The update to " + info.Version + " failed (installer exit code " + code + ").");
                // The program itself: the path Install passed after --apply-update, else this exe.
                string[] args = Environment.GetCommandLineArgs();
                int at = Array.IndexOf(args, "--apply-update");
                string home = at >= 0 && at + 1 < args.Length ? args[at + 1] : System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (code == 0) try { Process.Start("explorer.exe", "\"" + home + "\""); } catch { }
                return code;
            }
            catch (Exception ex)
            {
                Agent.Log("The update could not be applied: " + ex.Message);
                return 1;
            }
        }
    }
}
