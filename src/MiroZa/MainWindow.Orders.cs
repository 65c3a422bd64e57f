/*
 * Builds and repaints the order dashboard: a grouped list of orders, and a detail pane for the
 * selected order with its pictures, notes and action buttons. Refresh is the central pass. It
 * copies agent and account state into the status bar and tray, lists the pattern folder, plays a
 * sound cue when job counts rise since the last pass, and rebuilds the stats and the list. It then
 * calls ShowDetail. List rows carry their job id in Tag, and selectedId links the list, Selected
 * and ShowDetail. Answer sends a decision to the agent on a pool thread, then logs and refreshes
 * back on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CorelAiLayout;

namespace MiroZa {
  internal partial class MainWindow : Window {
    // One image box with a caption; a click on the picture opens it at full size.
    private UIElement PicBox(string icon, string caption, Image img, out TextBlock empty, Action open) {
      var wrap = new DockPanel();
      var cap = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 0, 0, 6) };
      Relabel(() => { cap.Text = icon + T(caption); });
      DockPanel.SetDock(cap, Dock.Top);
      wrap.Children.Add(cap);

      empty = new TextBlock { Foreground = Theme.B(Ui.Dim), HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
      // Both children share the grid's single cell, and the image is added last. A loaded picture
      // therefore covers the placeholder text, while an image with no source lets the text show.
      var inner = new Grid();
      inner.Children.Add(empty);
      inner.Children.Add(img);                           // empty text below the picture
      var box = new Border { Background = Theme.B(Ui.Alpha(Ui.Field, 136)), BorderBrush = Theme.B(Ui.Alpha(Colors.White, 26)),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10), Child = inner, Cursor = Cursors.Hand };
      Relabel(() => { box.ToolTip = T("Click to open the full picture"); });
      // The handler sits on the whole bordered box, so a click on the padding also runs open, not
      // just a click on the picture.
      box.MouseLeftButtonUp += (s, e) => open();
      wrap.Children.Add(box);
      return wrap;
    }
    /// <summary>
    /// Jobs are fetched fresh on every call and matched by selectedId. The result is null when no
    /// order has that id, including when there are no orders at all.
    /// </summary>
    Job Selected() { return Agent.Jobs().FirstOrDefault(j => j.Id == selectedId); }

    /// <summary>
    /// Each known status gets a translated label and a colour through the out parameter. An unknown
    /// status is returned as its raw text in the dim colour, so a new status still shows something.
    /// </summary>
    static string StatusLabel(string s, out Color c) {
      switch (s) {
        case "waiting_owner": c = Ui.Warn; return T("Waiting for your Yes");
        case "queued":        c = Ui.DeepBlue; return T("Queued");
        case "designing":     c = Ui.DeepBlue; return T("Designing…");
        case "preview":       c = Ui.Warn; return T("Preview ready - waiting for your OK");
        case "client_review": c = Ui.Cyan; return T("With the client");
        case "human_edit":    c = Ui.Warn; return "🙋 " + T("Edit by hand, then send");
        case "approved":      c = Ui.Ok; return T("Approved") + " ✓";
        case "rejected":      c = Ui.Dim; return T("Declined");
        case "failed":        c = Ui.Bad; return T("Failed");
        default:              c = Ui.Dim; return s;
      }
    }

    // "Name · e-mail (web)" - the web agent stores the contact e-mail
    // in the same field, so strip the form's " (web)" tag and split them back apart.
    static void SplitClient(Job j, out string name, out string contact) {
      // Example: "Name · mail (web)" loses its trailing tag to become "Name · mail". The separator
      // is found at index 4, giving name "Name" and contact "mail". A null ClientName is treated
      // as empty.
      string raw = Regex.Replace(j.ClientName ?? "", @"\s*\(web\)\s*$", "");
      int sep = raw.IndexOf(" · ", StringComparison.Ordinal);
      name = (sep >= 0 ? raw.Substring(0, sep) : raw).Trim();
      // The separator is three characters long (space, dot, space), which is why the contact
      // starts at sep + 3.
      contact = sep >= 0 ? raw.Substring(sep + 3).Trim() : "";
      // This fallback means the name is never empty, and ShowDetail relies on that when it takes
      // the first letter for the avatar.
      if (name.Length == 0) name = T("Client");
    }

    static string WhenOf(string id) {
      // The first run of digits shaped MMdd-HHmmss gives month, day, hour and minute. The seconds
      // are matched but dropped, and the year is always taken as the current one.
      Match m = Regex.Match(id ?? "", @"(\d{2})(\d{2})-(\d{2})(\d{2})\d{2}");
      if (!m.Success) return "";
      try {
        DateTime t = new DateTime(DateTime.Now.Year, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                                  int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value), 0);
        // Out-of-range digits, such as month 13, make the constructor throw, and the catch turns
        // that into an empty string. Today's orders show only the time.
        return t.Date == DateTime.Today ? t.ToString("h:mm tt") : t.ToString("MMM d · h:mm tt");
      } catch { return ""; }
    }

    // A stable avatar colour per client, hashed from the name.
    static Color AvatarColor(string name) {
      string[] palette = { "#3B82F6", "#8B5CF6", "#EC4899", "#F97316", "#14B8A6", "#22C55E", "#EAB308", "#06B6D4" };
      // Each character adds to h times 31, and the mask clears the sign bit after any wraparound,
      // so the index stays within 0 to 7. Example: "A" (65) gives h = 65, and 65 % 8 = 1, the
      // second colour. A null name hashes to 0 and gets the first colour.
      int h = 0; foreach (char c in name ?? "") h = (h * 31 + c) & 0x7fffffff;
      return Theme.Hex(palette[h % palette.Length]);
    }

    // Thumbnail cache keyed by path; reloaded only when the file's write time changes.
    ImageSource Thumb(Job j) {
      // The generated preview is preferred, and the mockup is only the fallback when no preview
      // file exists yet.
      string img = Path.Combine(j.Dir, "preview.png");
      if (!File.Exists(img)) img = j.Mockup;
      if (string.IsNullOrEmpty(img) || !File.Exists(img)) return null;

      DateTime stamp;
      try { stamp = File.GetLastWriteTimeUtc(img); } catch { return null; }
      KeyValuePair<DateTime, ImageSource> got;
      // A cached image is reused only while the file's write time is unchanged, so a rewritten
      // preview.png is loaded again on the next refresh.
      if (thumbs.TryGetValue(img, out got) && got.Key == stamp) return got.Value;

      BitmapImage b = Load(img, 220);
      thumbs[img] = new KeyValuePair<DateTime, ImageSource>(stamp, b);
      return b;
    }

    /// <summary>
    /// Each row is a two-column grid: an 84-pixel column for the 74-pixel thumbnail box, and the
    /// rest for the text.
    /// </summary>
    UIElement OrderRow(Job j) {
      Color c; string label = StatusLabel(j.Status, out c);
      string name, contact; SplitClient(j, out name, out contact);

      // The picture covers the thumbnail box; an order with no picture gets its icon instead.
      var art = new Grid();
      art.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
      art.ColumnDefinitions.Add(new ColumnDefinition());
      ImageSource thumb = Thumb(j);
      var box = new Border { Width = 74, Height = 74, CornerRadius = new CornerRadius(10),
        HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = Theme.B(Ui.Alpha(c, 144)), BorderThickness = new Thickness(1.5) };
      if (thumb != null) {
        // UniformToFill crops the picture to fill the square rather than leaving bars around it.
        box.Background = new ImageBrush(thumb) { Stretch = Stretch.UniformToFill };
      } else {
        box.Background = Ui.Grad(Ui.Alpha(Ui.Blue, 48), Ui.Alpha(Ui.DeepBlue, 48));     // no art
        box.Child = new TextBlock { Text = "👕", FontSize = 26, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      }
      art.Children.Add(box);

      var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      var line = new DockPanel();
      // When the order came IN, toned down so the client name stays the headline.
      var when = new TextBlock { Text = WhenOf(j.Id), Foreground = Theme.B(Ui.Dim),
        FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
      DockPanel.SetDock(when, Dock.Right);
      line.Children.Add(when);
      line.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 13.5,
        TextTrimming = TextTrimming.CharacterEllipsis });
      txt.Children.Add(line);
      txt.Children.Add(new TextBlock { Text = "#" + j.Id + "  ·  " + j.Source, Foreground = Theme.B(Ui.Dim), FontSize = 11,
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 6) });

      // A QUEUED order can be taken off the queue - walking away should not need Task Manager.
      if (j.Status == "queued") {
        var rowBtns = new StackPanel { Orientation = Orientation.Horizontal };
        rowBtns.Children.Add(Pill(label, c, out _));
        var cancel = new Button { Content = "✖ " + T("Cancel"), FontSize = 10.5, FontWeight = FontWeights.Bold,
          Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(0), Cursor = Cursors.Hand,
          Foreground = Theme.B(Ui.Bad), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
          VerticalAlignment = VerticalAlignment.Center };
        cancel.ToolTip = T("Take this order off the queue - nothing is designed and nothing is spent.");
        string jid = j.Id;                                 // capture the id
        cancel.Click += (sender, e) => {
          e.Handled = true;                                 // do NOT also select the row
          if (MessageBox.Show(this, T("Take order #{id} off the queue?").Replace("{id}", jid), T("Remove from the queue"),
                              MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
          // The agent can pick up the order between painting and the click. A false result only
          // writes a log line, and the refresh below repaints the row with its new status.
          if (!Agent.RemoveFromQueue(jid))
            AddLog("#" + jid + " could not be taken off the queue - it has already started.");
          Refresh();                                        // whatever happened, repaint
        };
        rowBtns.Children.Add(cancel);
        txt.Children.Add(rowBtns);
      } else {
        txt.Children.Add(Pill(label, c, out _));
      }

      Grid.SetColumn(txt, 1);
      art.Children.Add(txt);

      return art;
    }

    /// <summary>
    /// Builds a rounded chip reading "icon count label", with the count in bold in the given colour
    /// and the label dimmed.
    /// </summary>
    static Border Stat(string icon, int n, string what, Color c) {
      var t = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
      t.Inlines.Add(new Run(icon + " "));
      t.Inlines.Add(new Run(n.ToString()) { FontWeight = FontWeights.Bold, Foreground = Theme.B(c) });
      t.Inlines.Add(new Run(" " + what) { Foreground = Theme.B(Ui.Dim) });
      return new Border { Child = t, Background = Theme.B(Ui.Card2),
        BorderBrush = Theme.B(Ui.Alpha(Ui.Line, 153)), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4, 10, 5), Margin = new Thickness(0, 0, 6, 0) };
    }

    void Refresh() {
      PaintMenu();
      bool on = Agent.Running;
      string ws = Agent.WebState;
      // A negative credit count adds nothing to the status line. Example: signed in with 12
      // credits gives "  ·  12 CR"; signed in with -1 gives an empty suffix.
      string credits = !Account.SignedIn ? "  ·  " + T("NOT signed in")
                     : (Account.Credits >= 0 ? "  ·  " + Account.Credits + " CR" : "");
      // The English phrase is chosen first and then translated as a whole. WebState "ok" and "off"
      // count as healthy, shown with the green dot below. An empty WebState reads as connecting,
      // and any other value as not connected.
      statusText.Text = T(!on ? "Stopped"
        : ws == "ok"  ? "Online - web orders"
        : ws == "off" ? (Agent.TelegramToken.Length == 0 ? "Online - desk orders"
                        : Agent.TelegramLinked ? "Online - desk + Telegram orders"
                        : "Online - desk orders · Telegram owner NOT linked")
        : ws.Length == 0 ? "Online · connecting to web orders…"
        : "Online · web orders NOT connected") + credits;
      statusText.ToolTip = null;
      dot.Foreground = Theme.B(!on ? Ui.Bad : (ws == "ok" || ws == "off") ? Ui.Ok : Ui.Warn);
      startStop.Content = !on ? "▶  " + T("Start") : "■  " + T("Stop");
      activity.Text = !on ? T("Zzz… press Start to wake me up")
        : Agent.Activity == "Idle" ? T("Idle - waiting for new orders") + " 👀"
        : Agent.Activity;

      string dir = Agent.PatternDir, def = Agent.Pattern;
      string[] found = new string[0];
      // Any error while listing the folder is swallowed, leaving found empty, so the label falls
      // back to the "no files" text.
      try {
        if (Directory.Exists(dir))
          // CorelDRAW designs (.cdr), PSD mockups (.psd) and Illustrator files (.ai), by name.
          found = Directory.GetFiles(dir, "*.cdr")
            .Concat(Directory.GetFiles(dir, "*.psd"))
            .Concat(Directory.GetFiles(dir, "*.ai"))
            .Select(Path.GetFileName).OrderBy(f => f)
            .ToArray();
      } catch { }

      patLabel.Text = T("Patterns").ToUpperInvariant();
      patternText.Text = dir + (Directory.Exists(dir) ? "" : "  (" + T("folder not found") + ")");
      patFiles.Text = (found.Length > 0 ? string.Join("  ·  ", found) : T("no .cdr / .psd / .ai files here"))
        + "   —   " + T("default:") + " " + (string.IsNullOrEmpty(def) ? "(" + T("none") + ")" : Path.GetFileName(def));
      patFiles.ToolTip = T("Each order uses the file named after its garment. Default (no match):")
        + " " + (string.IsNullOrEmpty(def) ? "(" + T("none") + ")" : def);

      // Keep the tray one-liner short (63 chars truncates the activity).
      string tip = App.ShopName + " - " + (on ? Agent.Activity : "stopped");
      // A tip longer than 63 characters is cut to 62 plus an ellipsis, so the result is never over
      // 63. Example: a 70-character tip becomes 62 characters and "…".
      tray.Text = tip.Length > 63 ? tip.Substring(0, 62) + "…" : tip;

      var jobs = Agent.Jobs();

      // SOUND CUES - so you hear it instead of staring
      int needYou = jobs.Count(j => j.Status == "waiting_owner" || j.Status == "preview" || j.Status == "human_edit");
      // Queued and designing both count as working, which is why a newly queued order triggers the
      // Start cue.
      int working = jobs.Count(j => j.Status == "queued" || j.Status == "designing");
      int done    = jobs.Count(j => j.Status == "approved" || j.Status == "client_review");
      // At most one cue plays per pass, in the order Start, Alert, Done, and only when a count has
      // risen. sfxReady is still false on the first pass, so the counts present at startup play no
      // sound.
      if (sfxReady) {
        if (working > lastWorking) Sfx.Start();          // a bite just came in
        else if (needYou > lastNeedYou) Sfx.Alert();     // a design needs your OK
        else if (done > lastDone) Sfx.Done();            // sent / approved
      }
      // These counts are stored as the baseline that the next Refresh compares against.
      lastWorking = working; lastNeedYou = needYou; lastDone = done; sfxReady = true;

      // The robot's mood follows the agent and the jobs.
      robot.SetMood(!on ? "off" : (Agent.Activity != "Idle" ? "busy" : (needYou > 0 ? "alert" : "idle")));

      // The stats are rebuilt from scratch on every pass; the user tag and credits badge are
      // replaced only if their hosts exist.
      stats.Children.Clear();
      if (userHost != null) userHost.Content = UserTag();
      if (creditsHost != null) creditsHost.Content = CreditsBadge();
      stats.Children.Add(Stat("🔔", needYou, T("need you"), Ui.Warn));
      stats.Children.Add(Stat("🎨", working, T("designing"), Ui.DeepBlue));
      stats.Children.Add(Stat("👀", jobs.Count(j => j.Status == "client_review"), T("with client"), Ui.Blue));
      stats.Children.Add(Stat("✅", jobs.Count(j => j.Status == "approved"), T("approved"), Ui.Ok));
      orderCount.Text = jobs.Count + " " + T("total").ToUpperInvariant();

      // Work in progress is listed whole; everything else only from today.
      list.Items.Clear();
      // Clearing the list drops the selection, and Section restores it on the row whose id equals
      // selectedId. Designing and queued orders are listed whole. The third section takes only
      // today's orders that are not approved or rejected, so failed, preview, waiting_owner,
      // client_review and human_edit orders from earlier days drop out.
      Section(T("Designing"), jobs.Where(j => j.Status == "designing").ToList());
      Section(T("Queue"), jobs.Where(j => j.Status == "queued").ToList());
      Section(T("Needs your OK"), jobs.Where(j => InToday(j) && j.Status != "designing" && j.Status != "queued" && j.Status != "approved" && j.Status != "rejected").ToList());

      // Nothing clicked yet: open on the first order in the list.
      if (list.SelectedItem == null) {
        // Section headers have a null Tag, so this loop skips them and selects the first real
        // order row.
        foreach (var o in list.Items)
          if (o is ListBoxItem lbi && lbi.Tag != null) { lbi.IsSelected = true; break; }
      }
      ShowDetail();
    }

    /// <summary>
    /// An empty group adds nothing, not even a header. The header item cannot be focused or clicked
    /// and has no Tag, so it is never treated as an order.
    /// </summary>
    void Section(string title, List<Job> rows) {
      if (rows.Count == 0) return;
      list.Items.Add(new ListBoxItem { Focusable = false, IsHitTestVisible = false, Padding = new Thickness(0),
        Content = new TextBlock { Text = title.ToUpperInvariant() + "   " + rows.Count, FontSize = 10.5,
          FontWeight = FontWeights.Bold, Foreground = Theme.B(Ui.Blue), Margin = new Thickness(2, 10, 0, 4) } });
      foreach (var j in rows) {
        var it = new ListBoxItem { Content = OrderRow(j), Tag = j.Id };
        list.Items.Add(it);
        if (j.Id == selectedId) it.IsSelected = true;
      }
    }

    /// <summary>
    /// With no selected job, every detail field is cleared or hidden and the method returns before
    /// anything reads the job.
    /// </summary>
    void ShowDetail() {
      Job j = Selected();
      if (j == null) {
        detailTitle.Text = T("No orders yet - press New order in the chat on the right");
        detailInfo.Text = ""; detailInfo.Visibility = Visibility.Collapsed;
        pill.Visibility = Visibility.Collapsed; avatar.Visibility = Visibility.Collapsed;
        clientName.Text = clientMail.Text = "";
        chips.Children.Clear();
        mockImg.Source = null; prevImg.Source = null; mockEmpty.Text = prevEmpty.Text = "";
        actions.Visibility = Visibility.Collapsed;
        return;
      }

      Color c; string label = StatusLabel(j.Status, out c);
      detailTitle.Text = "#" + j.Id;

      // The same pill the list row uses, in the detail header.
      pill.Visibility = Visibility.Visible;
      pillText.Text = label;
      pillText.Foreground = Theme.B(c);
      pill.Background = Theme.B(Ui.Alpha(c, 36));
      pill.BorderBrush = Theme.B(Ui.Alpha(c, 85));

      string client, contact; SplitClient(j, out client, out contact);
      // Avatar (first letter on a stable gradient) + name, under it the contact line:
      // "e-mail · web order · when" - email, source, when it came in.
      avatar.Visibility = Visibility.Visible;
      // The gradient runs from the name's hashed colour to a translucent copy of it, so one client
      // always gets the same avatar.
      avatar.Background = Ui.Grad(AvatarColor(client), Ui.Alpha(AvatarColor(client), 153));
      avatarText.Text = client.Substring(0, 1).ToUpperInvariant();
      clientName.Text = client;
      // Web takes precedence over Desk, and an order that is neither is labelled Telegram.
      clientMail.Text = (contact.Length > 0 ? contact + "  ·  " : "")
        + (j.Web ? T("web order") : (j.Desk ? T("desk order") : "Telegram"))   // the source is PER ORDER, not a setting someone left on
        + (WhenOf(j.Id).Length > 0 ? "  ·  " + WhenOf(j.Id) : "");

      // Parsed lines become chips instead of one `/`-separated wall of text.
      chips.Children.Clear();
      // Each line of Details is trimmed, its leading slashes are removed, and it is trimmed again;
      // empty lines are dropped. Example: " / Size M " becomes the chip "Size M". Null details
      // give the italic placeholder below.
      foreach (var part in (j.Details ?? "").Split('\n').Select(s => s.Trim().TrimStart('/').Trim()).Where(s => s.Length > 0)) {
        chips.Children.Add(new Border {
          Background = Theme.B(Ui.Card2), BorderBrush = Theme.B(Ui.Line), BorderThickness = new Thickness(1),
          CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 4), Margin = new Thickness(0, 0, 6, 6),
          Child = new TextBlock { Text = part, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }
        });
      }
      if (chips.Children.Count == 0)
        chips.Children.Add(new TextBlock { Text = T("No details given"), Foreground = Theme.B(Ui.Dim), FontStyle = FontStyles.Italic, Margin = new Thickness(0, 0, 0, 6) });

      // The error is shown only for failed orders. The warn colour applies to the notes appended
      // further down for other statuses.
      detailInfo.Text = (j.Status == "failed" && j.Error.Length > 0 ? "⚠ " + T("Error:") + " " + j.Error : "");
      detailInfo.Foreground = Theme.B(j.Status == "failed" ? Ui.Bad : Ui.Warn);
      bCdr.Content = T("Open in") + " " + j.AppName;

      mockImg.Source = Load(j.Mockup, 900);
      prevImg.Source = Load(Path.Combine(j.Dir, "preview.png"), 900);
      mockEmpty.Text = mockImg.Source == null ? T("No mockup") : "";
      // When there is no preview, the placeholder text depends on the stage: working, waiting for
      // Yes, or anything else.
      prevEmpty.Text = prevImg.Source != null ? "" :
        (j.Status == "designing" || j.Status == "queued" ? "🤖 " + T("The designer is working on it…")
         : (j.Status == "waiting_owner" ? T("Press Yes and the designer starts") : T("No preview yet")));

      // Buttons only where they make sense
      bool stranded = (j.Status == "designing" || j.Status == "queued") && Agent.Activity == "Idle";   // stranded
      bool needYes = j.Status == "waiting_owner";
      bool needOk = j.Status == "preview";
      bool retry = j.Status == "failed" || stranded;
      // The actions bar is hidden for statuses with no buttons, such as approved or rejected.
      bool showAny = needYes || needOk || retry || j.Status == "client_review" || j.Status == "human_edit";
      actions.Visibility = showAny ? Visibility.Visible : Visibility.Collapsed;
      // 📤 Send updated preview: hand the client the design you have now (after human editing)
      bool canResend = j.Status == "human_edit" || j.Status == "client_review" || (retry && j.Web && File.Exists(j.Doc));
      bResend.Visibility = canResend ? Visibility.Visible : Visibility.Collapsed;
      // Notes are joined with a newline only when earlier text exists, so no blank first line
      // appears.
      if (retry && canResend) detailInfo.Text += (detailInfo.Text.Length > 0 ? "\n" : "") + "📤 " + T("The design file is there: if it is finished, press Send updated preview (finish any group / PowerClip editing in {app} first).").Replace("{app}", j.AppName);
      if (j.Status == "human_edit")
        detailInfo.Text += (detailInfo.Text.Length > 0 ? "\n" : "") + "🙋 " + T("The client asked a person to change it - open {file} in {app}, change it, then press 📤 Send updated preview.").Replace("{file}", Path.GetFileName(j.Doc)).Replace("{app}", j.AppName);
      detailInfo.Visibility = detailInfo.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
      bYes.Visibility = bNo.Visibility = needYes ? Visibility.Visible : Visibility.Collapsed;
      bUnqueue.Visibility = j.Status == "queued" ? Visibility.Visible : Visibility.Collapsed;
      bOk.Visibility = needOk ? Visibility.Visible : Visibility.Collapsed;
      bOk.Content = "✅ " + (j.Web ? T("OK - send to the client") : T("OK - approve"));
      bRedo.Visibility = needOk || retry || j.Status == "client_review" || j.Status == "human_edit" ? Visibility.Visible : Visibility.Collapsed;
      // The Redo label uses a three-language literal through Lang.L instead of T.
      bRedo.Content = "🔁 " + (retry ? T("Try again") : Lang.L("Redo", "Rehacer", "ทำใหม่"));
      bRedo.Margin = new Thickness(needOk || j.Status == "client_review" ? 6 : 0, 0, 0, 0);
      bFix.Visibility = fixText.Visibility = (needOk || j.Status == "client_review") ? Visibility.Visible : Visibility.Collapsed;
      // Vectorise appears only for CorelDRAW design files, and only in the preview, client review
      // and approved states.
      bVec.Visibility = (needOk || j.Status == "client_review" || j.Status == "approved") && j.Doc.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
      bVec.Margin = new Thickness(6, 0, 0, 0);
    }

    /// <summary>
    /// The fix action needs text, and the box is cleared before the agent call. textOverride
    /// replaces the box's text for any action.
    /// </summary>
    void Answer(string action, string textOverride = null) {
      Job j = Selected(); if (j == null) return;
      string text = textOverride ?? fixText.Text;
      if (action == "fix" && string.IsNullOrWhiteSpace(text)) { AddLog(T("Type what to fix first.")); fixText.Focus(); return; }
      if (action == "fix") fixText.Text = "";
      // The job is captured before queueing, so the decision applies to the order selected at the
      // click even if the selection changes. Decide runs off the UI thread. An exception becomes a
      // "failed:" result, and logging and Refresh are marshalled back through the Dispatcher.
      ThreadPool.QueueUserWorkItem(_ => {
        string r; try { r = Agent.Decide(j.Id, action, text); } catch (Exception e) { r = "failed: " + e.Message; }
        Dispatcher.BeginInvoke(new Action(() => { AddLog("#" + j.Id + " " + action + ": " + r); Refresh(); }));
      });
    }
  }
}
