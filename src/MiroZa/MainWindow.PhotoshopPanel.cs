/*
 * Feeds a companion side panel that reads the window's state and drives it. Read methods turn
 * jobs, the log, pattern files and the visible chat into dictionaries of plain values, and one
 * method serves image files from a few known folders. CepAct runs the panel's commands through the
 * window's own methods. The chat reader tags each button and input with an id through CepId, kept
 * in cepIds and cepById. chat_click resolves those ids through weak references, so a button can be
 * clicked only after a chat read has listed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using CorelAiLayout;

namespace MiroZa
{
    internal partial class MainWindow : Window
    {
        // =====================================================
        // COMPANION PANEL -- the side panel reads state, orders and chat
        // from here; CepAct runs its commands.
        // =====================================================
        void CepFileOut(Stream s, Dictionary<string, string> qs)
        {
            // Serves the file named by query key p. A missing or empty p, or a path outside the
            // roots or not on disk, answers 404 with an empty body.
            string p;
            if (!qs.TryGetValue("p", out p) || string.IsNullOrEmpty(p)) { CepSend(s, 404, "text/plain", new byte[0]); return; }
            // Normalising first resolves any .. segments, so the prefix test below compares the
            // resolved target against the roots.
            p = System.IO.Path.GetFullPath(p);
            // Each non-empty root is normalised and ends in exactly one backslash, so the root
            // C:\Jobs matches C:\Jobs\a.png but not C:\JobsOld\a.png.
            var roots = new[] { Agent.Root, Agent.PatternDir, AppDomain.CurrentDomain.BaseDirectory }
                .Where(r => !string.IsNullOrEmpty(r)).Select(r => System.IO.Path.GetFullPath(r).TrimEnd('\\') + "\\");
            if (!roots.Any(r => p.StartsWith(r, StringComparison.OrdinalIgnoreCase)) || !File.Exists(p)) { CepSend(s, 404, "text/plain", new byte[0]); return; }
            string ext = System.IO.Path.GetExtension(p).ToLowerInvariant();
            int w;
            // A positive w with one of the five raster extensions decodes the image scaled to that
            // width, capped at 1600: w=3000 decodes at 1600 pixels wide. With only
            // DecodePixelWidth set, WPF keeps the aspect ratio.
            if (qs.ContainsKey("w") && int.TryParse(qs["w"], out w) && w > 0 && (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".bmp"))
            {
                try
                {
                    var bi = new BitmapImage(); bi.BeginInit(); bi.UriSource = new Uri(p);
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Freeze lets the bitmap be used off the thread that created it.
                    bi.CacheOption = BitmapCacheOption.OnLoad; bi.DecodePixelWidth = Math.Min(w, 1600); bi.EndInit(); bi.Freeze();
                    var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bi));
                    // Whatever the source format, the scaled result goes out as PNG.
                    using (var m = new MemoryStream()) { enc.Save(m); CepSend(s, 200, "image/png", m.ToArray()); }
                    return;
                }
                catch { }
            }
            // If decoding throws, the empty catch falls through to here and the original bytes are
            // sent unscaled. Unknown extensions go out as application/octet-stream.
            string typ = ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".webp" ? "image/webp" : ext == ".bmp" ? "image/bmp" : "application/octet-stream";
            CepSend(s, 200, typ, File.ReadAllBytes(p));
        }

        /// <summary>
        /// Writes upper-case #RRGGBB and drops alpha, so (255, 0, 128) gives #FF0080.
        /// </summary>
        static string Hex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        /// <summary>
        /// Builds the panel's polling snapshot. since is the last log sequence number the caller
        /// saw, and only lines newer than it are returned.
        /// </summary>
        object CepState(int since)
        {
            var jobs = Agent.Jobs();
            var orders = new List<object>();
            // Only the first 200 jobs are listed, in the order Agent.Jobs returns them, but the
            // counters below count every job.
            foreach (var j in jobs.Take(200))
            {
                Color col; string label = StatusLabel(j.Status, out col); string client, contact; SplitClient(j, out client, out contact);
                orders.Add(new Dictionary<string, object> { { "id", j.Id }, { "client", client }, { "when", WhenOf(j.Id) }, { "source", j.Source }, { "status", j.Status }, { "label", label }, { "color", Hex(col) }, { "mockup", j.Mockup ?? "" } });
            }
            List<string> lines; int seq;
            // The lock reads seq and the buffer together. n is the count of new lines, clamped to
            // what the buffer holds. With seq 50, since 45 and 30 lines buffered, n is 5 and the
            // last 5 are sent. With since 0 all 30 are sent. A since above seq gives 0.
            lock (cepLog) { seq = cepLogSeq; int n = Math.Min(cepLog.Count, Math.Max(0, seq - since)); lines = cepLog.Skip(cepLog.Count - n).ToList(); }
            var pfiles = new List<object>();
            // Lists .cdr, .psd and .ai pattern files by name, sorted by full path. A directory
            // error is swallowed and the list stays empty.
            try { if (Directory.Exists(Agent.PatternDir)) foreach (var pf in Directory.GetFiles(Agent.PatternDir).Where(f => new[] { ".cdr", ".psd", ".ai" }.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f)) pfiles.Add(System.IO.Path.GetFileName(pf)); } catch { }
            // need covers the four statuses waiting on the shop, and designing includes queued.
            // logSeq is what the next call should pass as since.
            return new Dictionary<string, object>
            {
                { "title", App.AppTitle }, { "shop", App.ShopName }, { "version", Updater.Current }, { "owner", false },
                { "signed", CorelAiLayout.Account.SignedIn }, { "email", CorelAiLayout.Account.Email ?? "" }, { "credits", CorelAiLayout.Account.Credits },
                { "running", Agent.Running }, { "activity", Agent.Activity }, { "status", statusText != null ? statusText.Text : "" },
                { "need", jobs.Count(j => j.Status == "waiting_owner" || j.Status == "preview" || j.Status == "failed" || j.Status == "human_edit") },
                { "designing", jobs.Count(j => j.Status == "designing" || j.Status == "queued") },
                { "withClient", jobs.Count(j => j.Status == "client_review") },
                { "approved", jobs.Count(j => j.Status == "approved") },
                { "total", jobs.Count }, { "selected", selectedId ?? "" },
                { "orders", orders }, { "patternDir", Agent.PatternDir }, { "pattern", Agent.Pattern ?? "" }, { "patternFiles", pfiles },
                { "logSeq", seq }, { "log", lines }
            };
        }

        /// <summary>
        /// Builds the detail card for one order. An unknown id returns a dictionary whose id is
        /// empty, not null.
        /// </summary>
        object CepOrder(string id)
        {
            var j = Agent.Jobs().FirstOrDefault(x => x.Id == id);
            if (j == null) return new Dictionary<string, object> { { "id", "" } };
            Color col; string label = StatusLabel(j.Status, out col), client, contact; SplitClient(j, out client, out contact);
            // A designing or queued job counts as stranded while the agent reports Idle. It is
            // then treated as failed and gets the Try again button.
            bool stranded = (j.Status == "designing" || j.Status == "queued") && Agent.Activity == "Idle";
            bool wait = j.Status == "waiting_owner", preview = j.Status == "preview";
            bool failed = j.Status == "failed" || stranded;
            bool withClient = j.Status == "client_review";
            bool human = j.Status == "human_edit";
            // Resend is offered for human_edit and client_review, or for a failed web order whose
            // document still exists.
            bool resend = human || withClient || (failed && j.Web && File.Exists(j.Doc));
            // The preview has a fixed name in the job folder. previewAt is its UTC write time in
            // ticks, so it changes whenever the file is rewritten.
            string prev = System.IO.Path.Combine(j.Dir, "preview.png");
            return new Dictionary<string, object>
            {
                { "id", j.Id }, { "status", j.Status }, { "label", label }, { "color", Hex(col) },
                { "client", client }, { "contact", contact }, { "source", j.Web ? "web order" : (j.Desk ? "desk order" : "Telegram") }, { "when", WhenOf(j.Id) },
                { "chips", (j.Details ?? "").Split('\n').Select(x => x.Trim().TrimStart('/').Trim()).Where(x => x.Length > 0).ToList() },
                { "error", j.Status == "failed" ? (j.Error ?? "") : "" }, { "app", j.App }, { "appName", j.AppName }, { "doc", j.Doc }, { "docExists", File.Exists(j.Doc) }, { "dir", j.Dir },
                { "mockup", File.Exists(j.Mockup ?? "") ? j.Mockup : "" },
                { "preview", File.Exists(prev) ? prev : "" },
                { "previewAt", File.Exists(prev) ? File.GetLastWriteTimeUtc(prev).Ticks.ToString() : "" },
                { "working", j.Status == "designing" || j.Status == "queued" },
                { "yes", wait }, { "no", wait }, { "ok", preview }, { "okLabel", j.Web ? T("OK - send to the client") : T("OK - approve") },
                { "redo", preview || failed || withClient }, { "redoLabel", failed ? T("Try again") : Lang.L("Redo", "Rehacer", "ทำใหม่") },
                { "fix", preview || withClient }, { "resend", resend }
            };
        }

        /// <summary>
        /// Gives each UI object an id such as e1, e2, the same one each time while cepIds holds it.
        /// cepById is refreshed on every call so chat_click can find the object through a weak
        /// reference.
        /// </summary>
        string CepId(object o)
        {
            string id;
            // This method only ever increments cepNext, so it hands out no id twice.
            if (!cepIds.TryGetValue(o, out id)) { id = "e" + (++cepNext); cepIds.Add(o, id); }
            cepById[id] = new WeakReference(o);
            return id;
        }

        // A control counts as shown only when it and every parent are visible.
        static bool Shown(DependencyObject d)
        {
            // Walks upward, taking the logical parent where the visual parent is null. A null
            // start returns true.
            for (; d != null; d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
                if (d is UIElement u && u.Visibility != Visibility.Visible) return false;
            return true;
        }

        // the file behind an Image, if it has one
        static string ImgPath(Image im) { var bi = im.Source as BitmapImage; return bi != null && bi.UriSource != null && bi.UriSource.IsFile ? bi.UriSource.LocalPath : ""; }

        // the text on a button: its own text, or the texts of its content and inside it
        static string ButtonText(Button b)
        {
            // String content is returned as is. Element content is searched, itself included, for
            // TextBlocks, and their non-blank texts are joined with spaces. Other objects use
            // ToString, and null gives "".
            if (b.Content is string) return (string)b.Content;
            var d = b.Content as DependencyObject;
            return d == null ? (b.Content == null ? "" : b.Content.ToString()) :
                string.Join(" ", Enumerable.Concat(new[] { d }, Descendants(d)).OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
        }
        static IEnumerable<DependencyObject> Descendants(DependencyObject d, HashSet<DependencyObject> seen = null) // logical first, then visual ones the logical tree misses
        {
            // The shared seen set, seeded with the start node, stops a node reached through both
            // trees from being yielded or walked twice.
            seen = seen ?? new HashSet<DependencyObject> { d };
            foreach (var x in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                if (seen.Add(x)) foreach (var y in Enumerable.Concat(new[] { x }, Descendants(x, seen))) yield return y;
            // Visual children are visited after the logical ones, and only those not already seen.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
                if (seen.Add(VisualTreeHelper.GetChild(d, i))) foreach (var y in Enumerable.Concat(new[] { VisualTreeHelper.GetChild(d, i) }, Descendants(VisualTreeHelper.GetChild(d, i), seen))) yield return y;
        }

        // Flatten a composed bubble into parts: text, images and buttons in order.
        // A button carries its own click callback, so clicking it later replays it.
        void CepParts(DependencyObject d, List<object> parts, bool skipFirstImage)
        {
            // first turns true once an Image has been skipped. With skipFirstImage false it starts
            // true and no image is skipped.
            bool first = !skipFirstImage;
            var order = new List<DependencyObject>();
            // walk collects nodes in logical-tree order before any filtering, so parts keep
            // on-screen reading order.
            Action<DependencyObject> walk = null;
            walk = x => {
                order.Add(x);
                // a button is ONE part: its own text is the label. Its content
                // holds a TextBlock too, and walking into it would print the
                // label twice - once as text, once as the button.
                if (x is Button || x is TextBox || x is PasswordBox) return;
                foreach (var c in LogicalTreeHelper.GetChildren(x).OfType<DependencyObject>()) walk(c);
            };
            walk(d);
            // Each collected node becomes at most one part, and hidden nodes are dropped.
            foreach (var o in order)
            {
                if (o is Button b)
                {
                    // only the button actually on screen
                    if (!Shown(b)) continue;
                    // picked: a teal gradient background (high green, low red)
                    var g = b.Background as System.Windows.Media.LinearGradientBrush;
                    // A first stop of R 40, G 180 counts as picked, while R 200, G 180 does not. A
                    // solid brush never does.
                    bool picked = g != null && g.GradientStops.Count > 0 && g.GradientStops[0].Color.G > 150 && g.GradientStops[0].Color.R < 120;
                    // Disabled buttons are still listed with on false, and chat_click refuses them
                    // later.
                    parts.Add(new Dictionary<string, object> { { "t", "btn" }, { "id", CepId(b) }, { "label", ButtonText(b) }, { "on", b.IsEnabled }, { "picked", picked } });
                }
                else if (o is TextBox tb) { if (Shown(tb)) parts.Add(new Dictionary<string, object> { { "t", "input" }, { "id", CepId(tb) }, { "value", tb.Text ?? "" }, { "pw", false } }); }
                else if (o is PasswordBox pb) { if (Shown(pb)) parts.Add(new Dictionary<string, object> { { "t", "input" }, { "id", CepId(pb) }, { "value", "" }, { "pw", true } }); }
                else if (o is TextBlock tx) { if (Shown(tx) && !string.IsNullOrWhiteSpace(tx.Text) && !(LogicalTreeHelper.GetParent(tx) is Button)) parts.Add(new Dictionary<string, object> { { "t", "text" }, { "s", tx.Text } }); }
                else if (o is Image im) { if (!first) { first = true; continue; }
                    // Images with no file behind them give an empty path and are left out.
                    string p = ImgPath(im); if (p.Length > 0 && Shown(im)) parts.Add(new Dictionary<string, object> { { "t", "img" }, { "p", p } }); }
            }
        }

        /// <summary>
        /// Sorts each visible child of chatList into one of three kinds. A DockPanel whose first
        /// child is a Border holding an Image is bot: that picture becomes face and the second
        /// child holds the message. A right-aligned Border is me, and anything else is ui.
        /// </summary>
        object CepChat()
        {
            var items = new List<object>();
            if (chatList != null) foreach (UIElement child in chatList.Children)
            {
                if (child.Visibility != Visibility.Visible) continue;
                var parts = new List<object>(); string k, face = "";
                var dock = child as DockPanel; var bub = child as Border;
                if (dock != null && dock.Children.Count >= 2 && dock.Children[0] is Border && ((Border)dock.Children[0]).Child is Image)
                {
                    k = "bot"; face = ImgPath((Image)((Border)dock.Children[0]).Child); CepParts(dock.Children[1], parts, false);
                }
                else if (bub != null && bub.HorizontalAlignment == HorizontalAlignment.Right)
                {
                    k = "me"; CepParts(bub, parts, false);
                }
                else { k = "ui"; CepParts(child, parts, false); }
                // Children that flatten to no parts are left out entirely.
                if (parts.Count > 0) items.Add(new Dictionary<string, object> { { "k", k }, { "face", face }, { "parts", parts } });
            }
            // text and image report whether the chat currently has text or image handlers set.
            return new Dictionary<string, object> {
                { "items", items }, { "canBack", backBtn != null && backBtn.IsEnabled }, { "lang", langBtn != null ? ButtonText(langBtn) : "" }, { "account", accountLine != null ? accountLine.Text : "" },
                { "text", onChatText != null }, { "image", onChatImage != null }
            };
        }

        /// <summary>
        /// Runs one panel command and returns ok true or an Err dictionary. id names an order for
        /// order commands, and an id from CepId for chat_click.
        /// </summary>
        object CepAct(object d)
        {
            string cmd = Json.Str(d, "cmd"), id = Json.Str(d, "id");
            var ok = new Dictionary<string, object> { { "ok", true } };
            // find calls Agent.Jobs afresh each time rather than keeping one job.
            Func<Job> find = () => Agent.Jobs().FirstOrDefault(j => j.Id == id);
            switch (cmd)
            {
                case "select":
                    // Selecting here keeps the window's detail card on the order the panel acted
                    // on.
                    selectedId = id; Refresh(); ShowDetail();
                    return ok;
                case "answer": { // the detail card's own buttons
                    string action = Json.Str(d, "action");
                    if (find() == null) return Err("Order not found");
                    selectedId = id; Refresh(); ShowDetail();
                    if (action == "redo")
                    {
                        // ask why; answering with nothing = cancelled, nothing sent
                        Front();
                        string rd = AskRedoPlan(find());
                        if (rd == null) return new Dictionary<string, object> { { "ok", false }, { "error", "cancelled" } };
                        Answer("redo", rd);
                    }
                    else if (action == "fix") { string t = Json.Str(d, "text"); if (string.IsNullOrWhiteSpace(t)) return Err("Type what to fix first."); Answer("fix", t); }
                    else if (action == "yes" || action == "no" || action == "ok" || action == "resend") Answer(action, null);
                    else return Err("unknown action");
                    return ok;
                }
                // The folder is quoted so a path with spaces reaches explorer as one argument. An
                // unknown id still returns ok.
                case "open_folder": { var j = find(); if (j != null) Process.Start("explorer.exe", "\"" + j.Dir + "\""); return ok; }
                case "open_doc": { var j = find(); if (j != null) OpenFile(j.Doc); return ok; }
                case "chat_click": { // card buttons replay the desk's own callback
                    var inputs = Json.Obj(Json.Get(d, "inputs")); // visible inputs first, so a button reads what was typed
                    foreach (var kv in inputs)
                    {
                        WeakReference wr;
                        // Ids that were never issued, or whose object has been collected, are
                        // skipped without error.
                        if (!cepById.TryGetValue(kv.Key, out wr) || !wr.IsAlive) continue;
                        if (wr.Target is TextBox) ((TextBox)wr.Target).Text = Convert.ToString(kv.Value);
                        else if (wr.Target is PasswordBox) ((PasswordBox)wr.Target).Password = Convert.ToString(kv.Value);
                    }
                    WeakReference w;
                    // The target must still be alive and a Button. Otherwise the chat has been
                    // rebuilt since the panel last read it.
                    if (!cepById.TryGetValue(id, out w) || !(w.Target is Button)) return Err("That button is gone - the chat moved on");
                    var b = (Button)w.Target;
                    if (!b.IsEnabled) return Err("not available now");
                    // Raising ClickEvent runs the button's Click handlers as a user click would,
                    // but does not execute a bound Command.
                    b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, b));
                    return ok;
                }
                case "chat_text":
                    // The text is placed in chatInput before SendChatText is called.
                    chatInput.Text = Json.Str(d, "text");
                    SendChatText();
                    return ok;
                case "chat_image":
                { string pth = Json.Str(d, "path"); if (!File.Exists(pth)) return Err("Picture not found"); GotChatImage(pth); return ok; }
                case "chat_new":
                    DeskStart();
                    return ok;
                case "chat_back":
                    DeskBack();
                    return ok;
                case "lang":
                    NextLang();
                    return ok;
                case "account":
                    Front();
                    DeskAccountClick();
                    return ok;
                case "pattern_dir":
                { string pd = Json.Str(d, "path"); if (!Directory.Exists(pd)) return Err("Folder not found"); Agent.PatternDir = pd; return ok; }
                case "pattern_default":
                { string pf = Json.Str(d, "path"); if (!File.Exists(pf)) return Err("File not found"); Agent.SetPattern(pf); return ok; }
                case "pattern_upload":
                    Front();
                    UploadPattern();
                    return ok;
                case "pattern_open":
                    if (Directory.Exists(Agent.PatternDir)) Process.Start("explorer.exe", "\"" + Agent.PatternDir + "\"");
                    return ok;
                case "startstop":
                    // Replays the window's own start/stop button, so both paths share its Click
                    // handler.
                    startStop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, startStop));
                    return ok;
                case "settings":
                    Front();
                    ShowSettings();
                    return ok;
                case "show":
                    Front();
                    return ok;
                default:
                    // The error names the unrecognised command, and an empty cmd ends up here too.
                    return Err("unknown command " + cmd);
            }
        }

        /// <summary>
        /// Same shape as the ok reply, but ok is false and an error message is added.
        /// </summary>
        static Dictionary<string, object> Err(string e) { return new Dictionary<string, object> { { "ok", false }, { "error", e } }; }

        // panel actions must surface the window
        void Front()
        {
            // The window is shown and restored before Activate, so it comes up at normal size.
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
    }
}
