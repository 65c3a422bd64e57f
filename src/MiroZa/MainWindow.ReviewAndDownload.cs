/*
 * Runs the chat side of a design job and the download menu for a finished result. FollowDeskJobs
 * compares each tracked job's status with the last one stored in dkJobs and speaks only on a
 * change. At preview it offers layering or the review choices, and DeskReview and DeskDecide send
 * the boss's pick to Agent.Decide. DeskDecide clears the stored status after a fix, redo or
 * layerize so the next preview is announced again. ShowDownloadMenu builds one button per entry in
 * DlGroups. RunDownload then either saves PNG or JPEG locally or runs a server tool on a pool
 * thread, passing progress and the result back through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using CorelAiLayout;

namespace MiroZa
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Meant to be called repeatedly; dkJobs maps each job id the chat follows to the last
        /// status it spoke about.
        /// </summary>
        private void FollowDeskJobs()
        {
            // With nothing tracked, Agent.Jobs is not queried at all.
            if (dkJobs.Count == 0) return;
            // Only jobs already in dkJobs are handled, and the filtered list is built before the
            // body runs, so the dkJobs writes below happen against a fixed set of jobs.
            foreach (var j in Agent.Jobs().Where(x => dkJobs.ContainsKey(x.Id)).ToList())
            {
                // A status already reported is skipped, so each change produces one message even
                // when this runs many times.
                if (dkJobs[j.Id] == j.Status) continue;
                // The new status is stored before any message, so a later pass will not repeat it;
                // DeskSyncAccount runs only when the status becomes preview or failed.
                dkJobs[j.Id] = j.Status;
                if (j.Status == "preview" || j.Status == "failed") DeskSyncAccount();

                // The button and Ask lambdas below capture this id, so each choice acts on its own
                // job.
                string id = j.Id;
                if (j.Status == "designing")
                    Bot("🎨 #" + id + L(" - our designer is working on it now…",
                                       " - nuestro diseñador ya está trabajando en él…",
                                       " - นักออกแบบกำลังทำอยู่ค่ะ…"));
                else if (j.Status == "preview")
                {
                    // The preview picture is expected inside the job's folder; if it is absent the
                    // bubble goes out with no image.
                    string png = Path.Combine(j.Dir, "preview.png");
                    // Layering is offered only when the order's "layer" field is exactly "ask";
                    // otherwise the preview ends in the fix prompt.
                    bool offerLayers = Json.Str(j.Order, "layer") == "ask";
                    // Polos, T-shirts and warmers can split the body and the sleeves apart,
                    // unless the order is for the body only.
                    string garmentType = Json.Str(j.Order, "garment");
                    // Example: garment "Polo" with parts "all" gives true; "Polo" with parts
                    // "body", or "Shorts" with any parts, gives false.
                    bool hasParts = (garmentType == "Polo"
                                     || garmentType == "T-Shirt"
                                     || garmentType == "Warmer")
                                    && Json.Str(j.Order, "parts") != "body";
                    // Each L call takes the same text in English, Spanish and Thai. With layering
                    // and no parts, the text ends in "(" plus LayerCr, using 3 for shorts and 9
                    // otherwise, the same values the single layer option passes.
                    string what = L("Your design #", "¡Tu diseño #", "ดีไซน์ #") + id
                                  + L(" is ready! 🎨 Check it, boss.",
                                      " está listo! 🎨 Revísalo, jefe.",
                                      " พร้อมแล้วค่ะ! 🎨 ลองดูนะคะบอส")
                                  + (offerLayers
                                      ? (hasParts
                                          ? L("\n\nDo you want me to layerize it? Pick the parts",
                                              "\n\n¿Quieres que lo separe en capas? Elige las partes",
                                              "\n\nต้องการให้แยกเลเยอร์ไหมคะ? เลือกส่วนได้เลย")
                                          : L("\n\nDo you want me to layerize it? (",
                                              "\n\n¿Quieres que lo separe en capas? (",
                                              "\n\nต้องการให้แยกเลเยอร์ไหมคะ? (")
                                            + LayerCr(IsShorts(garmentType) ? 3 : 9, 0))
                                        + L(" - the art, text and logos each on its own layer.",
                                            " - el arte, los textos y los logos cada uno en su capa.",
                                            " - ลาย ตัวหนังสือ และโลโก้ แยกเลเยอร์ของตัวเอง")
                                      : L("\nType a fix (\"front: make the logo bigger\"), or:",
                                          "\nEscribe una corrección (\"frente: logo más grande\"), o:",
                                          "\nพิมพ์สิ่งที่ต้องแก้ (\"ด้านหน้า: ขยายโลโก้\") หรือ:"));
                    // The third argument is passed as false for this bot bubble.
                    AddBubble(what, File.Exists(png) ? png : null, false);
                    // This test must come before the hasParts branch: a Polo with parts "sleeves"
                    // also has hasParts true and would otherwise get all three part options
                    // instead of two.
                    if (offerLayers && Json.Str(j.Order, "parts") == "sleeves")
                    {
                        // A sleeves order: two doors, since it has no body.
                        Choices(LayerOpt("Yes - layerize sleeves", "Sí - mangas en capas", "ใช่ - แยกเลเยอร์แขน", 3, 0),
                            (Action)(() => DeskDecide(id, "layerize", "sleeves")),
                            LayerNo(),
                            (Action)(() => DeskReview(id, true)));
                        // No typed-text handler is set while the layer choice is open; the fix
                        // handler comes back only when DeskReview runs.
                        Ask(null);
                    }
                    else if (offerLayers && hasParts)
                    {
                        // The three part options send the scopes "all", "body" and "sleeves";
                        // LayerNo skips layering and opens the normal review with its prompt.
                        Choices(LayerOpt("Body + sleeves", "Cuerpo + mangas", "ตัวเสื้อ + แขน", 9, 3),
                            (Action)(() => DeskDecide(id, "layerize", "all")),
                            LayerOpt("Body only", "Solo cuerpo", "เฉพาะตัวเสื้อ", 9, 0),
                            (Action)(() => DeskDecide(id, "layerize", "body")),
                            LayerOpt("Sleeves only", "Solo mangas", "เฉพาะแขน", 3, 0),
                            (Action)(() => DeskDecide(id, "layerize", "sleeves")),
                            LayerNo(), (Action)(() => DeskReview(id, true)));
                        // Same as the sleeves branch: typed text has no handler until a choice is
                        // made.
                        Ask(null);
                    }
                    else if (offerLayers)
                    {
                        // Shorts, or a garment that doesn't split - one thing to layerize.
                        int cr = IsShorts(garmentType) ? 3 : 9;
                        // A single layer choice always sends scope "body", shorts included.
                        Choices(LayerOpt("Yes - layerize", "Sí - en capas", "ใช่ - แยกเลเยอร์", cr, 0),
                                (Action)(() => DeskDecide(id, "layerize", "body")),
                                LayerNo(), (Action)(() => DeskReview(id, true)));
                        // Typed text again waits for the choice.
                        Ask(null);
                    }
                    else DeskReview(id, false);
                }
                else if (j.Status == "approved")
                    Bot(L("Approved ✅ #", "Aprobado ✅ #", "อนุมัติแล้ว ✅ #") + id
                        + L(" saved: ", " guardado: ", " บันทึกที่: ") + j.Doc);
                else if (j.Status == "failed")
                {
                    Bot(L("Sorry, #", "Lo siento, #", "ขอโทษค่ะ #") + id
                        + L(" went wrong: ", " salió mal: ", " ผิดพลาด: ") + j.Error);
                    Choices(L("🔁 Try again", "🔁 Intentar de nuevo", "🔁 ลองอีกครั้ง"),
                        (Action)(() => DeskDecide(id, "redo", null)));
                }
            }
        }

        /// <summary>
        /// Shows the review choices for a previewed job and routes typed text to a "fix" decision.
        /// say is false when the prompt text was already shown, as in the preview bubble or after a
        /// declined redo.
        /// </summary>
        private void DeskReview(string id, bool say = true)
        {
            if (say) Bot(L("OK boss 👍 Type a fix (\"front: make the logo bigger\"), or:",
                           "OK jefe 👍 Escribe una corrección (\"frente: logo más grande\"), o:",
                           "โอเคค่ะบอส 👍 พิมพ์สิ่งที่ต้องแก้ (\"ด้านหน้า: ขยายโลโก้\") หรือ:"));
            // "Vectorize all" only makes sense for a vector (.cdr) design,
            // so it's only offered there.
            var job = Agent.Jobs().FirstOrDefault(x => x.Id == id);
            // If the job is no longer listed, vector is false and Vectorize all is not offered.
            bool vector = job != null && job.Doc.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase);
            // Choices takes alternating label and Action items, so the list is built in label,
            // action pairs.
            var choices = new List<object> {
                L("✅ OK - approve", "✅ OK - aprobar", "✅ โอเค - อนุมัติ"), (Action)(() => DeskDecide(id, "ok", null)) };
            if (vector)
            {
                // Inserted between approve and redo, so the button order is approve, vectorize,
                // redo.
                choices.AddRange(new object[] { L("🖊 Vectorize all", "🖊 Vectorizar todo", "🖊 แปลงเป็นเวกเตอร์ทั้งหมด"), (Action)(() => DeskDecide(id, "vectorize", null)) });
            }
            // Redo asks first; declining reopens these choices without repeating the prompt.
            choices.AddRange(new object[] { L("🔁 Redo", "🔁 Rehacer", "🔁 ทำใหม่"),
                (Action)(() => { if (ConfirmRedo(id)) DeskDecide(id, "redo", null); else DeskReview(id, false); }) });
            Choices(choices.ToArray());
            // Any typed line becomes a "fix" request for this job, carrying the text.
            Ask(t => DeskDecide(id, "fix", t));
        }

        // Starting over is never free or instant, so it's always asked first.
        // Declining reopens the review choices.
        private bool ConfirmRedo(string id)
        {
            // No is the default result, so Enter or closing the box declines the redo.
            return MessageBox.Show(this,
                L("Redo #" + id + "?\n\nThis makes the whole design again and uses credits.",
                  "¿Rehacer #" + id + "?\n\nSe hace todo el diseño de nuevo y usa créditos.",
                  "ทำใหม่ #" + id + "?\n\nจะออกแบบใหม่ทั้งหมดและใช้เครดิต"),
                L("Redo", "Rehacer", "ทำใหม่"), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Sends one decision (ok, vectorize, fix, redo or layerize) to Agent.Decide, turns its
        /// reply into words with DecideWord, and tells the boss what happens next.
        /// </summary>
        private void DeskDecide(string id, string action, string text)
        {
            // Agent.Decide runs before anything is shown, and its reply appears in the messages
            // below.
            var result = DecideWord(Agent.Decide(id, action, text));
            // A decision that sends the design back for changes makes it another round -
            // forget what the worker already reported, or the new preview is never said.
            if (action != "ok" && action != "vectorize" && dkJobs.ContainsKey(id)) dkJobs[id] = "";
            // The fix, redo and layerize messages start with this word; approval starts with a
            // thumbs-up instead.
            string head = L("Got it", "Entendido", "ได้เลยค่ะ");
            // Vectorize keeps the job in review, so it returns early with fresh choices rather
            // than the generic message.
            if (action == "vectorize")
            {
                // A reply containing "wait" or "Already", in any case, is taken to mean a
                // vectorize is already running, and the shorter do-not-press message is shown.
                bool busy = result.IndexOf("wait", StringComparison.OrdinalIgnoreCase) >= 0
                            || result.IndexOf("Already", StringComparison.OrdinalIgnoreCase) >= 0;
                Bot(busy
                    ? L("⏳ I'm vectorizing, boss — please wait a moment, don't press it again.",
                        "⏳ Estoy vectorizando, jefe — espera un momento, no lo presiones de nuevo.",
                        "⏳ กำลังแปลงเวกเตอร์อยู่ค่ะบอส — รอสักครู่ อย่ากดซ้ำนะคะ")
                    : L("⏳ I'm vectorizing all of it, boss — please wait (about a minute). CorelDRAW is tracing it and putting the vectors into the pattern on a new page. Don't press it again 🙏",
                        "⏳ Estoy vectorizando todo, jefe — espera (como un minuto). CorelDRAW lo está trazando y poniendo los vectores en el patrón en una página nueva. No lo presiones de nuevo 🙏",
                        "⏳ กำลังแปลงเป็นเวกเตอร์ทั้งหมดค่ะบอส — รอสักครู่ (ประมาณหนึ่งนาที) CorelDRAW กำลังเทรซและวางเวกเตอร์ลงในแพทเทิร์นหน้าใหม่ อย่ากดซ้ำนะคะ 🙏"));
                // Redo here, as in DeskReview, confirms first and reopens the review on decline;
                // vectorize is not offered again.
                Choices(L("✅ OK - approve", "✅ OK - aprobar", "✅ โอเค - อนุมัติ"), (Action)(() => DeskDecide(id, "ok", null)),
                    L("🔁 Redo", "🔁 Rehacer", "🔁 ทำใหม่"),
                    (Action)(() => { if (ConfirmRedo(id)) DeskDecide(id, "redo", null); else DeskReview(id, false); }));
                // Typed text still counts as a fix while the vectorize runs.
                Ask(t => DeskDecide(id, "fix", t));
                return;
            }
            // Example: action "redo" with result "Redoing" reads "Got it 🔁 Redoing #" plus id plus
            // "…"; any other action, ok included, reads "👍 " plus the result.
            Bot(action == "fix" ? head + " ✏️ " + result + " #" + id + "…"
                : action == "redo" ? head + " 🔁 " + result + " #" + id + "…"
                : action == "layerize" ? head + " 🧩 " + result + " #" + id + L("… (same design, now on layers)", "… (el mismo diseño, ahora en capas)", "… (ดีไซน์เดิม แยกเป็นเลเยอร์)")
                : "👍 " + result);
            // Only approval offers to start the next order, through DeskStart.
            if (action == "ok") Choices(L("＋ Another order", "＋ Otro pedido", "＋ ออเดอร์ถัดไป"), (Action)DeskStart);
        }

        // ================================================================ panels

        // The link the help button opens. It's never written in the source (the app
        // ships public, so the link would land in the open) - it's read from the
        // registry of each computer, and left empty where there should be no such button.
        public static string DevChatLink
        {
            // Read fresh on every get, so a registry change takes effect without restarting the
            // app.
            get
            {
                // Any registry failure yields an empty string, which callers treat as no link set.
                try
                {
                    // The subkey is opened read-only under the current user and disposed after
                    // reading.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\RushLayoutDesk\\Agent"))
                    {
                        // A missing key, a missing value or a non-string value all become null
                        // here.
                        string link = k == null ? null : k.GetValue("devChat") as string;
                        // null and whitespace-only values both end as an empty string; surrounding
                        // spaces are trimmed.
                        return (link ?? "").Trim();
                    }
                }
                catch { return ""; }
            }
        }

        // "Need help?" - a button that opens the contact link set for this computer.
        // The marks are generic (a chat-bubble emoji) and the wording is neutral -
        // it reads like any support button.
        private Button DevHelpButton()
        {
            // Icon on the left, two lines of text on the right.
            var body = new StackPanel { Orientation = Orientation.Horizontal };
            body.Children.Add(new TextBlock
            {
                Text = "💬", FontSize = 14, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Both lines go through T, and the line break keeps the label short enough for the
            // side panel.
            body.Children.Add(new TextBlock
            {
                Text = T("Need help?") + "\n" + T("Talk to the dev"),
                FontSize = 11, LineHeight = 14, TextWrapping = TextWrapping.Wrap,
                Foreground = Theme.B(Ui.Txt),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Top margin of 18 separates it from whatever sits above it in the panel.
            var b = new Button
            {
                Content = body,
                Margin = new Thickness(0, 18, 0, 0),
                Padding = new Thickness(10, 9, 10, 10),
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Ui.Gloss("#14304F", "#0B1B2C"),
                BorderThickness = new Thickness(1),
                BorderBrush = Theme.B(Ui.Alpha(Ui.Cyan, 85)),
                Foreground = Theme.B(Ui.Txt),
                Effect = Ui.Glow(Ui.Cyan, 10, 0.3)
            };
            // The link is read again at click time, not when the button is built.
            b.Click += (s, e) =>
            {
                // DevChatLink never returns null, so the Length test below is enough.
                string link = MainWindow.DevChatLink;
                // With no link, a non-error note replaces the launch.
                if (link.Length == 0)
                {
                    Note(T("Talk to the dev"), T("No contact link has been set for this copy of the app yet."), false);
                    return;
                }
                // UseShellExecute true makes the shell open the link with the computer's default
                // handler; launch failures are shown as an error note.
                try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
                catch (Exception ex) { Note(T("Talk to the dev"), ex.Message, true); }
            };
            // The caller places the button; nothing here adds it to a panel.
            return b;
        }

        // ================================================================ DOWNLOAD

        // Opens the download menu - everything in here works on the result file already made.
        private void ShowDownloadMenu()
        {
            // Guards against an empty or deleted result file before any window is built.
            if (dgOutFile.Length == 0 || !File.Exists(dgOutFile))
            {
                Note(T("Download"), T("There is no result to download yet."), false);
                return;
            }
            // Gold tints the header, the third and later group titles, paid badges and the frame.
            Color gold = Theme.Hex("#FFD60A");
            // A borderless, transparent, height-fitting dialog; it is owned by the main window
            // only when that window is visible, and centred on it.
            var win = new Window
            {
                Owner = IsVisible ? this : null,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.Height,
                Width = 400,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            // Everything inside scrolls as one panel, so long group lists stay reachable.
            var panel = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
            panel.Children.Add(new TextBlock
            {
                Text = T("UPSCALE & DOWNLOAD"), FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(gold), Margin = new Thickness(0, 0, 0, 10)
            });

            // DlGroups holds pairs: a group title, then that group's entries.
            for (int g = 0; g < DlGroups.Length; g += 2)
            {
                // Even indexes hold titles and odd indexes the Dl arrays; an odd-length DlGroups
                // would read past the end.
                string title = (string)DlGroups[g];
                // Example with three groups: g=0 gets Ui.Ok, g=2 Ui.Cyan, g=4 gold.
                Color tint = g == 0 ? Ui.Ok : g == 2 ? Ui.Cyan : gold;
                // The first title has no top margin; later ones get 12 to separate groups.
                panel.Children.Add(new TextBlock
                {
                    Text = T(title), FontSize = 9.5, FontWeight = FontWeights.Bold,
                    Foreground = Theme.B(tint), Margin = new Thickness(2, g == 0 ? 0 : 12, 0, 6)
                });
                // The entries are handled in array order.
                foreach (Dl d in (Dl[])DlGroups[g + 1])
                {
                    // A badge is green only when the entry costs 0 and its badge text is exactly
                    // "FREE"; every other badge is gold.
                    Color badgeColor = d.Cr == 0 && d.Badge == "FREE" ? Ui.Ok : gold;
                    // DockPanel lets the badge dock right while the words fill the rest of the
                    // row.
                    var row = new DockPanel();
                    var badge = new Border
                    {
                        Child = new TextBlock
                        {
                            Text = d.Badge, FontSize = 9.5, FontWeight = FontWeights.Bold,
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = Theme.B(badgeColor)
                        },
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(6, 1, 6, 2),
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = Theme.B(Ui.Alpha(badgeColor, 34)),
                        BorderThickness = new Thickness(1),
                        BorderBrush = Theme.B(Ui.Alpha(badgeColor, 136))
                    };
                    // The badge is docked and added before the words, so the words take the
                    // remaining space.
                    DockPanel.SetDock(badge, Dock.Right);
                    row.Children.Add(badge);
                    // Label above, smaller dimmed description below, both passed through T.
                    var words = new StackPanel();
                    words.Children.Add(new TextBlock
                    {
                        Text = T(d.Label), FontSize = 12, FontWeight = FontWeights.Bold,
                        Foreground = Theme.B(Colors.White)
                    });
                    words.Children.Add(new TextBlock
                    {
                        Text = T(d.Sub), FontSize = 9.5,
                        Foreground = Theme.B(Ui.Dim), Margin = new Thickness(0, 1, 0, 0)
                    });
                    // Added last, the words become the DockPanel fill child.
                    row.Children.Add(words);
                    // Stretch lets the row span the full button width, so the badge sits at the
                    // right edge.
                    var pick = new Button
                    {
                        Content = row,
                        Margin = new Thickness(0, 0, 0, 4),
                        Padding = new Thickness(10, 7, 10, 8),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Cursor = Cursors.Hand,
                        Background = Ui.Gloss("#1A1E27", "#101319"),
                        BorderThickness = new Thickness(1),
                        BorderBrush = Theme.B(Ui.Alpha(tint, 58)),
                        Foreground = Theme.B(Ui.Txt)
                    };
                    // The menu closes before RunDownload starts, so its save or confirm dialogs
                    // open without the menu on top.
                    pick.Click += (s, e) => { win.Close(); RunDownload(d); };
                    panel.Children.Add(pick);
                }
            }

            // Cancel just closes the menu; nothing is run.
            var cancel = Btn(T("Cancel"), false);
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            cancel.Margin = new Thickness(0, 12, 0, 0);
            cancel.Click += (s, e) => win.Close();
            panel.Children.Add(cancel);

            // A rounded, glowing frame whose scroll area stops at 620 pixels tall and scrolls
            // beyond that.
            var frame = new Border
            {
                Child = new ScrollViewer
                {
                    Content = panel,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    MaxHeight = 620
                },
                CornerRadius = new CornerRadius(16),
                Margin = new Thickness(16),
                Background = Ui.Gloss("#151821", "#0B0D12"),
                BorderBrush = Theme.B(Ui.Alpha(gold, 136)),
                BorderThickness = new Thickness(1.4),
                Effect = Ui.Glow(gold, 26, 0.5)
            };
            // With no title bar, dragging anywhere on the frame moves the window.
            frame.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws when the left button is not down, so any failure is ignored.
                    try { win.DragMove(); } catch { }
                }
            };
            // Escape also closes the menu without picking anything.
            win.Content = frame;
            win.KeyDown += (s, e) => { if (e.Key == Key.Escape) win.Close(); };
            // Modal: control returns here only after the menu closes.
            win.ShowDialog();
        }

        // Plain formats are saved straight from the result; the rest run on the server.
        private void RunDownload(Dl d)
        {
            // The result path is copied now; the pool-thread work below uses this copy even if
            // dgOutFile changes later.
            string from = dgOutFile;
            // Returns silently if the result is gone; the menu already checked this once.
            if (from.Length == 0 || !File.Exists(from)) return;

            // PNG and JPEG are saved locally with no confirmation and no server call.
            if (d.Kind == "png" || d.Kind == "jpeg")
            {
                bool jpeg = d.Kind == "jpeg";
                // The suggested name keeps the result's base name with the chosen extension.
                var dlg = new SaveFileDialog
                {
                    Title = T(d.Label),
                    Filter = jpeg ? "JPEG|*.jpg" : "PNG|*.png",
                    DefaultExt = jpeg ? ".jpg" : ".png",
                    FileName = Path.GetFileNameWithoutExtension(from) + (jpeg ? ".jpg" : ".png")
                };
                // Cancelling the save dialog ends the download with nothing written.
                if (dlg.ShowDialog(this) != true) return;
                try
                {
                    // JPEG is re-encoded through SaveFlatJpeg; PNG copies the result file byte for
                    // byte, overwriting any file already chosen.
                    if (jpeg) SaveFlatJpeg(from, dlg.FileName);
                    else File.Copy(from, dlg.FileName, true);
                    // Save failures, such as a locked target, become an error note under the
                    // entry's label.
                    Agent.Log(T("Saved: ") + dlg.FileName);
                    Sfx.Done();
                }
                catch (Exception ex) { Note(T(d.Label), ex.Message, true); }
                return;
            }

            // The "AUTO" badge means no fixed price; any other badge text is shown as the cost.
            string cost = d.Badge == "AUTO"
                ? T("The server measures the picture and charges from that - the exact amount is not known until it runs.")
                : T("Cost:") + "  " + d.Badge;
            // Server work runs only after this confirmation; declining leaves everything
            // unchanged.
            if (!Confirm(T(d.Label),
                         T(d.Sub) + "\n\n" + T("Picture:") + "  " + Path.GetFileName(from) + "\n" + cost,
                         T("Run it"), T("Cancel"), Theme.Hex("#FFD60A")))
                return;

            // The dgButtons are disabled while the job runs and re-enabled on both success and
            // failure.
            foreach (var b in dgButtons) b.IsEnabled = false;
            DgWait(true, T(d.Label) + "…");
            // The log keeps the raw label, untranslated, plus the badge.
            Agent.Log(d.Label + ": " + Path.GetFileName(from) + "  (" + d.Badge + ")");
            Sfx.Start();

            // Wraps the menu entry in a DgTools.Tool; the Id is "dl-" plus the label and Operation
            // is always "layout".
            var tool = new DgTools.Tool
            {
                Id = "dl-" + d.Label,
                Label = d.Label,
                ToolId = d.ToolId,
                Operation = "layout",
                Provider = d.Provider,
                Model = d.Model,
                Cost = d.Badge,
                Note = d.Sub
            };
            // Read on the UI thread, then used by the worker.
            bool esrgan = d.Kind == "esrgan";
            // The server call runs on a pool thread so the window stays responsive.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Only one of these ends up set; the UI continuation below checks error first.
                string outFile = null, error = null;
                try
                {
                    // The esrgan kind goes to Upscaler.RunCloudOnly; every other kind goes to
                    // DgTools.Run.
                    if (esrgan) outFile = Upscaler.RunCloudOnly(from);
                    else outFile = DgTools.Run(tool, from, "", line =>
                    {
                        // Each progress line is logged and also shown in the wait display through
                        // the Dispatcher, since this callback runs off the UI thread.
                        Agent.Log(line);
                        Dispatcher.BeginInvoke(new Action(() => DgWait(true, line)));
                    });
                }
                catch (Exception ex) { error = ex.Message; }

                // All UI work after the run goes back through the Dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Buttons and the wait display are restored before the outcome is checked, so
                    // a failure also unlocks them.
                    foreach (var b in dgButtons) b.IsEnabled = true;
                    DgWait(false, "");
                    if (error != null)
                    {
                        // On failure, the status line, the log and an alert sound report the
                        // message, and the current result stays as it was.
                        dgStatus.Text = "✖ " + error;
                        Agent.Log(d.Label + ": " + error);
                        Sfx.Alert();
                        return;
                    }
                    // On success the new file becomes the current result, so later downloads start
                    // from it.
                    dgStatus.Text = "✓ " + Path.GetFileName(outFile);
                    SetDgResult(outFile);
                    Sfx.Done();
                    Refresh();
                    // A copy elsewhere is optional; the output already exists where the run wrote
                    // it.
                    if (!Confirm(T(d.Label),
                                 T("Done.") + "\n\n" + outFile + "\n\n" + T("Save a copy somewhere else?"),
                                 T("Save as…"), T("Not now"), Ui.Blue))
                        return;
                    // The copy dialog always offers PNG, whatever the tool produced.
                    var save = new SaveFileDialog
                    {
                        Title = T("Save"),
                        Filter = "PNG|*.png",
                        DefaultExt = ".png",
                        FileName = Path.GetFileName(outFile)
                    };
                    if (save.ShowDialog(this) != true) return;
                    try
                    {
                        // Overwrites the chosen target; copy errors become an error note.
                        File.Copy(outFile, save.FileName, true);
                        Agent.Log(T("Saved: ") + save.FileName);
                    }
                    catch (Exception ex) { Note(T(d.Label), ex.Message, true); }
                }));
            });
        }

        // JPEG has no transparency, so the picture is flattened onto white first.
        private static void SaveFlatJpeg(string src, string dst)
        {
            // The 24-bit target has no alpha channel, so transparent areas must be filled before
            // drawing.
            using (var img = System.Drawing.Image.FromFile(src))
            using (var flat = new System.Drawing.Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var g = System.Drawing.Graphics.FromImage(flat))
            {
                // White fills the canvas first, so transparent pixels come out white rather than
                // black.
                g.Clear(System.Drawing.Color.White);
                // Width and height are passed explicitly so the picture is drawn pixel for pixel
                // even when its resolution differs from the canvas.
                g.DrawImage(img, 0, 0, img.Width, img.Height);
                // Looks up the JPEG encoder so a quality setting can be passed.
                var codec = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                using (var args = new System.Drawing.Imaging.EncoderParameters(1))
                {
                    // Quality 95 is used when the encoder is found; otherwise the fallback save
                    // uses the encoder's default quality.
                    args.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
                    if (codec != null) flat.Save(dst, codec, args);
                    else flat.Save(dst, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
        }

        /// <summary>
        /// Returns the first installed encoder whose format id matches, or null if none does.
        /// </summary>
        private static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            foreach (var codec in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
            {
                // FormatID and ImageFormat.Guid identify the same format, so they can be compared
                // directly.
                if (codec.FormatID == format.Guid) return codec;
            }
            return null;
        }
    }
}
