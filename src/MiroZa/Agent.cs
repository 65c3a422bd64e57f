/*
 * Runs a background order desk. It takes jersey design orders from four sources: Telegram chats,
 * phone orders relayed by an account server, web orders from a sales server, and the desktop
 * window. Each order becomes a Job folder, and all design work goes through one single-threaded
 * queue. Three poll threads call into shared state: the jobs dictionary, the queued and dropped
 * sets, and the webHandled event keys, each locked on itself. Start must run before the pollers
 * and Decide can work, since it builds the Telegram client, loads jobs and starts the designer
 * thread. Settings are strings under one HKCU registry key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>
    /// The background engine: polls Telegram for new orders, runs sales chats,
    /// the spot guide, designs (CorelDRAW or Photoshop) and sends owner decisions.
    /// No UI - the edge bubbles drive it through the events below.
    /// </summary>
    internal static class Agent
    {
        /// <summary>
        /// Every setting below is read and written as a string value under this HKCU subkey; Reg
        /// returns the default whenever the key or the value is missing.
        /// </summary>
        private const string Key = "Software\\RushLayoutDesk\\Agent";
        /// <summary>
        /// The phone poller sleeps this long between requests, so a new phone order is picked up
        /// within roughly one interval plus the request time; WebPollMs does the same for web
        /// orders.
        /// </summary>
        private const int RushPollMs = 5000;
        private const int WebPollMs = 5000;

        /// <summary>
        /// Raised with each timestamped line after it has been appended to agent.log, on whatever
        /// thread did the logging, so handlers must marshal to the UI themselves.
        /// </summary>
        public static event Action<string> LogLine;
        public static event Action Changed;          // running state changed
        public static event Action<string> Notify;   // pop a toast (already marshalled by the UI)
        public static bool Running { get; private set; }
        /// <summary>
        /// Shown by the desk: set to "#&lt;id&gt; · &lt;step&gt;" while a design runs and back to
        /// "Idle" when a preview, failure or resend ends; Working also reads it.
        /// </summary>
        public static string Activity = "Idle";

        /// <summary>
        /// Base folder for agent.log, jobs, drafts, phone-in and the spot guide, inside the user's
        /// Documents folder.
        /// </summary>
        public static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RUSH-LAYOUT-DESK");
        /// <summary>
        /// Serialises appends to agent.log, which can come at once from the poll threads, the
        /// design thread and the UI.
        /// </summary>
        private static readonly object logLock = new object();

        /// <summary>
        /// Set by Stop and cleared by Start. The Telegram loop exits on it, while the phone and web
        /// loops keep running but skip their work until it is cleared.
        /// </summary>
        private static volatile bool stopping;
        private static Telegram tg;
        /// <summary>
        /// Telegram chat id of the linked owner. 0 means none; owner notices then go to chat 0 and
        /// owner buttons and reply-fixes cannot match any chat.
        /// </summary>
        private static long owner;
        /// <summary>
        /// The .cdr pattern path loaded in Start and changed by SetPattern; QueueGuide copies it
        /// when the guide is queued.
        /// </summary>
        private static string pattern;
        /// <summary>
        /// Created once by StartDesigner; later calls to Start reuse it and its thread.
        /// </summary>
        private static Designer design;
        /// <summary>
        /// Each Start with Telegram on bumps this and hands the new value to its poll thread, so a
        /// poll thread from an earlier Start sees a mismatch and leaves its loop.
        /// </summary>
        private static int pollGen;
        /// <summary>
        /// Counts wrong /owner codes since the last good one; the fifth wrong code resets the count
        /// and clears the stored pairing code.
        /// </summary>
        private static int wrongCodes;
        /// <summary>
        /// Next Telegram update id to ask for. TelegramPoll raises it to one past each update seen,
        /// and setting a new token resets it to 0.
        /// </summary>
        private static long offset = 0;
        /// <summary>
        /// Maps job id to Job; every reader and writer takes a lock on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Work items run one at a time by the single designer thread, so builds, fixes, resends,
        /// vectorizing and the spot guide never overlap.
        /// </summary>
        private static readonly BlockingCollection<Action> designQueue = new BlockingCollection<Action>();
        /// <summary>
        /// Extra entropy for the Windows data protection calls; unprotecting the stored token only
        /// works with the same bytes that protected it.
        /// </summary>
        private static readonly byte[] TgEntropy = Encoding.UTF8.GetBytes("RUSHDESK.Agent.v1");
        private static Thread rushPoller;
        private static Thread webPoller;

        public static string Pattern
        {
            // In Photoshop mode this is the psPattern registry value, empty if never set;
            // otherwise it is the .cdr pattern field.
            get { return InPhotoshop ? Reg("psPattern", "") : pattern; }
        }

        /// <summary>What the designer draws on: "corel" (CorelDRAW .cdr patterns) or
        /// "photoshop" (Photoshop .psd templates).</summary>
        public static string DesignApp
        {
            // Any stored value other than exactly "photoshop", including none at all, reads as
            // "corel".
            get { return Reg("designApp", "corel") == "photoshop" ? "photoshop" : "corel"; }
            set
            {
                // Stores the raw value, logs the choice and raises Changed so the desk redraws;
                // the getter normalises odd values.
                using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("designApp", value);
                Log("Designing in " + (value == "photoshop" ? "Photoshop (.psd templates)" : "CorelDRAW (.cdr patterns)") + ".");
                NotifyChanged();
            }
        }
        public static bool InPhotoshop { get { return DesignApp == "photoshop"; } }

        public static void NotifyChanged() { var h = Changed; if (h != null) h(); }
        private static void Pop(string s) { var h = Notify; if (h != null) h(s); }

        /// <summary>
        /// Returns a copy taken under the lock, newest first. Ids sort as text after a leading W is
        /// stripped, so "0315-101500" comes before "0314-235959"; ids carry no year.
        /// </summary>
        public static List<Job> Jobs()
        {
            lock (jobs)
                return jobs.Values.OrderByDescending(j => j.Id.TrimStart('W')).ToList();
        }

        public static string DeskLang
        {
            // Unknown language codes fall back to "en" through Lang.Known.
            get { var l = Reg("deskLang", "en"); return Lang.Known(l) ? l : "en"; }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("deskLang", value); }
        }

        public static string Model
        {
            get { return Reg("model", "samantha"); }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("model", value); }
        }

        public static string PatternDir
        {
            // Defaults to C:\PATTERN. Start builds the default pattern path from it, and
            // PatternFor searches it for templates.
            get { return Reg("patternDir", "C:\\PATTERN"); }
            set
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("patternDir", value);
                Log("Pattern folder set: " + value);
                NotifyChanged();
            }
        }

        public static void SetPattern(string path)
        {
            // A .psd path goes to psPattern and leaves the .cdr pattern untouched, so switching
            // design apps keeps both choices.
            bool psd = Designer.IsPsd(path);
            using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(psd ? "psPattern" : "pattern", path);
            Log((psd ? "Photoshop template set: " : "Pattern set: ") + path);
            // Only a .cdr pattern updates the field and re-queues the spot guide, because
            // QueueGuide draws the guide from the .cdr pattern.
            if (!psd) { pattern = path; QueueGuide(); }
            NotifyChanged();
        }

        /// <summary>Spot guide image - labelled diagram of the logo spots.</summary>
        public static string GuideFile { get { return Path.Combine(Root, "spot-guide.png"); } }

        private static void QueueGuide()
        {
            // Does nothing before the designer exists; Start calls it again after StartDesigner.
            if (design == null) return;
            // Copied to a local so the queued work draws from the pattern set now, even if
            // SetPattern changes the field before the item runs.
            var pat = pattern;
            designQueue.Add(() =>
            {
                // Runs on the design thread. UploadGuide runs only after the guide was drawn, and
                // either failure is logged while the queue goes on.
                try { design.MakeSpotGuide(pat, GuideFile); UploadGuide(); }
                catch (Exception ex) { Log("Spot guide: " + ex.Message); }
            });
        }

        // ------------------------------------------------------ order backups

        /// <summary>Copies the order's current design files + renders into
        /// backups\&lt;yyyymmdd-HHmmss&gt;\ (keeping the last 3 backup sets).
        /// Returns the backup folder, or null if there was nothing worth backing up.</summary>
        public static string BackupRun(Job job)
        {
            // There is nothing to back up without a job folder that exists on disk.
            if (job == null || string.IsNullOrEmpty(job.Dir) || !Directory.Exists(job.Dir)) return null;
            // A backup is worth making only when preview.png exists in the job folder or a
            // run*_*.png render exists in the layout folder.
            bool has = Directory.GetFiles(job.Dir, "preview.png").Length > 0
                    || (Directory.Exists(job.LayoutDir) && Directory.GetFiles(job.LayoutDir, "run*_*.png").Length > 0);
            if (!has) return null;
            var root = Path.Combine(job.Dir, "backups");
            // yyyyMMdd-HHmmss folder names sort as text in time order, which the pruning step at
            // the end depends on.
            var dir = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(dir);
            // Only the top-level files of the job folder are copied, skipping files named
            // Backup_of_*; subfolders such as backups are not walked, and existing copies are
            // overwritten.
            foreach (var f in Directory.GetFiles(job.Dir))
            {
                string name = Path.GetFileName(f);
                if (!name.StartsWith("Backup_of_", StringComparison.OrdinalIgnoreCase))
                    File.Copy(f, Path.Combine(dir, name), true);
            }
            if (Directory.Exists(job.LayoutDir))
            {
                var sub = Path.Combine(dir, "layout");
                Directory.CreateDirectory(sub);
                // From the layout folder only the renders, the three json files and the
                // layers_raw_* folders are taken, each one level deep.
                foreach (var pat in new[] { "run*_*.png", "layers.json", "analysis.json", "shapes.json" })
                    foreach (var f in Directory.GetFiles(job.LayoutDir, pat))
                        File.Copy(f, Path.Combine(sub, Path.GetFileName(f)), true);
                foreach (var d in Directory.GetDirectories(job.LayoutDir, "layers_raw_*"))
                {
                    var dd = Path.Combine(sub, Path.GetFileName(d)); Directory.CreateDirectory(dd);
                    foreach (var f in Directory.GetFiles(d)) File.Copy(f, Path.Combine(dd, Path.GetFileName(f)), true);
                }
            }
            // Sorted newest first by name, so Skip(3) keeps the three latest sets (the one just
            // made among them) and deletes older ones; a delete that fails is ignored.
            foreach (var old in Directory.GetDirectories(root).OrderByDescending(x => x).Skip(3))
                try { Directory.Delete(old, true); } catch { }
            return dir;
        }

        public static void Log(string s)
        {
            // Two spaces separate the HH:mm:ss stamp from the text; the same line goes to the file
            // and to LogLine.
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            // A failing write is swallowed so logging never throws; LogLine is raised after the
            // lock is released.
            lock (logLock)
                try { File.AppendAllText(Path.Combine(Root, "agent.log"), line + Environment.NewLine); } catch { }
            var h = LogLine; if (h != null) h(line);
        }

        private static string Reg(string name, string def)
        {
            // Opens the key read-only; a missing key and a value that is not a string both yield
            // def.
            using (var k = Registry.CurrentUser.OpenSubKey(Key))
                return (k == null ? null : k.GetValue(name) as string) ?? def;
        }

        public static string Start()
        {
            // Returns null in every case, including when the agent is already running.
            if (Running) return null;
            Directory.CreateDirectory(Root);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Deletes every leftover *_prompt.txt under Root on a pool thread so start-up is
                // not held up; each failure is ignored.
                try { foreach (var p in Directory.EnumerateFiles(Root, "*_prompt.txt", SearchOption.AllDirectories)) { try { File.Delete(p); } catch { } } }
                catch { }
            });
            tg = new Telegram(TelegramToken);
            // A missing or unparseable owner id leaves owner at 0, meaning not linked.
            long.TryParse(Reg("ownerId", "0"), out owner);
            // Without a stored pattern, the default is upper-jersey.cdr in the pattern folder.
            pattern = Reg("pattern", Path.Combine(PatternDir, "upper-jersey.cdr"));
            Log(App.ShopName + " Layout Agent started. Pattern " + pattern
                + (Account.SignedIn ? ", account " + Account.Email : ", NOT signed in - sign in under Settings before designing"));
            Patterns.Ensure(Log);
            // Jobs are loaded before the designer starts because StartDesigner resumes interrupted
            // jobs from this dictionary.
            LoadJobs();
            // The designer and its thread are made only on the first Start of the process.
            if (design == null) StartDesigner();
            QueueGuide();

            // Cleared before any poller starts, so the new loops do not see an old stop request.
            stopping = false;
            Running = true;
            // Telegram polling starts only when the client reports itself on; orders from the
            // desk, phone and web still work without it.
            if (tg.On)
            {
                // A fresh generation number retires any poll thread left from a previous Start, as
                // described at pollGen.
                int gen = ++pollGen;
                new Thread(() => TelegramPoll(gen)) { IsBackground = true, Name = "telegram" }.Start();
                Log("Telegram orders on" + (owner != 0 ? ", owner linked" : " - owner NOT linked yet (Settings > Telegram orders)"));
            }
            // The phone and web pollers start once per process; later Starts return at their null
            // checks, and the running threads resume work when stopping is cleared.
            StartWebOrders();
            StartRushOrders();
            NotifyChanged();
            return null;
        }

        /// <summary>The bot token. Stored encrypted (Windows data protection -
        /// readable only as this Windows user).</summary>
        public static string TelegramToken
        {
            get
            {
                // Decrypts the base64 data-protection blob in the current-user scope; an empty
                // value, bad base64 or a blob from another user all end as "".
                try
                {
                    var enc = Reg("tgToken", "");
                    if (enc.Length == 0) return "";
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(enc), TgEntropy, DataProtectionScope.CurrentUser));
                }
                catch { return ""; }   // different Windows user / corrupted - re-enter
            }
            set
            {
                // Whitespace is trimmed and null counts as empty; an empty token is stored as ""
                // instead of being encrypted.
                string v = (value ?? "").Trim();
                using (var k = Registry.CurrentUser.CreateSubKey(Key))
                {
                    k.SetValue("tgToken", v.Length == 0 ? ""
                        : Convert.ToBase64String(ProtectedData.Protect(
                            Encoding.UTF8.GetBytes(v), TgEntropy, DataProtectionScope.CurrentUser)));
                    // a new bot means the old owner link is gone
                    k.SetValue("ownerId", "0"); k.SetValue("ownerName", "");
                }
                // Clearing the in-memory owner stops decisions and notices going to the previous
                // owner's chat; offset 0 starts update numbering from the new bot.
                owner = 0; offset = 0;   // and its updates are numbered afresh
            }
        }

        /// <summary>
        /// Compares the stored string only, so any value other than "0" counts as linked.
        /// </summary>
        public static bool TelegramLinked { get { return Reg("ownerId", "0") != "0"; } }

        public static string TelegramOwnerName { get { return Reg("ownerName", ""); } }

        /// <summary>The owner's pairing code (created once, used once).</summary>
        public static string TelegramPairCode
        {
            get
            {
                // The code is stored, so it stays the same between reads until it is used or
                // cleared.
                string code = Reg("pairCode", "");
                if (code.Length == 0)
                {
                    var bytes = new byte[4];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                    // Yields six digits: the random uint modulo 899999 is 0..899998, plus 100000
                    // gives 100000..999998; a remainder of 23456 gives code 123456.
                    code = (100000 + BitConverter.ToUInt32(bytes, 0) % 899999).ToString();
                    using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("pairCode", code);
                }
                return code;
            }
        }

        /// <summary>"/owner &lt;code&gt;" links THAT chat as the owner and makes
        /// a fresh code (a code is only useful once).</summary>
        private static bool TryLinkOwner(long chat, object from, string text)
        {
            // Any text starting with /owner is consumed here (true is returned) even when the code
            // is wrong, so it never reaches the order checklist.
            if (!text.StartsWith("/owner")) return false;
            // "/owner" is six characters, so Substring(6) is the rest; "/owner 123456" compares
            // "123456" with the current code.
            if (text.Substring(6).Trim() != TelegramPairCode)
            {
                // The fifth wrong code clears pairCode, so the next TelegramPairCode read makes a
                // new code and the old one stops working.
                if (++wrongCodes >= 5)
                {
                    wrongCodes = 0;
                    using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("pairCode", "");
                    Log("Telegram: 5 wrong owner codes - made a new one");
                }
                tg.Send(chat, "❌ Wrong code. Look in the agent: Settings > Telegram orders.");
                return true;
            }
            wrongCodes = 0;
            // The chat that sent the right code becomes owner in memory and in the registry, and
            // the code is cleared so it cannot link another chat.
            owner = chat;
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("ownerId", chat.ToString());
                k.SetValue("ownerName", Who(from));
                k.SetValue("pairCode", "");   // one-time: a used code cannot link again
            }
            Log("Telegram owner linked: " + Who(from));
            tg.Send(chat, "✅ You are now the owner of this bot. New orders come here with [Yes] [No], then the previews.");
            Pop("Telegram owner linked: " + Who(from));
            NotifyChanged();
            return true;
        }

        public static void UnlinkTelegramOwner()
        {
            // Clearing pairCode here makes the next TelegramPairCode read create a new code.
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("ownerId", "0");
                k.SetValue("ownerName", "");
                k.SetValue("pairCode", "");     // a fresh code on next Settings open
            }
            owner = 0;
            NotifyChanged();
        }

        public static void Stop()
        {
            // Only flags the loops: the design queue is not emptied, so queued and running designs
            // still finish. The stop notice to the owner is best effort.
            if (!Running) return;
            stopping = true;
            Running = false;
            Log("Stopping (finishes any design in progress).");
            try { tg.Send(owner, "🔴 Layout agent stopped."); } catch { }
            NotifyChanged();
        }

        // ------------------------------------------------------------------
        // Designing - one queue, one thread, no overlapping design runs
        // ------------------------------------------------------------------

        private static void StartDesigner()
        {
            design = new Designer();
            // The only consumer of designQueue; each item's exception is logged so one bad job
            // cannot end the loop.
            var t = new Thread(() =>
            {
                // Runs on the design thread itself, before any queued work.
                Designer.RegisterRetryFilter();
                foreach (var work in designQueue.GetConsumingEnumerable())
                {
                    try { work(); }
                    catch (Exception ex) { Log("design thread: " + ex); }
                }
            });
            // SetApartmentState must be called before Start; the design work makes COM calls
            // (COMException is handled in ResendFailed) on this single-threaded apartment thread.
            t.SetApartmentState(ApartmentState.STA);
            // Background, so this thread does not keep the process alive at exit.
            t.IsBackground = true;
            t.Start();
            // Called after design is set and the thread runs, because QueueBuild hands work to
            // design.
            ResumeInterrupted();
        }

        /// <summary>Job folders left "queued" or "designing" came from a session
        /// that was closed in the middle of a design - redo them instead of
        /// leaving the order stuck. Orders from any earlier day are left alone: an
        /// old unfinished order must never be designed again just because the app
        /// restarted.</summary>
        private static void ResumeInterrupted()
        {
            List<Job> left;
            // A snapshot taken under the lock, oldest id first (ordinal, after stripping W), so
            // interrupted orders are redone in the order they arrived.
            lock (jobs)
                left = jobs.Values
                    .Where(j => j.Status == "queued" || j.Status == "designing")
                    .OrderBy(j => j.Id.TrimStart('W'), StringComparer.Ordinal).ToList();
            foreach (var j in left)
                if (!Busy(j))
                {
                    // An order from an earlier day is parked as waiting_owner, where the owner can
                    // still choose Redo.
                    if (!MadeTodayOrYesterday(j.Id))
                    {
                        j.Status = "waiting_owner"; try { j.Save(); } catch { }
                        Log("#" + j.Id + " is from an earlier day - left alone, not designed again.");
                        continue;
                    }
                    // Reset to queued and saved before QueueBuild, so a crash before the designer
                    // picks it up leaves it resumable again.
                    j.Status = "queued"; try { j.Save(); } catch { }
                    Log("#" + j.Id + " was interrupted when the app closed - designing it again.");
                    try { QueueBuild(j, design); } catch (Exception ex) { Log("#" + j.Id + " could not be queued again: " + ex.Message); }
                }
            if (left.Count > 0) NotifyChanged();
        }

        /// <summary>Only orders made today (or yesterday, just past midnight) are
        /// re-designed when the app starts again.</summary>
        private static bool MadeTodayOrYesterday(string id)
        {
            // Ids look like MMdd-HHmmss, sometimes after a W: "W0314-235901" becomes
            // "0314-235901", and its first four characters "0314" are compared with today's and
            // yesterday's MMdd.
            var d = (id ?? "").TrimStart('W');            // web orders keep their W-stamp
            // Null or too-short ids are never resumed.
            if (d.Length < 4) return false;
            d = d.Substring(0, 4);                        // MMdd
            var now = DateTime.Now;
            return d == now.ToString("MMdd") || d == now.AddDays(-1).ToString("MMdd");
        }

        private static void TelegramPoll(int gen)
        {
            // The online notice is best effort; a failure is logged and polling starts anyway.
            try { tg.Send(owner, "🟢 " + App.ShopName + " layout agent is online."); }
            catch (Exception ex) { Log("hello: " + ex.Message); }

            // Loops until Stop, or until a newer Start bumps pollGen.
            while (!stopping && gen == pollGen)
            {
                List<object> updates;
                // A failed request is logged and retried after 5 seconds with the same offset.
                try { updates = tg.GetUpdates(offset, 20); }
                catch (Exception ex) { Log("getUpdates: " + ex.Message); Thread.Sleep(5000); continue; }
                foreach (var u in updates)
                {
                    // The offset moves past this update before it is handled, so an update whose
                    // handler throws is not fetched again on the next call.
                    offset = Math.Max(offset, Convert.ToInt64(Json.Get(u, "update_id")) + 1);
                    try
                    {
                        // Button presses go to OnButton and messages to OnMessage; other update
                        // kinds are skipped, and any handler exception is logged while the loop
                        // goes on.
                        if (Json.Get(u, "callback_query") != null) OnButton(Json.Get(u, "callback_query"), design);
                        else if (Json.Get(u, "message") != null) OnMessage(Json.Get(u, "message"), design);
                    }
                    catch (Exception ex) { Log("update: " + ex); }
                }
            }
        }

        /// <summary>The archive folder finished orders are moved to; its jobs are
        /// loaded on start too.</summary>
        public static string ArchiveRoot
        {
            // Empty means no archive; ArchiveJobsDir then returns "" and LoadJobs skips the
            // archive.
            get { return Reg("archiveDir", ""); }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("archiveDir", value ?? ""); }
        }
        public static string ArchiveJobsDir
        {
            get { var r = ArchiveRoot; return r.Length == 0 ? "" : Path.Combine(r, "jobs"); }
        }

        private static void LoadJobs()
        {
            string jobsDir = Path.Combine(Root, "jobs");
            Directory.CreateDirectory(jobsDir);
            // Each job subfolder goes through Job.Load; a folder that fails to load is skipped
            // without a log line.
            foreach (var dir in Directory.GetDirectories(jobsDir))
                try { var j = Job.Load(dir); lock (jobs) jobs[j.Id] = j; } catch { }
            // before counts local jobs; archive jobs loaded next replace any local job with the
            // same id.
            int before = jobs.Count, extra = 0;
            string archiveDir = ArchiveJobsDir;
            if (archiveDir.Length > 0 && Directory.Exists(archiveDir))
                foreach (var dir in Directory.GetDirectories(archiveDir))
                    try { var j = Job.Load(dir); lock (jobs) jobs[j.Id] = j; extra++; } catch { }
            Log(before + " job(s) on disk" + (extra > 0 ? ", " + extra + " more on " + ArchiveRoot : "") + ".");
        }

        // ------------------------------------------------------------------
        // FINISHED ORDERS - moved to the archive folder so the active job
        // folder stays small; the archive is loaded on start as well.
        // ------------------------------------------------------------------
        public static bool Finished(Job j)
        {
            // Only approved or rejected orders count as finished; failed, preview and
            // client_review orders stay active.
            return j.Status == "approved" || j.Status == "rejected";
        }

        /// <summary>Finished orders that live on THIS PC (already in the archive
        /// are skipped, so they are not moved twice).</summary>
        public static List<Job> FinishedHere()
        {
            // mine is the local jobs folder; jobs whose Dir is elsewhere, such as the archive, are
            // left out so they are not moved again.
            string mine = Path.Combine(Root, "jobs");
            lock (jobs)
                return jobs.Values
                           .Where(j => Finished(j) && j.Dir.StartsWith(mine, StringComparison.OrdinalIgnoreCase))
                           .OrderBy(j => j.Id).ToList();
        }

        /// <summary>Copy and verify before deleting - never lose an order half done.</summary>
        private static void MoveTree(string src, string dst)
        {
            // Creates the folder tree first, then copies each file and compares sizes; a mismatch
            // or copy error throws before the source is deleted, so the source stays whole.
            Directory.CreateDirectory(dst);
            foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(d.Replace(src, dst));
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var to = f.Replace(src, dst);
                File.Copy(f, to, true);
                if (new FileInfo(to).Length != new FileInfo(f).Length)
                    throw new Exception("The copy of " + Path.GetFileName(f) + " is not the same size - nothing was deleted.");
            }
            Directory.Delete(src, true);
        }

        /// <summary>Move every finished order from this PC into the archive folder
        /// (its jobs subfolder) and remember that folder. Reports how many moved
        /// and how many bytes were freed.</summary>
        public static void MoveFinished(string dest, Action<string> say, out int moved, out long freed)
        {
            // Each order is handled on its own: a failure is reported through say and the loop
            // moves on.
            moved = 0; freed = 0;
            var jobsDir = Path.Combine(dest, "jobs");
            Directory.CreateDirectory(jobsDir);
            foreach (var j in FinishedHere())
            {
                var target = Path.Combine(jobsDir, Path.GetFileName(j.Dir));
                try
                {
                    // Size is measured before the move for the freed total; a measuring error
                    // counts as 0 bytes.
                    long size = 0; try { size = Directory.GetFiles(j.Dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); } catch { }
                    // An existing target folder means the order was moved before; the local copy
                    // stays untouched.
                    if (Directory.Exists(target)) { say("#" + j.Id + " is already on " + dest + " - left alone."); continue; }
                    MoveTree(j.Dir, target);
                    // The in-memory job now points at the archive copy, so FinishedHere no longer
                    // lists it.
                    j.Dir = target;
                    moved++; freed += size;
                    // Integer division by 1048576 shows whole megabytes; 5,500,000 bytes shows as
                    // 5 MB.
                    say("#" + j.Id + " moved (" + (size / 1048576) + " MB).");
                }
                catch (Exception ex) { say("#" + j.Id + " could not be moved: " + ex.Message); }
            }
            // The destination is remembered even when nothing moved, so LoadJobs reads it at the
            // next Start.
            ArchiveRoot = dest;
            NotifyChanged();
        }

        private static string Who(object from)
        {
            // Builds "First Last (@user)"; Trim removes the gap when either name part is missing.
            string s = (Json.Str(from, "first_name") + " " + Json.Str(from, "last_name")).Trim();
            if (Json.Has(from, "username")) s += " (@" + Json.Str(from, "username") + ")";
            return s;
        }

        // ------------------------------------------------------------------
        // Incoming Telegram messages
        // ------------------------------------------------------------------

        private static void OnMessage(object m, Designer design)
        {
            // Handles one message in a fixed order: an owner reply to a preview becomes a fix,
            // then /owner pairing, then /start or /neworder, and anything else feeds the sender's
            // checklist.
            long chat = Convert.ToInt64(Json.Get(Json.Get(m, "chat"), "id"));
            var from = Json.Get(m, "from");
            string text = Json.Str(m, "text").Trim();
            // A photo caption serves as the text when the message text is empty.
            if (text.Length == 0) text = Json.Str(m, "caption").Trim();
            var reply = Json.Get(m, "reply_to_message");

            // the owner replied to a preview - fix it
            if (chat == owner && reply != null && text.Length > 0)
            {
                long rid = Convert.ToInt64(Json.Get(reply, "message_id"));
                Job j;
                lock (jobs) j = jobs.Values.FirstOrDefault(x => x.PreviewMsg == rid);
                if (j != null) { Decide(j.Id, "fix", text); return; }
            }

            // a message with the pairing code links that chat as the owner
            if (TryLinkOwner(chat, from, text)) return;

            if (text == "/start" || text == "/neworder")
            {
                // Starts over: the cached draft and its folder are dropped before the greeting and
                // the garment buttons.
                ResetChat(chat);
                string who = Json.Str(from, "first_name");
                tg.Send(chat, "Hi" + (who.Length > 0 ? " " + who : "") + "! 👋 Welcome to " + App.ShopName + ".\n\nWhat design can we make for you today, sir/ma'am? 😊", GarmentButtons());
                return;
            }

            var c = GetChat(chat);
            c.Name = Who(from);

            string imgFile = ""; string imgExt = ".jpg";
            var photos = Json.Arr(Json.Get(m, "photo"));
            // Takes the last entry of the photo array; once a photo is found, an image document in
            // the same message is ignored.
            if (photos.Count > 0) imgFile = Json.Str(photos[photos.Count - 1], "file_id");
            var doc = Json.Get(m, "document");
            // Image documents keep their own extension, or .png when the file name has none; other
            // documents are ignored.
            if (imgFile.Length == 0 && doc != null && Json.Str(doc, "mime_type").StartsWith("image/"))
            {
                imgFile = Json.Str(doc, "file_id");
                imgExt = Path.GetExtension(Json.Str(doc, "file_name"));
                if (string.IsNullOrEmpty(imgExt)) imgExt = ".png";
            }

            // Locked per chat, so a button press on the same draft waits until this message is
            // done.
            lock (c)
            {
                int img = 0;
                if (imgFile.Length > 0)
                {
                    // Pictures are numbered from 1 in arrival order: the first one saves as
                    // img-1.jpg, and img holds that 1-based number for GuidedStep.
                    string file = Path.Combine(c.Dir, "img-" + (c.Images.Count + 1) + imgExt);
                    tg.Download(imgFile, file);
                    c.Images.Add(new Dictionary<string, object> { { "path", file }, { "url", "" } });
                    img = c.Images.Count;
                    Log("picture " + img + " from " + c.Name + " (step " + c.Step + ")");
                }
                // A message with neither text nor a picture changes nothing and the draft is not
                // written.
                if (text.Length == 0 && img == 0) return;          // empty update

                c.History.Add(new Dictionary<string, object> { { "from", "client" }, { "text", text } });
                GuidedStep(c, text, img);
                // The draft is written after every step so SalesChat.Load can bring it back after
                // a restart.
                c.Write();
            }
        }

        // ------------------------------------------------------------------
        // Telegram order checklist - a few questions, then the order goes in
        // ------------------------------------------------------------------

        private static readonly string[] GarmentNames =
            { "Basketball Jersey (Upper & Lower)", "Polo", "T-Shirt", "Warmer", "Riding Jersey" };

        private static object GarmentButtons()
        {
            // Button data "g:<index>" indexes GarmentNames, so these rows and that array must stay
            // in the same order.
            return Telegram.Keyboard(
                new[] { "🏀 Basketball Jersey (Upper & Lower)", "g:0" },
                new[] { "👕 Polo", "g:1", "👕 T-Shirt", "g:2" },
                new[] { "🧥 Warmer", "g:3", "🚴 Riding Jersey", "g:4" },
                new[] { "✏\uFE0F Other", "g:other" });
        }

        private static object SpotButtons(int image)
        {
            // Each button reads "<n> <label>" and carries "spot:<index>:<image>"; spots 0..6 fill
            // four rows, so SpotLabels needs at least seven entries.
            Func<int, string[]> spot = i => new[] { (i + 1) + " " + Designer.SpotLabels[i], "spot:" + i + ":" + image };
            return Telegram.Keyboard(
                spot(0).Concat(spot(1)).ToArray(), spot(2).Concat(spot(3)).ToArray(),
                spot(4).Concat(spot(5)).ToArray(), spot(6));
        }

        private static object LogoDoneButtons()
        {
            return Telegram.Keyboard(new[] { "✅ That's all the logos", "logos:done" });
        }

        private static object DetailButtons()
        {
            return Telegram.Keyboard(new[] { "➕ Add details", "det:add", "✅ That's all", "det:done" });
        }

        private static void Say(SalesChat c, string text, object keyboard = null)
        {
            // Every bot line is also added to the chat history, so the saved draft keeps both
            // sides of the conversation.
            tg.Send(c.Chat, text, keyboard);
            c.History.Add(new Dictionary<string, object> { { "from", "bot" }, { "text", text } });
        }

        private static void AskMockup(SalesChat c)
        {
            c.Step = "mockup";
            Say(c, "Boss, can you paste or upload an image of the design, sir? 📷");
        }

        private static void AskApp(SalesChat c)
        {
            c.Step = "app";
            Say(c, "Which program should we make your file in, sir? 🖥",
                Telegram.Keyboard(new[] { "🟩 CorelDRAW (.cdr)", "app:corel", "🟦 Photoshop (.psd)", "app:photoshop" }));
        }

        private static void SetApp(SalesChat c, string app)
        {
            c.App = app;
            Say(c, "👍 " + (app == "photoshop" ? "Photoshop (.psd)" : "CorelDRAW (.cdr)"));
            AskMockup(c);
        }

        private static void AskTeam(SalesChat c)
        {
            c.Step = "team";
            Say(c, "Nice design! 👍\n\nWhat is the team name, sir? 🏷",
                Telegram.Keyboard(new[] { "No team name", "team:none" }));
        }

        private static void AskLogos(SalesChat c)
        {
            c.Step = "logos";
            Say(c, "Logos to put, sir? 🔰\n\nPlease upload or paste each logo (one at a time), then I'll ask where it goes - front or back. Here are the spots 👇");
            if (File.Exists(GuideFile)) tg.SendPhoto(c.Chat, GuideFile, "📍 Logo spots on the jersey (front and back)");
            Say(c, "Send the first logo, sir - or press below if there are no logos.", Telegram.Keyboard(new[] { "🚫 No logos", "logos:done" }));
        }

        private static void AskDetails(SalesChat c, bool again)
        {
            c.Step = "details";
            Say(c, again ? "Noted ✅ Other details, sir?" : "Lastly sir, can you add other details? ✏\uFE0F\n(colors, changes to the design, player name & number, anything)",
                DetailButtons());
        }

        private static void GuidedStep(SalesChat c, string text, int img)
        {
            // Moves the draft through garment (buttons), app, mockup, team, logos and details,
            // then sent; a step answered only by buttons falls to default, which shows the garment
            // buttons again.
            switch (c.Step)
            {
                case "garment-other":
                    // Needs typed text; a picture alone repeats the question.
                    if (text.Length == 0) { Say(c, "What garment is it, sir? Please type it. ✏\uFE0F"); return; }
                    c.Garment = text; AskApp(c); return;

                case "app":
                    // Typed answers match loosely: text containing psd or photoshop picks that
                    // app, cdr or corel picks the .cdr app, and anything else asks again.
                    if (Regex.IsMatch(text, "psd|photoshop", RegexOptions.IgnoreCase)) SetApp(c, "photoshop");
                    else if (Regex.IsMatch(text, "cdr|corel", RegexOptions.IgnoreCase)) SetApp(c, "corel");
                    else AskApp(c);
                    return;

                case "mockup":
                    // The mockup is required; text without a picture only repeats the request.
                    if (img == 0) { Say(c, "Please paste or upload the image of the design, sir 📷"); return; }
                    // Stores the 1-based picture number; NewJob later copies that picture as the
                    // job mockup.
                    c.MockupImage = img;
                    if (text.Length > 0) c.Details.Add(text);          // caption counts as a detail
                    AskTeam(c);
                    return;

                case "team":
                    if (text.Length == 0) { Say(c, "What is the team name, sir? Please type it. 🏷", Telegram.Keyboard(new[] { "No team name", "team:none" })); return; }
                    c.Team = text; AskLogos(c); return;

                case "logos":
                    // A new picture becomes the pending logo and the spot buttons appear; it
                    // replaces a pending logo that had no spot yet.
                    if (img > 0) { c.PendingLogo = img; Say(c, "Got it ✅ Where should this logo go, sir?", SpotButtons(img)); return; }
                    // A typed single digit 1 to 7, as in "put it on 3", picks spot index 2 for the
                    // pending logo.
                    var m = Regex.Match(text, @"\b([1-7])\b");
                    if (c.PendingLogo > 0 && m.Success) { SetSpot(c, int.Parse(m.Groups[1].Value) - 1, c.PendingLogo); return; }
                    // Other text is kept as a note about the logos, then the bot asks again for
                    // the spot or the next logo.
                    if (text.Length > 0) c.Details.Add("About the logos: " + text);
                    if (c.PendingLogo > 0) { Say(c, "Please choose the spot for the logo, sir 👇", SpotButtons(c.PendingLogo)); return; }
                    Say(c, "Noted ✅ Upload the next logo, sir - or press below.", LogoDoneButtons());
                    return;

                case "details-typing":
                case "details":
                    // Both detail steps collect text and note any picture by number, then ask
                    // again; only the det:done button ends the checklist.
                    if (text.Length > 0) c.Details.Add(text);
                    if (img > 0) c.Details.Add("(see picture " + img + " the client sent)");
                    AskDetails(c, true);
                    return;

                case "sent":
                    // A finished draft only repeats this answer until /neworder resets it;
                    // OnButton normally resets the draft right after sending.
                    Say(c, "Your order is already with our designer, sir 🎨 Press /neworder to start another one.");
                    return;

                default:
                    Say(c, "What design can we make for you today, sir/ma'am? Please choose 👇", GarmentButtons());
                    return;
            }
        }

        private static void SetSpot(SalesChat c, int spot, int image)
        {
            // Removes an earlier placement of the same picture first, so choosing again moves the
            // logo instead of adding a second one.
            c.Logos.RemoveAll(l => Json.Int(l, "image") == image);
            // Stores the spot id from Designer.SpotOrder, not the button number.
            c.Logos.Add(new Dictionary<string, object> { { "image", image }, { "spot", Designer.SpotOrder[spot] } });
            c.PendingLogo = 0;
            Say(c, "✅ Logo " + c.Logos.Count + " → " + (spot + 1) + " " + Designer.SpotLabels[spot] + "\n\nAnother logo? Upload it, sir - or press below.",
                LogoDoneButtons());
        }

        /// <summary>
        /// Live drafts by chat id, loaded from drafts\&lt;chat&gt; on first use; every access locks
        /// the dictionary.
        /// </summary>
        private static readonly Dictionary<long, SalesChat> chats = new Dictionary<long, SalesChat>();

        private static SalesChat GetChat(long chat)
        {
            // Returns the cached draft, or creates its folder and loads it from disk on first use.
            lock (chats)
            {
                SalesChat c;
                if (chats.TryGetValue(chat, out c)) return c;
                string dir = Path.Combine(Root, "drafts", chat.ToString());
                Directory.CreateDirectory(dir);
                c = SalesChat.Load(dir, chat);
                chats[chat] = c;
                return c;
            }
        }

        private static void ResetChat(long chat)
        {
            // Drops the cached draft and its folder, so the next GetChat loads an empty draft.
            lock (chats)
            {
                chats.Remove(chat);
                string dir = Path.Combine(Root, "drafts", chat.ToString());
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            }
        }

        // ------------------------------------------------------------------
        // Owner pressed a button under the preview
        // ------------------------------------------------------------------

        private static void OnButton(object q, Designer design)
        {
            string cbId = Json.Str(q, "id");
            string data = Json.Str(q, "data");
            var msg = Json.Get(q, "message");
            long chat = Convert.ToInt64(Json.Get(Json.Get(msg, "chat"), "id"));
            long msgId = Convert.ToInt64(Json.Get(msg, "message_id"));
            // Callback data is colon-separated: "spot:2:3" gives parts spot, 2 (spot index) and 3
            // (picture number).
            var parts = data.Split(':');

            // order checklist buttons (client's chat)
            if (parts[0] == "g" || parts[0] == "app" || parts[0] == "team" || parts[0] == "spot" || parts[0] == "logos" || parts[0] == "det")
            {
                var c = GetChat(chat);
                tg.AnswerButton(cbId);
                tg.RemoveButtons(chat, msgId);
                lock (c)
                {
                    if (parts[0] == "g")
                    {
                        // g:other asks for a typed garment; any other value is parsed as an index
                        // into GarmentNames.
                        if (parts[1] == "other") { c.Step = "garment-other"; Say(c, "What garment is it, sir? Please type it. ✏\uFE0F"); }
                        else { c.Garment = GarmentNames[int.Parse(parts[1])]; Say(c, "👍 " + c.Garment); AskApp(c); }
                    }
                    else if (parts[0] == "app") SetApp(c, parts[1] == "photoshop" ? "photoshop" : "corel");
                    else if (parts[0] == "team") { c.Team = ""; AskLogos(c); }
                    else if (parts[0] == "spot") SetSpot(c, int.Parse(parts[1]), int.Parse(parts[2]));
                    else if (parts[0] == "logos") { if (c.PendingLogo > 0) Say(c, "Please choose the spot for the last logo first, sir 👇", SpotButtons(c.PendingLogo)); else AskDetails(c, false); }
                    else if (parts[0] == "det" && parts[1] == "add") { c.Step = "details-typing"; Say(c, "Sige sir, type your details 👇"); }
                    else if (parts[0] == "det" && parts[1] == "done")
                    {
                        // Without a mockup no order can be built, so the client is sent back to
                        // the mockup step.
                        if (c.MockupImage == 0) { AskMockup(c); c.Write(); return; }   // no image, no order
                        // BuildOrder turns the draft into the order dictionary, and the summary
                        // sent to the client is made from it.
                        c.Order = c.BuildOrder();
                        c.Ready = true;
                        c.Step = "sent";
                        Say(c, "Thank you sir! 🙏 Here is your order:\n\n" + c.Summary());
                        c.Write();
                        // NewJob copies the mockup and logos out of the draft folder, so it must
                        // run before ResetChat deletes that folder.
                        NewJob(c);
                        ResetChat(chat);   // draft handed over - a later message starts a new one
                        return;
                    }
                    c.Write();
                }
                return;
            }

            // Everything past the checklist is for the owner only; other chats just get the
            // callback answered.
            if (chat != owner) { tg.AnswerButton(cbId); return; }

            // Owner buttons look like "own:yes:<id>" or "prev:redo:<id>": parts[1] is the action
            // and parts[2] the job id.
            if (parts.Length < 3 || (parts[0] != "own" && parts[0] != "prev"))
            { tg.AnswerButton(cbId); return; }
            tg.RemoveButtons(chat, msgId);
            // The text Decide returns becomes the owner's button toast.
            tg.AnswerButton(cbId, Decide(parts[2], parts[1], null));
        }

        /// <summary>Owner decision - shared by Telegram, the desk window and the
        /// web admin page. Returns the confirmation line.</summary>
        public static string Decide(string jobId, string action, string text = null)
        {
            Job job;
            lock (jobs) jobs.TryGetValue(jobId, out job);
            // Unknown ids return this text and change nothing.
            if (job == null) return "Job not found";

            // clear exactly the buttons the owner just pressed, wherever they live
            if (action == "yes" || action == "no") tg.RemoveButtons(owner, job.OwnerMsg);
            else if (job.PreviewMsg != 0) tg.RemoveButtons(owner, job.PreviewMsg);
            // Rework actions are refused while the job is claimed, so two designs never run on one
            // job.
            if (action == "redo" || action == "layerize" || action == "fix" || action == "resend")
                if (Busy(job)) return "Already working on it - wait for the preview";

            switch (action)
            {
                case "yes":
                    // Accept marks the job queued, tells the client and queues the build.
                    Accept(job);
                    return "Sent to the designer";

                case "no":
                    job.Status = "rejected"; job.Save();
                    ToClient(job, "rejected", "Sorry, we can't take order #" + job.Id + " right now. 🙏");
                    tg.Send(owner, "❌ Order #" + job.Id + " declined.");
                    return "Declined";

                case "ok":
                    // A web order goes to client_review instead of approved; the client's own
                    // approval later arrives through OnWebOrder.
                    if (job.Web)
                    {
                        // web orders wait for the client's own approval
                        job.Status = "client_review"; job.Save();
                        ToClient(job, "client_review",
                            "Your design is ready 🎨 Please check it below, then approve it or ask for a change.",
                            Path.Combine(job.Dir, "preview.png"));
                        tg.Send(owner, "📤 #" + job.Id + " sent to the client for approval.");
                        return "Sent to the client";
                    }
                    job.Status = "approved"; job.Save();
                    // Telegram and desk orders end here: approved, and the client is told if a
                    // chat is known.
                    Voice.Say("approved");
                    ToClient(job, "approved", "Your design #" + job.Id + " is approved and in production ✅");
                    tg.Send(owner, "✅ #" + job.Id + " approved. Saved: " + job.Doc);
                    return "Approved";

                case "redo":
                    // The current design is backed up first; a backup failure is logged and the
                    // redo still goes ahead.
                    try { var bk = BackupRun(job); if (bk != null) Log("#" + job.Id + " backed up the current design: " + bk); }
                    catch (Exception ex) { Log("#" + job.Id + " backup before redo failed: " + ex.Message); }
                    // Keep choices are cleared every time, so a plain redo never reuses the
                    // previous ones.
                    job.RedoKeepDesign = job.RedoKeepLayers = "";
                    if (text != null && text.StartsWith("keep:"))
                    {
                        // "keep:<design>|<layers>" - redo but keep the named pieces
                        var kp = text.Substring(5).Split('|');
                        // "keep:front_back|sleeves" sets RedoKeepDesign to front_back and
                        // RedoKeepLayers to sleeves; with no | the layers part is empty.
                        job.RedoKeepDesign = kp[0];
                        job.RedoKeepLayers = kp.Length > 1 ? kp[1] : "";
                    }
                    QueueBuild(job, design);
                    // The reply names front_back as body, for example "Redoing (keeping: body)".
                    return job.RedoKeepDesign.Length > 0
                        ? "Redoing (keeping: " + job.RedoKeepDesign.Replace("front_back", "body") + ")"
                        : "Redoing";

                case "layerize":
                {
                    var o = job.Order as Dictionary<string, object>;
                    // Only orders whose layer choice is still "ask" can be layered afterwards; the
                    // choice then becomes "now".
                    if (o == null || Json.Str(o, "layer") != "ask") return "Already layered";
                    // text sleeves or all is kept as the part list; anything else, null included,
                    // layers the body.
                    o["layer"] = "now"; o["layer_parts"] = text == "sleeves" || text == "all" ? text : "body";
                    job.Save(); QueueBuild(job, design);
                    return "Layerizing";
                }

                case "fix":
                    // A fix needs text; blank or whitespace-only text is refused before anything
                    // is queued.
                    if (string.IsNullOrWhiteSpace(text)) return "Type what to fix first";
                    QueueFix(job, text.Trim(), design);
                    return "Fixing";

                case "resend":
                {
                    // re-export the preview from the saved file - no rebuild -
                    // after finishing edits by hand
                    Claim(job);
                    designQueue.Add(() =>
                    {
                        try
                        {
                            Activity = "#" + job.Id + " · exporting the updated preview";
                            NotifyChanged();
                            // Re-exports from the saved file with the job's own app (sameApp),
                            // without rebuilding.
                            var preview = design.Reexport(job, PatternFor(job, true));
                            if (job.Web)
                            {
                                // a changed preview needs the client's approval again,
                                // and the final file goes out again after it
                                bool wasApproved = job.Status == "approved";
                                // The final-file record is cleared so the next client approval
                                // uploads the re-exported file again.
                                ForgetFinal(job);
                                job.Status = "client_review"; job.Save();
                                if (wasApproved) Log("#" + job.Id + " was approved - the client must approve the update again (then the new file is emailed)");
                                ToClient(job, "client_review",
                                    "Your updated design is ready 🎨 Please check it below, then approve it or ask for a change.", preview);
                                job.PreviewMsg = tg.SendPhoto(owner, preview, "📤 #" + job.Id + " updated preview sent to the client.");
                                job.Save();
                                Log("#" + job.Id + " updated preview sent to the client");
                                Activity = "Idle";
                                NotifyChanged();
                            }
                            else SendPreview(job, preview, "🖼 Updated preview #" + job.Id);
                        }
                        catch (Exception ex) { ResendFailed(job, ex); }
                        finally { Release(job); }
                    });
                    return "Sending the updated preview";
                }

                case "vectorize":
                    // Only jobs whose saved document ends in .cdr can be vectorized.
                    if (!job.Doc.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase))
                        return "Vectorize works on CorelDRAW (.cdr) orders for now";
                    // Checked here because the shared Busy check above covers only redo, layerize,
                    // fix and resend.
                    if (Busy(job)) return "Already working on it - wait";
                    Claim(job);
                    designQueue.Add(() =>
                    {
                        try
                        {
                            // The step callback does what Progress does: sets Activity, logs and
                            // raises Changed for each step.
                            var done = design.VectorizeCorel(job, step => { Activity = "#" + job.Id + " · " + step; Log("#" + job.Id + " " + step); NotifyChanged(); });
                            Log("#" + job.Id + " " + done);
                            SendPreview(job, Path.Combine(job.Dir, "preview.png"),
                                "🖊 " + done + " #" + job.Id);
                            Activity = "Idle"; NotifyChanged();
                        }
                        catch (Exception ex)
                        {
                            // A failed vectorize is only logged; the job keeps its status.
                            Log("#" + job.Id + " vectorize failed: " + ex.Message);
                            Activity = "Idle"; NotifyChanged();
                        }
                        finally { Release(job); }
                    });
                    return "Vectorizing all panels…";
            }
            // Unknown actions change nothing.
            return "Unknown action " + action;
        }

        // ------------------------------------------------------------------
        // Orders
        // ------------------------------------------------------------------

        /// <summary>A new MMdd-HHmmss id whose job folder does not exist yet: an order taken in the
        /// same second as the one before waits for the next second.</summary>
        private static string NewJobId()
        {
            string id;
            while (Directory.Exists(Path.Combine(Root, "jobs", id = DateTime.Now.ToString("MMdd-HHmmss")))) Thread.Sleep(100);
            return id;
        }

        private static void NewJob(SalesChat c)
        {
            // Telegram orders start waiting for the owner's Yes or No unless AskOwner
            // auto-approves them.
            var job = new Job { Id = NewJobId(), ClientChat = c.Chat, ClientName = c.Name, Status = "waiting_owner" };
            Voice.Say("new");
            job.Dir = Path.Combine(Root, "jobs", job.Id);
            Directory.CreateDirectory(job.Dir);
            lock (c)
            {
                job.Order = c.Order;
                job.Details = c.Summary();
                // The mockup is the picture numbered by mockup_image; if that yields no path,
                // picture 1 is used.
                string mock = c.ImagePath(Json.Int(c.Order, "mockup_image"));
                if (mock.Length == 0 && c.Images.Count > 0) mock = c.ImagePath(1);
                job.Mockup = Path.Combine(job.Dir, "mockup" + Path.GetExtension(mock));
                File.Copy(mock, job.Mockup, true);

                int n = 0;
                // Logos whose picture cannot be found are skipped and n counts only saved ones, so
                // files stay numbered logo-1, logo-2 and so on without gaps.
                foreach (var l in Json.Arr(Json.Get(c.Order, "logos")))
                {
                    string orig = c.ImagePath(Json.Int(l, "image"));
                    if (orig.Length == 0) continue;
                    n++;
                    string saved = Path.Combine(job.Dir, "logo-" + n + "-original" + Path.GetExtension(orig));
                    string clean = Path.Combine(job.Dir, "logo-" + n + ".png");
                    File.Copy(orig, saved, true);
                    // Each logo goes through the engine's logo-clean step with a 60-second limit;
                    // when no cleaned PNG appears, the original copy is used instead.
                    Engine.RunSync(new[] { "logo-clean", "--in", saved, "--out", clean }, 60000);
                    job.Logos.Add(new Dictionary<string, object> {
                        { "file", File.Exists(clean) ? clean : saved },
                        { "spot", Json.Str(l, "spot") }, { "note", Json.Str(l, "note") } });
                }
            }
            // Registered before AskOwner so the owner's Yes button finds the job through Decide.
            lock (jobs) jobs[job.Id] = job;
            AskOwner(job);
            // The client's confirmation goes last, once the owner already has the order.
            tg.Send(c.Chat, "Order #" + job.Id + " sent ✅ Salamat! Our designer will start soon - I'll message you here. 🎨");
        }

        /// <summary>Shows the new order to the owner - with [Yes] [No] for a
        /// Telegram order, or straight to the designer when it is auto-approved.</summary>
        private static void AskOwner(Job j)
        {
            bool auto = AutoFor(j);
            string caption = "🆕 New order #" + j.Id + "\n👤 " + j.ClientName + "\n\n" + j.Details;
            // Long captions are cut to their first 997 characters plus an ellipsis.
            if (caption.Length > 1000) caption = caption.Substring(0, 997) + "…";
            // Only a Telegram order that is not auto-approved gets Yes and No buttons; web orders
            // point to the admin page. The returned message id lets Decide remove those buttons
            // later.
            j.OwnerMsg = tg.SendPhoto(owner, j.Mockup, caption
                + (auto ? (AutoMode == "suki" ? "\n\n⭐ Suki - auto-approved, designing now." : "\n\n⚡ Auto-approved - designing now.")
                        : j.Web ? "\n\nAnswer it on the admin page:\n" + AdminUrl : "\n\nDesign it?"),
                j.Web || auto ? null : Telegram.Keyboard(new[] { "✅ Yes", "own:yes:" + j.Id, "❌ No", "own:no:" + j.Id }));
            // Each cleaned logo goes to the owner as its own photo; a failed send is skipped.
            foreach (var l in j.Logos)
                try { tg.SendPhoto(owner, Json.Str(l, "file"), "#" + j.Id + " logo → " + Json.Str(l, "spot")); } catch { }
            j.Save();
            Log("new order #" + j.Id + " from " + j.ClientName + " (" + j.Logos.Count + " logo(s))" + (auto ? " - auto-approved" : ""));
            Pop("New order #" + j.Id + " from " + j.ClientName);
            // Auto-approved orders skip the owner and go straight to the designer.
            if (auto) Accept(j);
        }

        private static void Accept(Job j)
        {
            // Saved as queued before QueueBuild, so a restart during the wait resumes the job
            // through ResumeInterrupted.
            j.Status = "queued"; j.Save();
            ToClient(j, "queued", "Your order #" + j.Id + " is accepted and being designed 🎨");
            QueueBuild(j, design);
        }

        private static Action<string> Progress(Job j)
        {
            // Each design step updates Activity, logs and raises Changed, prefixed with the job
            // id.
            return step =>
            {
                Activity = "#" + j.Id + " · " + step;
                Log("#" + j.Id + " " + step);
                NotifyChanged();
            };
        }

        /// <summary>The template for a job: the app's default, or the file in the
        /// pattern folder whose name best matches the garment.</summary>
        private static string PatternFor(Job j, bool sameApp = false)
        {
            string app = Json.Str(j.Order, "app");
            // The app comes from the job's own flags when sameApp is set, so fixes and resends
            // keep the file type; otherwise from the order's app, else from the desk setting.
            bool ps = sameApp ? j.InPhotoshop : app.Length > 0 ? app == "photoshop" : InPhotoshop;
            bool ai = sameApp ? j.InIllustrator : app == "illustrator";
            // The .ai app overrides the .psd one, so exactly one file mask is chosen.
            if (ai) ps = false;
            string mask = ps ? "*.psd" : ai ? "*.ai" : "*.cdr";
            // The fallback is the stored template for the app (none is stored for .ai); a missing
            // .psd or .ai one becomes the first matching file in the pattern folder.
            string fallback = ps ? Reg("psPattern", "") : ai ? "" : Reg("pattern", pattern);
            string dir = PatternDir;
            if ((ps || ai) && fallback.Length == 0 && Directory.Exists(dir))
                fallback = Directory.GetFiles(dir, mask).FirstOrDefault() ?? "";

            // squash keeps only lower-case letters and digits, so "Upper-Jersey" becomes
            // "upperjersey".
            Func<string, string> squash = s => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            string garment = Json.Str(j.Order, "garment").Replace("&", " and ");
            string want = squash(garment);
            // Without a garment or a pattern folder, the fallback is used as is.
            if (want.Length == 0 || !Directory.Exists(dir)) return fallback;

            // Splits into words of three or more characters without "and": "Basketball Jersey
            // (Upper & Lower)" gives basketball, jersey, upper and lower.
            Func<string, List<string>> wordsOf = s => Regex.Split(s.ToLowerInvariant(), "[^a-z0-9]+")
                .Where(w => w.Length >= 3 && w != "and").ToList();
            var words = wordsOf(garment);
            string best = null;
            int bestScore = 0;
            // Shorter file names are tried first, and only a strictly higher total replaces the
            // best, so ties go to the shortest name.
            foreach (var file in Directory.GetFiles(dir, mask).OrderBy(p => Path.GetFileName(p).Length))
            {
                string name = squash(Path.GetFileNameWithoutExtension(file));
                if (name.Length == 0) continue;
                var own = wordsOf(Path.GetFileNameWithoutExtension(file));
                // Ten points per garment word found in the name, minus one per file-name word
                // unrelated to every garment word; for the garment above, upper-jersey.cdr matches
                // upper and jersey for 20 with nothing unrelated.
                int score = words.Count(w => name.Contains(w)) * 10
                          - own.Count(w => !words.Any(x => x.Contains(w) || w.Contains(x)));
                // An exact squashed match scores 1000, and one name inside the other adds 100;
                // "basketballjerseyupperandlower" does not contain "upperjersey", so that file
                // stays at 20.
                int total = want == name ? 1000 : want.Contains(name) || name.Contains(want) ? 100 + score : score;
                if (total > bestScore) { best = file; bestScore = total; }
            }
            // A total of 0 or less never wins, so a folder with no related names gives the
            // fallback.
            return best ?? fallback;
        }

        /// <summary>"all" approves every order by itself, "suki" only the listed
        /// regular clients, anything else means the owner decides.</summary>
        public static string AutoMode
        {
            get
            {
                // When autoMode is unset, an autoApprove value of "1" reads as "all"; any value
                // other than all or suki reads as off.
                string m = Reg("autoMode", Reg("autoApprove", "0") == "1" ? "all" : "off");
                return m == "all" || m == "suki" ? m : "off";
            }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("autoMode", value); }
        }

        /// <summary>Client keys that are approved by themselves in "suki" mode.</summary>
        public static HashSet<string> SukiClients
        {
            // Stored as one newline-separated string; empty lines are dropped.
            get { return new HashSet<string>(Reg("sukiClients", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)); }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("sukiClients", string.Join("\n", value)); }
        }

        public static bool AutoFor(Job j)
        {
            string m = AutoMode;
            // && binds before ||: true in "all" mode, or in "suki" mode when the job has a client
            // key found in the list.
            return m == "all" || m == "suki" && j.ClientKey.Length > 0 && SukiClients.Contains(j.ClientKey);
        }

        private static void SendPreview(Job j, string preview, string title)
        {
            // Only web orders can be shown to the client at once, and only while AutoPreview is
            // on.
            bool auto = j.Web && AutoPreview;
            if (j.Web) ForgetFinal(j);   // an updated design: its approval sends the file again
            j.Status = auto ? "client_review" : "preview";
            Voice.Say("done");
            var peek = j.Web ? (auto ? "\n\n📤 Already on the client's order page." : "\n\nCheck it and send it to the client on the admin page:") + "\n" + AdminUrl
                             : "\n\nReply to this photo to fix something, e.g.\n“front: make the logo bigger”";
            // web orders are answered on the admin page, so they get no buttons
            object keys = j.Web ? null : Telegram.Keyboard(
                new[] { "✅ OK", "prev:ok:" + j.Id, "🔁 Redo", "prev:redo:" + j.Id });
            // Up to three attempts, sleeping 5 and then 10 seconds between them.
            for (int attempt = 1; ; attempt++)
                try { j.PreviewMsg = tg.SendPhoto(owner, preview, title + peek, keys); break; }
                catch (Exception ex)
                {
                    if (attempt < 3) { Log("  Telegram preview: " + ex.Message + " - trying again"); Thread.Sleep(5000 * attempt); continue; }
                    // a web order (or one with no client chat) goes on without the
                    // Telegram preview; a Telegram order needs it
                    if (!j.Web && j.ClientChat != 0) throw;
                    Log("  Telegram preview not sent (" + ex.Message + ") - the order goes on");
                    break;
                }
            // Saved after the send so the new PreviewMsg id is kept for reply-fixes and button
            // removal.
            j.Save();
            if (auto) ToClient(j, "client_review", "Your design is ready 🎨 Please check it below, then approve it or ask for a change.", preview);
            else ToClient(j, "owner_review", null, preview);
            Log("#" + j.Id + " preview sent" + (auto ? " (and shown to the client)" : ""));
            Activity = "Idle";
            Pop("Preview #" + j.Id + " sent to Telegram");
            NotifyChanged();
        }

        private static void ResendFailed(Job j, Exception ex)
        {
            // A COMException is explained as the design app refusing while the file is still being
            // edited; other errors show their own message.
            string why = (ex is COMException)
                ? j.AppName + " refused the export - finish editing first (leave the group / PowerClip you are inside, close any open dialog)"
                : ex.Message;
            Log("#" + j.Id + " updated preview NOT sent: " + ex);
            Activity = "Idle";
            Pop("#" + j.Id + " not sent: " + why);
            NotifyChanged();
            // The Telegram notice is best effort; its failure is ignored.
            try { tg.Send(owner, "⚠\uFE0F #" + j.Id + " updated preview not sent: " + why + ". Then press 📤 Send updated preview again."); }
            catch { }
        }

        private static void Failed(Job j, Exception ex)
        {
            j.Status = "failed"; j.Error = ex.Message; j.Save();
            Voice.Say("failed");
            // No message is passed, so Telegram clients are not told; web orders get the failed
            // status on their page.
            ToClient(j, "failed", null);
            Log("#" + j.Id + " FAILED: " + ex);
            Activity = "Idle";
            Pop("#" + j.Id + " failed: " + ex.Message);
            try
            {
                // Telegram orders get a Try again button that runs redo; web orders are retried
                // from the admin page.
                tg.Send(owner, "⚠\uFE0F #" + j.Id + " failed: " + ex.Message + (j.Web ? "\nTry again on the admin page: " + AdminUrl : ""),
                    j.Web ? null : Telegram.Keyboard(new[] { "🔁 Try again", "prev:redo:" + j.Id }));
            }
            catch { }
        }

        /// <summary>Start a design from the desktop window - the same queueing,
        /// previewing and Telegram notifications as a Telegram order, without
        /// pressing [Yes] (clicking Design is the approval). Returns the job.</summary>
        public static Job NewDeskJob(string client, string app, string garment, string mode,
            string mockup, string team, List<string[]> logos, List<string> details, string parts,
            string layer = null, string rushId = null, string vector = null)
        {
            var job = new Job
            {
                Id = NewJobId(),
                Status = "queued",
                ClientName = (string.IsNullOrWhiteSpace(client) ? "Walk-in" : client.Trim())
                             + (rushId != null ? " (phone)" : " (desktop)"),
            };
            job.Dir = Path.Combine(Root, "jobs", job.Id);
            Voice.Say("new");
            Directory.CreateDirectory(job.Dir);
            job.Mockup = Path.Combine(job.Dir, "mockup" + Path.GetExtension(mockup));
            File.Copy(mockup, job.Mockup, true);

            var logolist = new List<object>();
            int n = 0;
            // Logos are used only in custom mode; other modes get none. Each entry is [file path,
            // spot id].
            foreach (var l in mode == "custom" ? logos : new List<string[]>())
            {
                n++;
                string saved = Path.Combine(job.Dir, "logo-" + n + "-original" + Path.GetExtension(l[0]));
                string clean = Path.Combine(job.Dir, "logo-" + n + ".png");
                File.Copy(l[0], saved, true);
                Engine.RunSync(new[] { "logo-clean", "--in", saved, "--out", clean }, 60000);
                job.Logos.Add(new Dictionary<string, object> {
                    { "file", File.Exists(clean) ? clean : saved }, { "spot", l[1] }, { "note", "" } });
                logolist.Add(new Dictionary<string, object> { { "image", n }, { "spot", l[1] }, { "note", "" } });
            }

            // same shape as a chat order, plus the mode and the app
            var od = new Dictionary<string, object>
            {
                { "garment", garment }, { "mockup_image", 1 },
                { "team_name", mode == "custom" ? team ?? "" : "" },
                { "logos", logolist }, { "player_name", "" }, { "player_number", "" },
                { "revisions", "" },
                { "instructions", string.Join("; ", details) },
                { "mode", mode }, { "app", app == "photoshop" ? "photoshop" : app == "illustrator" ? "illustrator" : "corel" },
            };
            if (mode == "asis") od["as_is"] = "yes";
            if (rushId != null) od["rush_id"] = rushId;
            // parts is stored only for body or sleeves; any other value leaves the whole garment.
            if (parts == "body" || parts == "sleeves") od["parts"] = parts;   // layer only this part
            // layer choice: with | flat | ask (background orders have none)
            if (mode != "background")
            {
                // A named part layers that part, "none" gives a flat file and anything else asks
                // later through the layerize action; background orders get no layer key.
                if (layer == "all" || layer == "body" || layer == "sleeves" || layer == "upper" || layer == "lower") { od["layer"] = "with"; od["layer_parts"] = layer; }
                else if (layer == "none") od["layer"] = "flat";
                else od["layer"] = "ask";
            }
            // && binds before ||: a vector fill is allowed for as-is orders given layer parts, or
            // for background orders, and only as default or simple.
            if (mode == "asis" && od.ContainsKey("layer_parts") || mode == "background")
            {
                // an AI vector fill (default / simple) only for background orders
                // and layered as-is orders
                if (vector == "default" || vector == "simple") od["vector"] = vector;
            }
            job.Order = od;
            job.Details = (app == "photoshop" ? "🟦 PHOTOSHOP (.psd)\n" : app == "illustrator" ? "🟧 ILLUSTRATOR (.ai)\n" : "🟩 CORELDRAW (.cdr)\n")
                + (mode == "asis" ? "🎨 AS IS - copy the picture exactly\n" : mode == "background" ? "🟦 BACKGROUND ONLY - no text, numbers or logos\n" : "")
                + (od.ContainsKey("vector") ? "✒\uFE0F AI VECTOR background (" + vector + ")\n" : "")
                + new SalesChat { Order = job.Order }.Summary();
            lock (jobs) jobs[job.Id] = job;
            job.Save();
            Log("new desk order #" + job.Id + " for " + job.ClientName + " (" + job.Logos.Count + " logo(s))");
            // Clicking Design is the approval, so the job is accepted at once without asking the
            // owner.
            Accept(job);
            return job;
        }

        // ------------------------------------------------------------------
        // Design queue bookkeeping
        // ------------------------------------------------------------------

        private static readonly HashSet<string> queued = new HashSet<string>();

        /// <summary>An order is "queued" for as long as it is waiting for or in the
        /// designer - Redo/Fix/vectorize must not run on top of another design.</summary>
        private static bool Busy(Job j) { lock (queued) return queued.Contains(j.Id); }
        /// <summary>
        /// True while any job is claimed, or while Activity is not Idle after the claim is
        /// released.
        /// </summary>
        internal static bool Working { get { lock (queued) if (queued.Count > 0) return true; return Activity != "Idle"; } } // a job past the queue but not yet done
        /// <summary>
        /// Adds the id to queued; each work item's finally calls Release to remove it.
        /// </summary>
        private static void Claim(Job j) { lock (queued) queued.Add(j.Id); }

        // orders removed from the queue before the designer started on them
        private static readonly HashSet<string> dropped = new HashSet<string>();

        /// <summary>Take one waiting order off the designer queue. It never started
        /// designing, so the client gets no files - Redo puts it back.</summary>
        public static bool RemoveFromQueue(string id)
        {
            Job j;
            // Only a job still in the queued status can be taken off; once the worker saves
            // designing it stays.
            lock (jobs) { if (!jobs.TryGetValue(id, out j) || j.Status != "queued") return false; }
            // Marked dropped because the work item is already in designQueue and cannot be pulled
            // out; the worker sees the mark and skips it.
            lock (dropped) dropped.Add(id);     // in case the designer already picked it up
            Release(j);
            // Back to waiting_owner, from where Redo queues it again.
            j.Status = "waiting_owner";
            try { j.Save(); } catch { }
            Log("#" + id + " was taken off the queue.");
            NotifyChanged();
            return true;
        }

        private static void Release(Job j) { lock (queued) queued.Remove(j.Id); }

        private static void QueueBuild(Job j, Designer design)
        {
            // Claimed before queueing, so Busy is true from now until the worker's finally.
            Claim(j);
            // The template is chosen now, at queue time, and its file name goes into the owner's
            // notice.
            var pat = PatternFor(j);
            tg.Send(owner, "🎨 Designing #" + j.Id + " on " + Path.GetFileName(pat) + "… (about 2–4 minutes)");
            designQueue.Add(() =>
            {
                try
                {
                    // A dropped job is skipped once and its mark removed; the finally still
                    // releases it.
                    lock (dropped) if (dropped.Remove(j.Id)) { Log("#" + j.Id + " was taken off the queue - not designed."); return; }
                    // designing is saved before work starts, which is what ResumeInterrupted looks
                    // for after a crash.
                    j.Status = "designing"; j.Save();
                    Voice.Say("start");
                    ToClient(j, "designing", null);
                    Log("#" + j.Id + " pattern " + pat + " (garment: " + Json.Str(j.Order, "garment") + ")");
                    // Any exception from Build or rethrown by SendPreview marks the job failed.
                    var preview = design.Build(j, pat, Progress(j));
                    SendPreview(j, preview, "🖼 Preview #" + j.Id);
                }
                catch (Exception ex) { Failed(j, ex); }
                finally { Release(j); }
            });
        }

        /// <summary>Re-design only the named parts (body/sleeves/legs) the client
        /// asked to change.</summary>
        private static void QueueRevision(Job j, List<string> parts, string text, Designer design)
        {
            // Claims the job, then queues Revise with the named parts, the client's text and the
            // order's template; failures mark the job failed.
            Claim(j);
            tg.Send(owner, "✏\uFE0F Revising #" + j.Id + " (" + string.Join(" + ", parts) + ")…");
            designQueue.Add(() =>
            {
                try
                {
                    string preview = design.Revise(j, PatternFor(j), parts, text, Progress(j));
                    SendPreview(j, preview, "🖼 Revised preview #" + j.Id);
                }
                catch (Exception ex) { Failed(j, ex); }
                finally { Release(j); }
            });
        }

        /// <summary>Should the sales server email the file after the client approves? (on by default)</summary>
        public static bool MailApproved
        {
            // On when never set.
            get { return Reg("mailApproved", "1") == "1"; }
            // Clearing MailSettingSent makes the next web poll push the new value to the sales
            // server.
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("mailApproved", value ? "1" : "0"); MailSettingSent = false; }
        }
        public static volatile bool MailSettingSent;

        private static void QueueFix(Job j, string text, Designer design)
        {
            // Claimed before the text is parsed, so Busy is already true while the owner is told.
            Claim(j);

            // optional panel scope from the chat: "front: make the logo bigger"
            // fixes the front panel only; a reply with no prefix fixes every
            // panel of the job.
            var roles = new List<string>();
            string prompt = text;
            // "front: make the logo bigger" fixes only front with prompt "make the logo bigger";
            // harap maps to front and likod to back. Singleline lets the prompt span several
            // lines.
            var m = Regex.Match(text,
                @"^\s*(front|back|harap|likod)\s*[:\-]\s*(.+)$",
                RegexOptions.IgnoreCase |
                RegexOptions.Singleline);
            if (m.Success)
            {
                string word = m.Groups[1].Value.ToLowerInvariant();
                roles.Add(word == "front" || word == "harap" ? "front" : "back");
                prompt = m.Groups[2].Value.Trim();
            }
            else roles.AddRange(new[] { "front", "back" });

            tg.Send(owner, "✏\uFE0F Fixing #" + j.Id + " (" + string.Join(" + ", roles) + ")…");
            designQueue.Add(() =>
            {
                try
                {
                    // Fixes keep the job's own app (sameApp) so the same file type is edited.
                    string preview = design.Fix(j, PatternFor(j, true), roles, prompt, Progress(j));
                    SendPreview(j, preview, "🖼 Fixed preview #" + j.Id);
                }
                catch (Exception ex) { Failed(j, ex); }
                finally { Release(j); }
            });
        }

        private static string AdminUrl
        {
            // Built from SalesServer.Url; owner messages about web orders include it.
            get { return SalesServer.Url + "/order/admin"; }
        }

        // ------------------------------------------------------------------
        // Desk settings
        // ------------------------------------------------------------------
        public static bool BubbleOn
        {
            get { return Reg("bubble", "1") == "1"; }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("bubble", value ? "1" : "0"); }
        }

        public static bool ModelOn
        {
            get { return Reg("modelOn", "0") == "1"; }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("modelOn", value ? "1" : "0"); }
        }
        public static string SeenVersion { get { return Reg("seenVersion", ""); } set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("seenVersion", value ?? ""); } }
        /// <summary>Web orders show the preview on the client's order page right away;
        /// off, the owner sends it from the admin page.</summary>
        public static bool AutoPreview { get { return Reg("autoPreview", "1") == "1"; } set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("autoPreview", value ? "1" : "0"); } }

        /// <summary>The CorelDRAW file version to save as (20 by default).</summary>
        public static int CdrVersion
        {
            // A stored value that is not an integer reads as 20.
            get { int v; return int.TryParse(Reg("cdrVersion", "20"), out v) ? v : 20; }
            set { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("cdrVersion", value.ToString()); }
        }

        // ------------------------------------------------------------------
        // RUSH phone orders
        //
        // The phone app's orders wait on the account server; the agent brings
        // each one here as a desk job and reports its status (and preview)
        // back to the app.
        // ------------------------------------------------------------------
        private static readonly Dictionary<string, string> rushTold = new Dictionary<string, string>();
        /// <summary>
        /// Only these statuses reach the phone app; RushFollow maps client_review to preview and
        /// rejected to failed before checking this list.
        /// </summary>
        private static readonly string[] RushStatuses = { "queued", "designing", "preview", "approved", "failed" };

        private static void StartRushOrders()
        {
            // One phone poller per process; it runs for the life of the process and idles while
            // stopped or signed out.
            if (rushPoller != null) return;
            rushPoller = new Thread(RushPoll) { IsBackground = true, Name = "phone-orders" };
            rushPoller.Start();
        }

        private static void RushPoll()
        {
            string lastError = "";
            while (true)
            {
                // Work happens only while running, not stopping and signed in; otherwise the loop
                // just sleeps.
                if (!stopping && Running && Account.SignedIn)
                {
                    try
                    {
                        var r = Account.Request("GET", "/rush/api/pending", null);
                        // A 200 reply without an orders list is treated as a 404 so the
                        // relay-missing message is shown.
                        if (r.Status == 200 && Json.Get(r.Data, "orders") == null)
                        {
                            r.Status = 404;
                            r.Message = "the phone-order relay is not on " + Account.Server + " yet.";
                        }
                        if (r.Status == 200)
                        {
                            // An error is logged only when its message changes, and one "connected
                            // again" line follows the first success after it.
                            if (lastError.Length > 0) Log("Phone orders: connected again.");
                            lastError = "";
                            foreach (var o in Json.Arr(Json.Get(r.Data, "orders")))
                                try { OnRushOrder(o); }
                                catch (Exception ex) { Log("phone order " + Json.Str(o, "id") + ": " + ex.Message); }
                            // After the pending list, every phone job's status is compared and
                            // changes are sent back.
                            RushFollow();
                        }
                        else if (r.Message != lastError) { lastError = r.Message; Log("Phone orders: " + r.Message); }
                    }
                    catch (Exception ex) { Log("Phone orders: " + ex.Message); }
                }
                Thread.Sleep(RushPollMs);
            }
        }

        /// <summary>
        /// Empty for jobs that did not come from the phone app.
        /// </summary>
        private static string RushId(Job j) { return Json.Str(j.Order, "rush_id"); }

        private static void OnRushOrder(object o)
        {
            string id = Json.Str(o, "id");
            // Ids not shaped as R, six digits, a hyphen, six digits, a hyphen and four lower-case
            // hex characters are ignored.
            if (!Regex.IsMatch(id, @"^R\d{6}-\d{6}-[a-f0-9]{4}$")) return;
            // An order that already has a job is only answered with "taken" again.
            Job job = Jobs().FirstOrDefault(x => RushId(x) == id);
            if (job == null)
            {
                var order = Json.Get(o, "order");
                // Files land in a temporary phone-in\<id> folder; NewDeskJob copies them into the
                // job folder, and the finally deletes the temporary one either way.
                string dir = Path.Combine(Root, "phone-in", id);
                Directory.CreateDirectory(dir);
                try
                {
                    string mockup = RushDownload(id, Json.Str(o, "mockup"), dir);
                    var logos = new List<string[]>();
                    foreach (var l in Json.Arr(Json.Get(order, "logos")))
                        logos.Add(new[] { RushDownload(id, Json.Str(l, "file"), dir), Json.Str(l, "spot") });
                    var details = Json.Arr(Json.Get(order, "details")).Cast<object>().Select(d => Convert.ToString(d)).ToList();
                    string parts = Json.Str(order, "parts");
                    string layer = Json.Str(order, "layer");
                    // Phone orders become desk jobs: parts is body or all (all stores no parts
                    // key), an empty layer means none (flat), and the id is kept as rush_id so
                    // later polls find the job.
                    job = NewDeskJob(Json.Str(order, "client"), Json.Str(order, "app"), Json.Str(order, "garment"), Json.Str(order, "mode"),
                        mockup, Json.Str(order, "team"), logos, details, parts == "body" ? "body" : "all",
                        layer.Length > 0 ? layer : "none", id);
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
                Log("phone order " + id + " -> #" + job.Id);
                Pop("📱 New phone order #" + job.Id + " - " + job.ClientName);
            }
            // taken is sent on every poll that lists the order and is never recorded in rushTold.
            RushTell(id, job, "taken");
        }

        private static string RushDownload(string id, string name, string dir)
        {
            // Only names of 1 to 40 lower-case letters, digits or hyphens with a png, jpg, jpeg or
            // webp extension are fetched; a name with a slash or dots elsewhere throws before any
            // request.
            if (!Regex.IsMatch(name ?? "", @"^[a-z0-9-]{1,40}\.(png|jpe?g|webp)$"))
                throw new Exception("bad file name in the order: " + name);
            // The file comes from the account server with the account token in the x-auth-token
            // header and a 60-second timeout.
            var req = (HttpWebRequest)WebRequest.Create(Account.Server + "/rush/api/orders/" + id + "/files/" + name);
            req.Timeout = 60000;
            req.UserAgent = "CORELDRAW-AI-LAYOUT/1.0";
            req.Headers["x-auth-token"] = Account.Token;
            string path = Path.Combine(dir, name);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var f = File.Create(path))
                s.CopyTo(f);
            return path;
        }

        /// <summary>Tells the phone app each status change of its orders once.</summary>
        private static void RushFollow()
        {
            foreach (var j in Jobs())
            {
                string id = RushId(j);
                if (id.Length == 0) continue;
                // Statuses outside RushStatuses after mapping, such as waiting_owner, are not
                // reported.
                string status = j.Status == "client_review" ? "preview" : j.Status == "rejected" ? "failed" : j.Status;
                if (Array.IndexOf(RushStatuses, status) < 0) continue;
                string told;
                // A status is sent when it differs from the last one the app accepted for this
                // job.
                if (!rushTold.TryGetValue(j.Id, out told) || told != status) RushTell(id, j, status);
            }
        }

        private static void RushTell(string id, Job j, string status)
        {
            var data = new Dictionary<string, object> {
                { "status", status }, { "jobId", j.Id }, { "note", status == "failed" ? j.Error ?? "" : "" } };
            if (status == "preview")
            {
                string preview = Path.Combine(j.Dir, "preview.png");
                // A preview status carries the whole preview.png as base64 when the file exists.
                if (File.Exists(preview)) data["preview"] = Convert.ToBase64String(File.ReadAllBytes(preview));
            }
            var r = Account.Request("POST", "/rush/api/orders/" + id + "/status", data);
            // 200 or 404 both count as delivered, so an order the relay no longer knows is not
            // retried; any other reply is logged and the next follow tries again.
            if (r.Status == 200 || r.Status == 404)
            {
                if (status != "taken") rushTold[j.Id] = status;
            }
            else Log("phone order " + id + ": could not send the status (" + r.Message + ")");
        }

        // ------------------------------------------------------------------
        // WEB CUSTOMER ORDERS - orders made on the sales server's order page.
        // The agent brings each order down, cleans the logos, and queues it
        // like any other job; status, previews and the approved file go back.
        //
        // Wire contract:
        //   GET  /api/sales-agent/pending -> waiting orders + their chat / decisions / commands
        //   GET  /api/sales-agent/orders/:id/file/:name -> an uploaded file
        //   POST /api/sales-agent/orders/:id/ack  { what } -> that event is handled
        // ------------------------------------------------------------------
        // "ok", "off" or the last error of the web-order poll - shown by the desk
        public static string WebState = "";
        /// <summary>
        /// Keys of web events already acted on, such as "&lt;id&gt;#chat@&lt;at&gt;"; a key is
        /// removed once the server acknowledges, and kept while the ack fails so the event is not
        /// acted on twice.
        /// </summary>
        private static readonly HashSet<string> webHandled = new HashSet<string>();
        // one worker sends the status updates in order, so an older one cannot
        // overtake a newer one
        private static readonly BlockingCollection<Action> webOut = new BlockingCollection<Action>();
        private static Thread webSender;

        private static void SetWebState(string s)
        {
            // Changed fires only when the shown state really changes.
            if (s != WebState) { WebState = s; NotifyChanged(); }
        }

        private static void StartWebOrders()
        {
            if (webPoller != null) return;
            // Without a configured sales server, web orders stay off for this process and the
            // state shows "off".
            if (!SalesServer.Configured)
            {
                SetWebState("off");
                Log("Web orders off: no sales server agent key in HKCU\\Software\\JECDLAYOUT\\Agent\\salesKey.");
                return;
            }
            webPoller = new Thread(WebPoll) { IsBackground = true, Name = "web-orders" };
            webPoller.Start();
        }

        private static void WebPoll()
        {
            string lastError = "";
            while (true)
            {
                // Requests go out even when the agent is not running; only stopping pauses them.
                if (!stopping)
                {
                    var r = SalesServer.Request("GET", "/api/sales-agent/pending");
                    // A 200 reply without data is treated as coming from the wrong server.
                    if (r.Status == 200 && r.Data == null)
                    {
                        r.Status = 404;
                        r.Message = SalesServer.Url + " is not the OBTANO sales server.";
                    }
                    SetWebState(r.Status == 200 ? "ok" : r.Message);
                    if (r.Status == 200)
                    {
                        if (lastError.Length > 0) Log("Web orders: connected again.");
                        lastError = "";
                        // The mail setting is pushed once per process, and again after
                        // MailApproved changes.
                        if (!MailSettingSent) PushMailSetting();
                        // Each order is handled on its own; one that throws is logged and the rest
                        // still run.
                        foreach (var o in Json.Arr(Json.Get(r.Data, "orders")))
                            try { OnWebOrder(o); }
                            catch (Exception ex) { Log("web order " + Json.Str(o, "id") + ": " + ex.Message); }
                    }
                    else if (r.Message != lastError) { lastError = r.Message; Log("Web orders: " + r.Message); }
                }
                Thread.Sleep(WebPollMs);
            }
        }

        private static void PushMailSetting()
        {
            bool on = MailApproved;
            var r = SalesServer.Request("POST", "/api/sales-agent/settings", new Dictionary<string, object> { { "mailApproved", on } });
            if (r.Status == 200)
            {
                MailSettingSent = true;
                Log("Web: email after approval is " + (on ? "ON" : "OFF") + ".");
                return;
            }
            // A 404 also marks it sent so an older server is not asked every poll; other failures
            // try again on the next poll.
            if (r.Status == 404)
            {
                MailSettingSent = true;
                Log("Web: this sales server has no email switch yet (update it) - it still emails after approval.");
            }
        }

        /// <summary>
        /// Handles one listed order in a fixed order: client chat, a new order, a request for a
        /// person, an artist's change, admin commands, then the client's decision. Each event acts
        /// once through its webHandled key and is acknowledged to the server.
        /// </summary>
        private static void OnWebOrder(object o)
        {
            string id = Json.Str(o, "id");
            Job job;
            lock (jobs) jobs.TryGetValue(id, out job);

            // a chat message from the client
            var chat = Json.Get(o, "chat");
            if (chat != null)
            {
                // The key includes the event time, so a later message on the same order counts as
                // new.
                string chatKey = id + "#chat@" + Json.Str(chat, "at");
                bool fresh;
                lock (webHandled) { fresh = !webHandled.Contains(chatKey); webHandled.Add(chatKey); }
                if (fresh)
                {
                    tg.Send(owner, "💬 #" + id + " " + Json.Str(o, "name") + ":\n“" + Json.Str(chat, "text") + "”\n\nAnswer on the admin page:\n" + AdminUrl);
                    Log("#" + id + " client message: " + Json.Str(chat, "text"));
                    Pop("💬 #" + id + " " + Json.Str(o, "name") + " wrote");
                }
                // The chat ack is sent on every poll that lists the message, whether it was new or
                // not.
                SalesServer.Request("POST", "/api/sales-agent/orders/" + id + "/ack", new Dictionary<string, object> { { "what", "chat" } });
            }

            if (Json.Str(o, "status") == "new")
            {
                // A new order creates its job once; later polls only resend waiting_owner while
                // the job still has that status.
                if (job == null) job = NewWebJob(o);
                if (job.Status == "waiting_owner") ToClient(job, "waiting_owner", null);
                // A new order returns here, so its other events wait for a later poll.
                return;
            }

            // the client asks a person to make the change
            var human = Json.Get(o, "human");
            if (human != null)
            {
                string humanKey = id + "#human@" + Json.Str(human, "at");
                bool fresh;
                lock (webHandled) { fresh = !webHandled.Contains(humanKey); webHandled.Add(humanKey); }
                if (fresh)
                {
                    // The job moves to human_edit only when the server also reports that status.
                    if (job != null && Json.Str(o, "status") == "human_edit") { job.Status = "human_edit"; job.Save(); }
                    tg.Send(owner, "🙋 #" + id + " - the client asks a PERSON to change it (they were told about 5 minutes):\n“" + Json.Str(human, "text")
                        + "”\n👤 " + Json.Str(o, "name") + " · " + WebContact(o) + "\n\nGive it to an artist on the admin page:\n" + AdminUrl);
                    Log("#" + id + " client asks a person: " + Json.Str(human, "text"));
                    Pop("🙋 #" + id + " wants a person to change it");
                }
                bool sent = true;
                // The job's .cdr is uploaded for the artist on every poll until it succeeds; the
                // #cdr key makes a failure log only once.
                if (job != null && File.Exists(job.Cdr))
                {
                    var up = SalesServer.Upload("/api/sales-agent/orders/" + id + "/cdr", job.Cdr);
                    sent = up.Status == 200;
                    bool tried;
                    lock (webHandled) { tried = webHandled.Contains(humanKey + "#cdr"); webHandled.Add(humanKey + "#cdr"); }
                    if (sent) Log("#" + id + " job.cdr sent for the artist.");
                    else if (!tried) Log("#" + id + " job.cdr for the artist: " + up.Message + " (trying again)");
                }
                // The event is acknowledged only once the file went up, or when there is no job or
                // .cdr to send.
                if (sent) WebAck(id, humanKey, "human");
            }

            // an artist sent their change to the client
            var artist = Json.Get(o, "artistDone");
            if (artist != null)
            {
                string artistKey = id + "#artist@" + Json.Str(artist, "at");
                bool fresh;
                lock (webHandled) { fresh = !webHandled.Contains(artistKey); webHandled.Add(artistKey); }
                // The artist's .cdr replaces job.Cdr once per event, after the old one is copied
                // to job-before-artist-HHmmss.cdr.
                if (job != null && Json.Str(artist, "cdr").Length > 0 && fresh)
                {
                    string keep = Path.Combine(job.Dir, "job-before-artist-" + DateTime.Now.ToString("HHmmss") + ".cdr");
                    try { if (File.Exists(job.Cdr)) File.Copy(job.Cdr, keep); }
                    catch (Exception ex) { Log("#" + id + " keep old job.cdr: " + ex.Message); }
                    var down = SalesServer.Download("/api/sales-agent/orders/" + id + "/artist-cdr", job.Cdr);
                    if (down.Status != 200)
                    {
                        // A failed download frees the key and returns without an ack, so the whole
                        // event is tried again on the next poll.
                        lock (webHandled) webHandled.Remove(artistKey);
                        Log("#" + id + " artist's .cdr: " + down.Message);
                        return;
                    }
                    // The artist's file is now the design that the next approval must send.
                    ForgetFinal(job);   // the artist's design is the one the next approval sends
                }
                if (fresh)
                {
                    if (job != null) { job.Status = "client_review"; job.Save(); }
                    string who = Json.Str(artist, "artist");
                    tg.Send(owner, "🎨 " + (who.Length > 0 ? who : "The artist") + " sent the change on #" + id + " to the client"
                        + (Json.Str(artist, "cdr").Length > 0 ? " (their .cdr is now job.cdr)." : " (no .cdr sent - job.cdr is the old design)."));
                    Log("#" + id + " artist " + who + " sent the change to the client");
                }
                SalesServer.Request("POST", "/api/sales-agent/orders/" + id + "/ack", new Dictionary<string, object> { { "what", "artist" } });
            }

            // buttons pressed on the admin page
            foreach (var cmd in Json.Arr(Json.Get(o, "commands")))
            {
                // Each admin command runs through Decide once; a repeat listing, such as after a
                // failed ack, is acknowledged with "done" without running it again.
                string cmdId = Json.Str(cmd, "id");
                string cmdKey = id + "#cmd@" + cmdId;
                bool fresh;
                lock (webHandled) { fresh = !webHandled.Contains(cmdKey); webHandled.Add(cmdKey); }
                string result = "done";
                if (fresh)
                {
                    result = job == null ? "this PC has no job for the order" : Decide(id, Json.Str(cmd, "action"), Json.Str(cmd, "text"));
                    Log("#" + id + " admin " + Json.Str(cmd, "action") + ": " + result);
                }
                // A successful ack frees the key.
                if (SalesServer.Request("POST", "/api/sales-agent/orders/" + id + "/ack",
                        new Dictionary<string, object> { { "what", "command" }, { "id", cmdId }, { "result", result } }).Status == 200)
                    lock (webHandled) webHandled.Remove(cmdKey);
            }

            // the client approved the design or asked for a change
            var decision = Json.Get(o, "decision");
            // Decisions need a job on this PC; without one they stay unacknowledged.
            if (decision == null || job == null) return;
            string decisionKey = id + "@" + Json.Str(decision, "at");
            bool approve = Json.Str(decision, "type") == "approve";
            bool seen;
            lock (webHandled) { seen = webHandled.Contains(decisionKey); webHandled.Add(decisionKey); }
            // For a decision seen before, an approval is acknowledged only after SendFinal reports
            // the file sent, so the server keeps listing it until then.
            if (seen)
            {
                // handled already - an approval still waits until its file is sent
                if (approve && !SendFinal(job)) return;
                WebAck(id, decisionKey);
                return;
            }
            if (approve)
            {
                job.Status = "approved"; job.Save();
                tg.Send(owner, "✅ Client approved #" + job.Id + " on the web. Saved: " + job.Doc);
                Log("#" + job.Id + " approved by the client");
                Pop("Client approved #" + job.Id);
                // If the file is not sent yet there is no ack; the next poll lands in the seen
                // branch above and retries SendFinal.
                if (!SendFinal(job)) return;
            }
            else
            {
                string text = Json.Str(decision, "text");
                string mark = Json.Str(decision, "mark");
                string note = "✏\uFE0F Client asks a change on #" + job.Id + ":\n“" + text + "”";
                // A marked picture goes to the owner with the note; if it cannot be downloaded or
                // sent, the note goes as plain text.
                if (mark.Length > 0)
                {
                    string file = Path.Combine(job.Dir, Path.GetFileName(mark));
                    try { WebDownload(id, mark, file); tg.SendPhoto(owner, file, note); }
                    catch (Exception ex) { Log("#" + job.Id + " marked fix picture: " + ex.Message); tg.Send(owner, note); }
                }
                else tg.Send(owner, note);
                Log("#" + job.Id + " client fix: " + text);
                // Only body, sleeves and legs are kept; with any of them just those parts are
                // revised, otherwise the text becomes a fix for both panels.
                var parts = (Json.Arr(Json.Get(decision, "parts")) ?? new List<object>()).Cast<object>()
                    .Select(p => Convert.ToString(p)).Where(p => p == "body" || p == "sleeves" || p == "legs").ToList();
                if (parts.Count > 0) QueueRevision(job, parts, text, design);
                else QueueFix(job, text, design);
            }
            WebAck(id, decisionKey);
        }

        /// <summary>Forgets that the final file of this order was sent, so the next
        /// approval sends it again.</summary>
        private static void ForgetFinal(Job job)
        {
            // Both the sent mark and any retry wait are cleared, so the next approval uploads at
            // once.
            lock (webHandled) webHandled.Remove(job.Id + "#final");
            lock (finalRetry) finalRetry.Remove(job.Id);
        }

        // a failed send waits a few minutes before it is tried again
        private static readonly Dictionary<string, DateTime> finalRetry = new Dictionary<string, DateTime>();

        /// <summary>Uploads the client's approved file to the sales server once per
        /// approved version (the server gives it to the client as a download and
        /// by email). False means not sent yet - try again later.</summary>
        private static bool SendFinal(Job job)
        {
            string key = job.Id + "#final";
            // Already sent for this version: true without uploading again.
            lock (webHandled) { if (webHandled.Contains(key)) return true; }
            lock (finalRetry)
            {
                DateTime wait;
                // Inside the wait after a failed send it returns false at once.
                if (finalRetry.TryGetValue(job.Id, out wait) && DateTime.Now < wait) return false;
            }
            // A missing saved document counts as done (true), so the approval is acknowledged with
            // nothing uploaded.
            if (!File.Exists(job.Doc)) { Log("#" + job.Id + " no " + Path.GetFileName(job.Doc) + " to give the client"); return true; }
            // ext is the lower-case extension without the dot, such as "cdr", passed as a query
            // value; before the upload every .txt file under the job folder is deleted, failures
            // ignored.
            string ext = Path.GetExtension(job.Doc).TrimStart('.').ToLowerInvariant();
            // leftover request files are cleared once the final goes out
            foreach (var req in Directory.GetFiles(job.Dir, "*.txt", SearchOption.AllDirectories))
                try { File.Delete(req); } catch { }
            Account.Reply r;
            try
            {
                long mb = new FileInfo(job.Doc).Length / 1048576;
                Log("#" + job.Id + " sending " + Path.GetFileName(job.Doc) + " (" + mb + " MB) to the client…");
                // A thrown upload error becomes a Status 0 reply, so it waits and retries like a
                // failed response.
                r = SalesServer.Upload("/api/sales-agent/orders/" + job.Id + "/final?ext=" + ext, job.Doc);
            }
            catch (Exception ex) { r = new Account.Reply { Status = 0, Message = ex.Message }; }
            // 404: the sales server lacks the route - wait longer before trying again
            if (r.Status != 200)
            {
                // Waits 30 minutes after a 404 and 5 after any other failure before the next try.
                int wait = r.Status == 404 ? 30 : 5;       // minutes
                lock (finalRetry) finalRetry[job.Id] = DateTime.Now.AddMinutes(wait);
                Log("#" + job.Id + " sending the file to the client: " + r.Message
                    + (r.Status == 404 ? " The sales server needs the update with the download route." : "")
                    + " (trying again in " + wait + " min)");
                return false;
            }
            // After this, the job's key keeps SendFinal from uploading again until ForgetFinal
            // clears it for an updated design (a new preview or the artist's .cdr).
            lock (webHandled) webHandled.Add(key);
            Log("#" + job.Id + " " + Path.GetFileName(job.Doc) + " sent to the client (download + email)");
            return true;
        }

        private static void WebAck(string id, string key, string what = "")
        {
            // The key is freed only when the ack returns 200.
            var r = SalesServer.Request("POST", "/api/sales-agent/orders/" + id + "/ack", new Dictionary<string, object> { { "what", what } });
            if (r.Status == 200) lock (webHandled) webHandled.Remove(key);
        }

        private static Job NewWebJob(object o)
        {
            string id = Json.Str(o, "id");
            // The id becomes the job folder name, so empty, ".", ".." and ids with characters
            // invalid in file names are refused.
            if (id.Length == 0 || id == "." || id == ".." || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new Exception("bad order id: " + id);
            var job = new Job { Id = id, Web = true, Status = "waiting_owner",
                                ClientName = Json.Str(o, "name") + " · " + WebContact(o) + " (web)" };
            job.Dir = Path.Combine(Root, "jobs", id);
            Voice.Say("new");
            Directory.CreateDirectory(job.Dir);

            string mockName = Json.Str(Json.Get(o, "files"), "mockup");
            job.Mockup = Path.Combine(job.Dir, "mockup" + Path.GetExtension(mockName));
            // The mockup keeps the extension of the uploaded file name.
            WebDownload(id, mockName, job.Mockup);

            var logolist = new List<object>();
            int logoNo = 0;
            foreach (var lg in Json.Arr(Json.Get(o, "logos")))
            {
                logoNo++;
                string fileName = Json.Str(lg, "file");
                string saved = Path.Combine(job.Dir, "logo-" + logoNo + "-original" + Path.GetExtension(fileName));
                string clean = Path.Combine(job.Dir, "logo-" + logoNo + ".png");
                WebDownload(id, fileName, saved);
                // Logos are cleaned as in chat orders, falling back to the original copy when no
                // cleaned PNG appears.
                Engine.RunSync(new[] { "logo-clean", "--in", saved, "--out", clean }, 60000);
                var ld = new Dictionary<string, object> {
                    { "file", File.Exists(clean) ? clean : saved },
                    { "spot", Json.Str(lg, "spot") }, { "note", Json.Str(lg, "note") } };
                // A placement box is passed on only when it has exactly four values.
                if (Json.Arr(Json.Get(lg, "box")).Count == 4) ld["box"] = Json.Get(lg, "box");
                job.Logos.Add(ld);
                logolist.Add(new Dictionary<string, object> {
                    { "image", logoNo }, { "spot", Json.Str(lg, "spot") }, { "note", Json.Str(lg, "note") } });
            }

            // the client's marks pass along with the positions they describe
            var details = Json.Arr(Json.Get(o, "details")).Cast<object>().Select(d => Convert.ToString(d)).ToList();
            var marks = new List<string[]>();                // [path, text] - sent to the owner only
            int n = 0;
            // Each marked picture is saved as mark-<n> with its text added to the instructions;
            // the pictures themselves go only to the owner.
            foreach (var mk in Json.Arr(Json.Get(o, "marks")))
            {
                n++;
                string fileName = Json.Str(mk, "file");
                string saved = Path.Combine(job.Dir, "mark-" + n + Path.GetExtension(fileName));
                WebDownload(id, fileName, saved);
                marks.Add(new[] { saved, Json.Str(mk, "text") });
                details.Add("On the design (marked picture " + n + "): " + Json.Str(mk, "text"));
            }

            var od = new Dictionary<string, object> {
                { "garment", Json.Str(o, "garment") }, { "mockup_image", 1 },
                { "team_name", Json.Str(o, "team") }, { "logos", logolist },
                { "player_name", "" }, { "player_number", "" }, { "revisions", "" },
                { "instructions", string.Join("; ", details) } };
            string wmode = Json.Str(o, "mode");
            // With no mode given, a true asIs flag gives asis and anything else custom.
            if (wmode.Length == 0) wmode = (Json.Get(o, "asIs") is bool && (bool)Json.Get(o, "asIs")) ? "asis" : "custom";
            od["mode"] = wmode;
            if (wmode == "asis") od["as_is"] = "yes";
            string wapp = Json.Str(o, "app");
            // app and layer_parts are set only for known values; with no app, PatternFor falls
            // back to the desk setting.
            if (wapp == "corel" || wapp == "photoshop" || wapp == "illustrator")
                od["app"] = wapp;
            string wlayer = Json.Str(o, "layer");
            if (wlayer == "all" || wlayer == "body" || wlayer == "sleeves" || wlayer == "upper" || wlayer == "lower" || wlayer == "none")
                od["layer_parts"] = wlayer;
            job.Order = od;
            // The heading lines mirror the order's choices; an unknown app shows no app line.
            job.Details = (wapp == "photoshop" ? "🟦 PHOTOSHOP (.psd)\n" : wapp == "illustrator" ? "🟧 ILLUSTRATOR (.ai)\n" : wapp == "corel" ? "🟩 CORELDRAW (.cdr)\n" : "")
                + (wmode == "asis" ? "🎨 AS IS - copy the picture exactly\n" : wmode == "background" ? "🟦 BACKGROUND ONLY - no text, numbers or logos\n" : "")
                + (wlayer == "all" ? "🧩 LAYERIZE body + sleeves\n" : wlayer == "body" ? "🧩 LAYERIZE body\n" : wlayer == "sleeves" ? "🧩 LAYERIZE sleeves only\n"
                    : wlayer == "upper" ? "🧩 LAYERIZE upper (jersey) only\n" : wlayer == "lower" ? "🧩 LAYERIZE lower (shorts) only\n"
                    : wlayer == "none" ? "🚫 NO LAYERS - flat\n" : "")
                + new SalesChat { Order = job.Order }.Summary();

            // Registered before AskOwner so commands and decisions on later polls find it.
            lock (jobs) jobs[job.Id] = job;
            AskOwner(job);
            // Marked pictures follow the order message; a failed send is skipped.
            for (int i = 0; i < marks.Count; i++)       // the marked pictures go to the owner too
                try { tg.SendPhoto(owner, marks[i][0],
                    "#" + job.Id + " 🖍\uFE0F marked picture " + (i + 1) + ": " + marks[i][1]); }
                catch { }
            return job;
        }

        private static string WebContact(object o)
        {
            string e = Json.Str(o, "email");
            // The email, or the phone when the email is empty.
            return e.Length > 0 ? e : Json.Str(o, "phone");
        }

        private static void WebDownload(string id, string name, string path)
        {
            // The name is escaped before it goes into the URL path; any non-200 reply throws.
            var r = SalesServer.Request("GET", "/api/sales-agent/orders/" + id + "/file/" + Uri.EscapeDataString(name));
            if (r.Status != 200) throw new Exception("download " + name + ": " + r.Message);
            string url = Json.Str(r.Data, "dataUrl");
            // The file arrives as a data URL, and everything after the first comma is base64:
            // "data:image/png;base64,AAAA" decodes "AAAA".
            File.WriteAllBytes(path, Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1)));
        }

        private static string DataUrl(string file)
        {
            string e = Path.GetExtension(file).ToLowerInvariant();
            // Only .png and .webp are named; every other extension is sent as image/jpeg.
            string mime = e == ".png" ? "image/png" : e == ".webp" ? "image/webp" : "image/jpeg";
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(file));
        }

        private static bool WebStatus(Job j, string status, string message, string preview)
        {
            var data = new Dictionary<string, object> { { "status", status }, { "message", message ?? "" } };
            // The preview is attached as a data URL only when the file exists; a failed post is
            // logged and returns false.
            if (!string.IsNullOrEmpty(preview) && File.Exists(preview)) data["preview"] = DataUrl(preview);
            var r = SalesServer.Request("POST", "/api/sales-agent/orders/" + j.Id + "/status", data);
            if (r.Status != 200) Log("#" + j.Id + " web status " + status + ": " + r.Message);
            return r.Status == 200;
        }

        // ------------------------------------------------------------------
        // Outgoing messages to the client - Telegram or the web page
        // ------------------------------------------------------------------

        private static void ToClient(Job j, string status, string message, string preview = null)
        {
            // Web orders go through one lazily started sender thread so status updates reach the
            // server in order; the call returns at once.
            if (j.Web)
            {
                // Locking webOut keeps two callers from starting two sender threads.
                lock (webOut)
                    if (webSender == null)
                    {
                        webSender = new Thread(() => { foreach (var work in webOut.GetConsumingEnumerable()) work(); }) { IsBackground = true, Name = "web-status" };
                        webSender.Start();
                    }
                webOut.Add(() => WebStatus(j, status, message, preview));
                return;
            }
            // Telegram clients are told only when there is a message and a known chat; a failed
            // send is logged.
            if (message == null || j.ClientChat == 0) return;
            try { tg.Send(j.ClientChat, message); }
            catch (Exception ex) { Log("#" + j.Id + " client message: " + ex.Message); }
        }

        /// <summary>Push the spot-guide diagram to the sales server, so the
        /// web order form can show it too (base64 - it is a small PNG).</summary>
        private static void UploadGuide()
        {
            // Skipped without a configured sales server or before the guide image exists.
            if (!SalesServer.Configured || !File.Exists(GuideFile)) return;
            var spots = new List<object>();
            // Spot ids and labels are paired by index, so SpotOrder and SpotLabels must line up.
            for (int i = 0; i < Designer.SpotOrder.Length; i++)
                spots.Add(new Dictionary<string, object> { { "id", Designer.SpotOrder[i] }, { "label", Designer.SpotLabels[i] } });
            var r = SalesServer.Request("POST", "/api/sales-agent/guide", new Dictionary<string, object> {
                { "image", DataUrl(GuideFile) }, { "spots", spots } });
            Log(r.Status == 200 ? "Spot guide uploaded for the web page." : "Spot guide upload: " + r.Message);
        }
    }
}
