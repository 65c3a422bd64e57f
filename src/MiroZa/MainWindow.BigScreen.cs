/*
 * Adds two features to the main window: a full-screen board of jobs and a loopback HTTP bridge for
 * a Photoshop panel. ToggleBigScreen builds a borderless maximized window, then FillBigScreen runs
 * at once and every 5 seconds. It rebuilds the tiles only when the id:status signature changes,
 * and PickBig highlights one tile and fills the detail area. The big screen, the main window and
 * the bridge share selectedId, and OpenBigPick hands the pick back to the main window.
 * StartCepBridge writes a port and token file and starts an accept thread; each request is parsed
 * by hand in CepServe and answered on the window thread through OnUi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CorelAiLayout;

namespace MiroZa
{
    internal partial class MainWindow : Window
    {
        const int CrLayerAll = 102;

        string selectedId;                // the row the layout, order and save all act on

        // One window, two lives: compact for the everyday work, fullscreen when someone
        // walks up and should see it too. Same model, just more room and far more legible.
        Window bigWin;
        /// <summary>
        /// Ticks every 5 seconds while the big screen is open; the Closed handler stops it and sets
        /// it to null.
        /// </summary>
        System.Windows.Threading.DispatcherTimer bigTimer;
        /// <summary>
        /// The horizontal row of tile chips, rebuilt by FillBigScreen; null whenever the big screen
        /// is closed.
        /// </summary>
        StackPanel bigTiles;
        Border bigHero, bigShot;
        TextBlock bigName, bigState, bigClock, bigEmpty;
        /// <summary>
        /// One of "working", "queue" or "approved". The Closed handler does not reset it, so
        /// reopening the big screen shows the last tab chosen.
        /// </summary>
        string bigTab = "working";
        /// <summary>
        /// Maps a job id to its outer chip Border. It is rebuilt together with the tiles, and
        /// PickBig ignores any id that is not in it.
        /// </summary>
        readonly Dictionary<string, Border> bigTileOf = new Dictionary<string, Border>();
        /// <summary>
        /// An empty bigShownId means no tile is highlighted. bigSig is the last id:status signature
        /// that FillBigScreen built tiles for.
        /// </summary>
        string bigShownId = "", bigSig = "";

        // ---------- F9 BIG SCREEN ----------
        // A full-screen view of the same rows, for a show-and-tell next to the machine.
        // Same model, same actions: Enter or a double click opens the pick in the window.
        void ToggleBigScreen()
        {
            // A second toggle closes the window, and the Closed handler resets all big-screen
            // state.
            if (bigWin != null) { bigWin.Close(); return; }

            var root = new Grid { Background = Theme.B(Ui.Bg) };

            // Starts invisible; only PickBig fades it in, to between .18 and .42 opacity.
            bigHero = new Border
            {
                Opacity = 0,
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 22, KernelType = System.Windows.Media.Effects.KernelType.Gaussian }
            };
            root.Children.Add(bigHero);
            // A veil between photo and chrome, so the tiles stay legible over a gorgeous hero.
            root.Children.Add(new Border { Background = new LinearGradientBrush(
                Color.FromArgb(232, 6, 8, 12), Color.FromArgb(0x66, 6, 8, 12), 90) });

            var page = new DockPanel { Margin = new Thickness(54, 34, 54, 34) };

            // ---- bar: brand and clock left, close right
            var bar = new DockPanel();
            var bRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Your standing rides along with the tiles.
            var badge = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
            // Built once per open; the 5-second refresh does not rebuild the badge.
            badge.Content = CreditsBadge();
            bRight.Children.Add(badge);

            bigClock = new TextBlock { FontSize = 20, Foreground = Theme.B(Ui.Txt), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
            bRight.Children.Add(bigClock);
            Button close = new Button { Content = "✕", Width = 38, Height = 38, FontSize = 15, Cursor = Cursors.Hand,
                Foreground = Theme.B(Ui.Txt), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            close.Click += delegate { bigWin.Close(); };
            bRight.Children.Add(close);
            DockPanel.SetDock(bRight, Dock.Right);
            bar.Children.Add(bRight);

            var tabs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            tabs.Children.Add(BigTab("working", T("Working")));
            tabs.Children.Add(BigTab("queue", T("Queue")));
            tabs.Children.Add(BigTab("approved", T("Approved")));
            bar.Children.Add(tabs);
            DockPanel.SetDock(bar, Dock.Top);
            page.Children.Add(bar);

            // ---- the queue, big
            bigTiles = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 30, 0, 0) };
            // Vertical scrolling is off, so the tiles stay in one row that scrolls sideways.
            var tilesScroll = new ScrollViewer { Content = bigTiles, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.Transparent };
            DockPanel.SetDock(tilesScroll, Dock.Top);
            page.Children.Add(tilesScroll);

            // ---- the picked one, huge
            var detail = new StackPanel { Margin = new Thickness(4, 22, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            bigName = new TextBlock { FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Theme.B(Ui.Txt),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, ShadowDepth = 2, BlurRadius = 10, Opacity = 0.8 } };
            bigState = new TextBlock { FontSize = 15, Margin = new Thickness(0, 6, 0, 0), Foreground = Theme.B(Ui.Dim) };
            detail.Children.Add(bigName);
            detail.Children.Add(bigState);
            DockPanel.SetDock(detail, Dock.Top);
            page.Children.Add(detail);

            // The print itself is the picture worth showing up here.
            bigShot = new Border { Height = 380, Margin = new Thickness(0, 22, 0, 0),
                CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Left, Width = 380,
                BorderBrush = Theme.B(Ui.Alpha(Ui.Blue, 0x66)), BorderThickness = new Thickness(1),
                Effect = Ui.Glow(Ui.Blue, 28, .35) };
            DockPanel.SetDock(bigShot, Dock.Top);
            page.Children.Add(bigShot);

            bigEmpty = new TextBlock { FontSize = 17, Foreground = Theme.B(Ui.Dim), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            // Added undocked and last, so the DockPanel gives it the remaining space and the empty
            // message sits centred there.
            page.Children.Add(bigEmpty);

            root.Children.Add(page);

            var hint = new TextBlock { Text = T("Enter - open it in the window      Esc - back"), FontSize = 12,
                Foreground = Theme.B(Ui.Alpha(Ui.Txt, 0x77)), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 22) };
            root.Children.Add(hint);

            // Owner is set only while this window is visible, so the big screen can also open
            // while the main window is hidden.
            bigWin = new Window
            {
                Title = App.AppTitle, Content = root,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                WindowState = WindowState.Maximized, Background = Theme.B(Ui.Bg),
                ShowInTaskbar = false,
                Owner = IsVisible ? this : null
            };
            // Escape closes the big screen; Return goes through OpenBigPick, as a double click on
            // a tile does.
            bigWin.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { bigWin.Close(); }
                else if (e.Key == Key.Return) { OpenBigPick(); }
            };
            // Clearing the tile map, shown id and signature means the next open starts fresh.
            bigWin.Closed += delegate { if (bigTimer != null) { bigTimer.Stop(); bigTimer = null; } bigWin = null; bigTiles = null; bigTileOf.Clear(); bigShownId = ""; bigSig = ""; };
            // FillBigScreen returns early unless bigWin and bigTiles are set, which is why it runs
            // only after both exist. Running it before the timer starts means the window opens
            // with tiles already in place.
            FillBigScreen();
            bigTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            bigTimer.Tick += delegate { FillBigScreen(); };
            bigTimer.Start();
            bigWin.Show();
            bigWin.Activate();
        }

        /// <summary>
        /// The button's starting style depends on whether key is the current bigTab. A click sets
        /// bigTab, restyles every Button in the parent StackPanel so only the clicked one is bold,
        /// and refills the screen.
        /// </summary>
        Button BigTab(string key, string text)
        {
            var b = new Button { Content = text.ToUpperInvariant(), FontSize = 19,
                Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 30, 0), Padding = new Thickness(2, 0, 2, 0),
                Foreground = Theme.B(bigTab == key ? Ui.Txt : Ui.Alpha(Ui.Txt, 0x70)),
                FontWeight = bigTab == key ? FontWeights.Bold : FontWeights.Normal };
            b.Click += delegate
            {
                bigTab = key;
                foreach (object o in ((StackPanel)b.Parent).Children)
                {
                    Button other = o as Button;
                    if (other == null) { continue; }
                    bool on = other == b;
                    other.Foreground = Theme.B(on ? Ui.Txt : Ui.Alpha(Ui.Txt, 0x70));
                    other.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
                }
                FillBigScreen();
            };
            return b;
        }

        /// <summary>
        /// Sorts each job into one tab only: "queue" gets status queued, "approved" gets approved,
        /// and "working" gets every other status.
        /// </summary>
        List<Job> BigRows()
        {
            var all = Agent.Jobs();
            if (bigTab == "queue") { return all.Where(j => j.Status == "queued").ToList(); }
            if (bigTab == "approved") { return all.Where(j => j.Status == "approved").ToList(); }
            return all.Where(j => j.Status != "queued" && j.Status != "approved").ToList();
        }

        void FillBigScreen()
        {
            if (bigWin == null || bigTiles == null) { return; }
            // The "h:mm tt" format gives, for example, "3:07 PM".
            if (bigClock != null) { bigClock.Text = DateTime.Now.ToString("h:mm tt"); }

            var rows = BigRows();
            // Only rebuild the tiles when the set or the words changed, so the 5-second
            // refresh does not snap the row back to the top under someone who is scrolling.
            string sig = string.Join("|", rows.Select(j => j.Id + ":" + j.Status).ToArray());
            if (sig != bigSig)
            {
                bigSig = sig;
                bigShownId = "";      // the new tiles start unpicked, so the pick below is shown again
                bigTiles.Children.Clear();
                bigTileOf.Clear();
                foreach (var j in rows) { bigTiles.Children.Add(BigTile(j)); }
                bigEmpty.Text = T("Nothing here yet.");
                bigEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            string pick = selectedId;
            // Keeps the main window's selection if it has a tile on this tab. Otherwise it falls
            // back to the first row, or to "" when the tab is empty, which PickBig ignores.
            if (string.IsNullOrEmpty(pick) || !bigTileOf.ContainsKey(pick)) { pick = rows.Count > 0 ? rows[0].Id : ""; }
            if (pick != bigShownId) { PickBig(pick); }
        }

        Border BigTile(Job j)
        {
            // Only the status colour is used here; the label is thrown away.
            Color c; StatusLabel(j.Status, out c);
            var t = new Border { CornerRadius = new CornerRadius(10) };
            ImageSource img = Thumb(j);
            if (img != null)
            {
                t.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            }
            else
            {
                t.Background = Ui.Grad(Ui.Alpha(Ui.Blue, 0x40), Ui.Alpha(Ui.DeepBlue, 0x40));
                t.Child = new TextBlock { Text = "👕", FontSize = 46, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            // The emoji or nothing, with a 5-pixel status bar pinned to the bottom edge over it.
            var face = new Grid(); var emoji = t.Child; t.Child = null;
            if (emoji != null) { face.Children.Add(emoji); }
            face.Children.Add(new Border { Height = 5, VerticalAlignment = VerticalAlignment.Bottom, Background = Theme.B(c), CornerRadius = new CornerRadius(0, 0, 10, 10) });
            t.Child = face;

            // Nothing inside a tile relayouts when its colour changes.
            var chip = new Border { Width = 168, Height = 168, Margin = new Thickness(0, 0, 18, 18), CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(3), BorderBrush = Brushes.Transparent, Background = Theme.B(Ui.Card),
                Cursor = Cursors.Hand, Child = t, Tag = j.Id,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1) };
            chip.MouseLeftButtonUp += delegate { PickBig(j.Id); };
            // Hovering picks the tile too, and through PickBig it also changes selectedId for the
            // main window.
            chip.MouseEnter += delegate { PickBig(j.Id); };
            chip.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // The second press of a double click opens the pick; the first press's mouse-up
                // has already picked the tile.
                if (e.ClickCount == 2) { OpenBigPick(); }
            };
            // Later calls for the same id replace the entry, so the map always points at the
            // newest chip.
            bigTileOf[j.Id] = chip;
            return chip;
        }

        // The picked tile swells a little, the detail column below fills in. The
        // preview print goes huge; the rest is one glance.
        void PickBig(string id)
        {
            if (bigWin == null || string.IsNullOrEmpty(id)) { return; }
            Border chip;
            if (!bigTileOf.TryGetValue(id, out chip)) { return; }
            // The guards run in order: the big screen must be open, the id must have a tile, and
            // the tile must not already be shown.
            if (id == bigShownId) { return; }

            Border old;
            if (!string.IsNullOrEmpty(bigShownId) && bigTileOf.TryGetValue(bigShownId, out old)) { BigScale(old, 1, false); }
            // bigShownId moves before the job lookup. If the job has disappeared, the tile stays
            // highlighted but the details and selectedId are left as they were.
            bigShownId = id;
            BigScale(chip, 1.08, true);

            Job j = Agent.Jobs().FirstOrDefault(x => x.Id == id);
            if (j == null) { return; }
            selectedId = id;

            string name, contact; SplitClient(j, out name, out contact);
            Color c; string label = StatusLabel(j.Status, out c);
            bigName.Text = name;
            // The state line joins id, status label and WhenOf's text with spaced dots, and is
            // coloured like the tile's status bar.
            bigState.Text = "#" + j.Id + "   ·   " + label + "   ·   " + WhenOf(j.Id);
            bigState.Foreground = Theme.B(c);

            ImageSource img = Thumb(j);
            if (bigShot != null)
            {
                bigShot.Background = img != null ? new ImageBrush(img) { Stretch = Stretch.Uniform, AlignmentX = System.Windows.Media.AlignmentX.Center, AlignmentY = System.Windows.Media.AlignmentY.Center } : Theme.B(Ui.Card);
                // With no thumbnail, the preview box is collapsed instead of showing an empty
                // card.
                bigShot.Visibility = img != null ? Visibility.Visible : Visibility.Collapsed;
            }
            // The hero behind everything: the same picture, blurred and dimmed, so the
            // screen carries the work instead of sitting on flat black. Fades, never hard-cuts.
            bigHero.Background = img != null ? new ImageBrush(img) { Stretch = Stretch.Uniform, AlignmentX = System.Windows.Media.AlignmentX.Center, AlignmentY = System.Windows.Media.AlignmentY.Center } : Theme.B(Ui.Bg);
            // Each pick restarts the fade from .18 up to .42 over 0.45 seconds, so even a changed
            // picture eases in.
            bigHero.BeginAnimation(OpacityProperty, new DoubleAnimation(.18, .42, TimeSpan.FromSeconds(.45))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }
            });
        }

        /// <summary>
        /// Animates both scale axes to the given value over 0.16 seconds. It does nothing if the
        /// tile has no ScaleTransform, which BigTile always gives. A raised z-index lets the
        /// enlarged tile draw over its neighbours.
        /// </summary>
        static void BigScale(Border tile, double to, bool on)
        {
            var st = tile.RenderTransform as ScaleTransform;
            if (st == null) { return; }
            var a = new DoubleAnimation(to, TimeSpan.FromSeconds(.16)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            tile.BorderBrush = on ? Theme.B(Ui.Blue) : Brushes.Transparent;
            tile.Effect = on ? Ui.Glow(Ui.Blue, 26, .8) : null;
            Panel.SetZIndex(tile, on ? 1 : 0);
        }

        /// <summary>
        /// Does nothing until a tile is shown. It copies the pick into selectedId, closes the big
        /// screen, brings the main window back from hidden or minimized, and refreshes it.
        /// </summary>
        void OpenBigPick()
        {
            if (string.IsNullOrEmpty(bigShownId)) { return; }
            selectedId = bigShownId;
            if (bigWin != null) { bigWin.Close(); }
            if (!IsVisible) { Show(); }
            if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; }
            Activate();
            Refresh();
        }

        // ---------------- photoshop ----------------
        /// <summary>
        /// The panel inside Photoshop asks this agent what to do, instead of letting the
        /// person start a second endpoint. One localhost port, 127.0.0.1 only, and a
        /// per-run token written to a file in the agent's folder. CORS is
        /// opened because a panel's pages count as a foreign origin to a local server.
        /// </summary>
        public static string CepFile { get { return Path.Combine(Agent.Root, "cep-bridge.json"); } }

        /// <summary>
        /// Listens only on the loopback address; null if every port failed.
        /// </summary>
        TcpListener cepListener;
        /// <summary>
        /// Every request except OPTIONS must carry this token, either in the X-AL-Token header or
        /// in the t query value.
        /// </summary>
        string cepToken;
        /// <summary>
        /// Keeps the last 400 log lines, always changed under a lock on itself.
        /// </summary>
        readonly List<string> cepLog = new List<string>();
        /// <summary>
        /// Counts every line ever added, including trimmed ones. After 450 lines it is 450 while
        /// cepLog holds the last 400.
        /// </summary>
        int cepLogSeq;

        void StartCepBridge()
        {
            try
            {
                // Each Agent log line is copied into the rolling buffer that the panel can read.
                Agent.LogLine += delegate(string line)
                {
                    lock (cepLog) { cepLog.Add(line); cepLogSeq++; if (cepLog.Count > 400) { cepLog.RemoveAt(0); } }
                };

                // 18 random bytes give 24 Base64 characters with no padding. Swapping "+" and "/"
                // makes the token safe to send as a query value.
                byte[] raw = new byte[18];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) { rng.GetBytes(raw); }
                cepToken = Convert.ToBase64String(raw).Replace('+', '-').Replace('/', '_').TrimEnd('=');

                // Prefer a stable port so a panel that was opened earlier still finds us,
                // then fall back rather than refusing to start.
                foreach (int p in new[] { 47811, 47812, 47813, 0 })
                {
                    // Port 0 lets the operating system choose any free port. The first port that
                    // starts wins.
                    try { cepListener = new TcpListener(IPAddress.Loopback, p); cepListener.Start(); break; }
                    catch { cepListener = null; }
                }
                // If no port could be opened, the bridge stays off and no file is written.
                if (cepListener == null) { return; }

                // The port is read back from the listener because with port 0 it is only known
                // after Start.
                int port = ((System.Net.IPEndPoint)cepListener.LocalEndpoint).Port;
                Directory.CreateDirectory(Agent.Root);
                // The panel finds the bridge through this file: the port, the token, this process
                // id, the title and the executable path, written as UTF-8 JSON.
                File.WriteAllText(CepFile, Json.Write(new Dictionary<string, object>
                {
                    { "port", port }, { "token", cepToken },
                    { "pid", System.Diagnostics.Process.GetCurrentProcess().Id },
                    { "app", App.AppTitle },
                    { "exe", System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName }
                }), Encoding.UTF8);

                // A background thread, so it does not keep the process alive after the window
                // closes.
                new System.Threading.Thread(CepAccept) { IsBackground = true, Name = "cep-bridge" }.Start();
                Agent.Log("Photoshop panel link ready (AUTOLAYOUT-PHOTOSHOP SUBLIMATION).");
            }
            catch (Exception x) { Agent.Log("Photoshop panel link: " + x.Message); }
        }

        /// <summary>
        /// Stopping the listener makes AcceptTcpClient throw, which ends the CepAccept loop.
        /// Deleting the file keeps a panel from reading a stale port and token.
        /// </summary>
        void StopCepBridge()
        {
            try { if (cepListener != null) { cepListener.Stop(); } } catch { }
            try { File.Delete(CepFile); } catch { }
        }

        void CepAccept()
        {
            while (true)
            {
                TcpClient c;
                try { c = cepListener.AcceptTcpClient(); }
                catch { break; }
                // Each connection is served on a pool thread and always closed afterwards; errors
                // from serving are swallowed.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { CepServe(c); } catch { } finally { try { c.Close(); } catch { } } });
            }
        }

        void CepServe(TcpClient c)
        {
            // A client that stops sending makes a read fail after 15 seconds, and the connection
            // is then closed.
            c.ReceiveTimeout = 15000;
            NetworkStream s = c.GetStream();

            // Read the request head a byte at a time, so the body stays in the stream.
            var head = new MemoryStream();
            int b, blank = 0;
            while ((b = s.ReadByte()) >= 0)
            {
                head.WriteByte((byte)b);
                // Counts consecutive CR and LF bytes, so four in a row ("\r\n\r\n") end the head.
                // The head is also cut off past 64 KiB.
                blank = (b == 13 || b == 10) ? blank + 1 : 0;
                if (blank == 4 || head.Length > 65536) { break; }
            }

            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) { return; }
            string[] first = lines[0].Split(' ');
            if (first.Length < 2) { return; }
            string method = first[0], pathAndQuery = first[1];

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string l in lines.Skip(1))
            {
                int i = l.IndexOf(':');
                // Splits at the first colon, which skips blank lines. A repeated header keeps its
                // last value.
                if (i > 0) { headers[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim(); }
            }

            string body = "";
            string lenS;
            if (headers.TryGetValue("Content-Length", out lenS))
            {
                // The body is capped at 8 MiB. A non-numeric Content-Length throws here, outside
                // the try below, so the connection closes without a reply.
                int len = Math.Min(int.Parse(lenS), 8 * 1024 * 1024);
                var buf = new byte[len];
                int got = 0;
                while (got < len)
                {
                    int r = s.Read(buf, got, len - got);
                    // If the client closes early, the body is whatever arrived.
                    if (r <= 0) { break; }
                    got += r;
                }
                body = Encoding.UTF8.GetString(buf, 0, got);
            }

            string path = pathAndQuery, query = "";
            int q = pathAndQuery.IndexOf('?');
            if (q >= 0) { path = pathAndQuery.Substring(0, q); query = pathAndQuery.Substring(q + 1); }
            var qs = new Dictionary<string, string>();
            foreach (string kv in query.Split('&').Where(x => x.Length > 0))
            {
                int eq = kv.IndexOf('=');
                // For example, "?id=7&t=abc" gives id = "7" and t = "abc". A "+" becomes a space
                // only in values, and a key without "=" maps to "".
                qs[Uri.UnescapeDataString(eq < 0 ? kv : kv.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
            }

            // Preflight requests are answered before the token check, since they carry no custom
            // headers.
            if (method == "OPTIONS") { CepSend(s, 204, "text/plain", new byte[0]); return; }

            string tok;
            if (!headers.TryGetValue("X-AL-Token", out tok)) { qs.TryGetValue("t", out tok); }
            if (tok != cepToken) { CepSend(s, 403, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"bad token\"}")); return; }

            try
            {
                // /file writes its own response straight to the stream.
                if (path == "/file") { CepFileOut(s, qs); return; }

                object r;
                if (path == "/state")
                    r = OnUi<object>(() => CepState(qs.ContainsKey("since") ? int.Parse(qs["since"]) : 0));
                else if (path == "/order")
                    r = OnUi<object>(() => CepOrder(qs.ContainsKey("id") ? qs["id"] : selectedId));
                else if (path == "/chat")
                    r = OnUi<object>(CepChat);
                else if (path == "/act" && method == "POST")
                {
                    var o = Json.Parse(body);
                    r = OnUi<object>(() => CepAct(o));
                }
                else
                    r = new Dictionary<string, object> { { "error", "not found" } };

                CepSend(s, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Write(r)));
            }
            catch (Exception x)
            {
                // Any failure in the handlers becomes a 500 with the exception message as JSON.
                CepSend(s, 500, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object> { { "error", x.Message } })));
            }
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response head and then the body. Codes other than 200, 204,
        /// 403 and 404 get the reason "Error". The headers close the connection after each request,
        /// turn off caching and allow cross-origin calls.
        /// </summary>
        static void CepSend(Stream s, int code, string type, byte[] data)
        {
            string head = "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 204 ? "No Content" : code == 403 ? "Forbidden" : code == 404 ? "Not Found" : "Error") +
                "\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length +
                "\r\nConnection: close\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Headers: X-AL-Token, Content-Type\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            s.Write(h, 0, h.Length);
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        /// <summary>Run on the window thread and hand the answer back here.</summary>
        T OnUi<T>(Func<T> f) { return (T)Dispatcher.Invoke(f, TimeSpan.FromSeconds(20)); }
    }
}
