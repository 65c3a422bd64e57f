/*
 * Builds the redo dialog for a job and turns the user's choices into a plan string, and handles
 * the main form's support work: loading preview images, the live log, start-with-Windows, the tray
 * icon, the floating logo and quitting. The form's sections can be moved out into separate widget
 * windows and put back again. `disassembled`, `widgets`, `stayOnTop` and `floatLogoSuppressed` are
 * shared by Disassemble, Reassemble, ApplyTopmost and UpdateFloat, so these flags must be updated
 * before the calls that read them. Quit sets `quitting` before it hides anything, so UpdateFloat
 * does not bring the logo back during shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using CorelAiLayout;

namespace MiroZa {
  partial class MainWindow : Window {

    // Ask what to redo, and which parts. Parts left out are kept exactly as
    // they are and only the ticked parts use credits.
    string AskRedoPlan(Job j) {
      // Each entry holds the normalized part id and its display label; duplicates are removed on
      // the id.
      var parts = new List<string[]>();   // { id, label }
      try {
        // The file pattern is looser than the regex below; for example "run12_x.png" fits the
        // pattern but fails the regex, because only one digit may come before the underscore.
        foreach (var f in Directory.GetFiles(j.LayoutDir, "run*_*.png")) {
          // For "run1_front_back.png" the group captures "front_back".
          var m = System.Text.RegularExpressions.Regex.Match(
                    Path.GetFileName(f), @"^run\d_(.+)\.png$");
          if (!m.Success) continue;
          string id = m.Groups[1].Value;
          // Long sleeves count as the sleeves part and are redone together with it.
          string norm = id == "long_sleeves" ? "sleeves" : id;
          string lab = norm == "front_back" ? L("Body (front + back)", "Cuerpo (frente + espalda)", "ตัวเสื้อ (หน้า + หลัง)")
            : id == "long_sleeves" ? L("Long sleeves", "Mangas largas", "แขนยาว")
            : norm == "sleeves" ? L("Sleeves", "Mangas", "แขนเสื้อ")
            : norm == "legs" ? L("Shorts (legs)", "Short (piernas)", "กางเกง (ขา)")
            : norm == "hood" ? L("Hood", "Capucha", "ฮู้ด") : id;
          // When both "run1_sleeves.png" and "run2_long_sleeves.png" exist they share the id
          // "sleeves", and only the label of the first file found is kept.
          if (!parts.Exists(p => p[0] == norm)) parts.Add(new[] { norm, lab });
        }
      } catch {}
      if (parts.Count == 0) {
        // Nothing on disk yet: a full redo is the only option here.
        bool rebuild = System.Windows.MessageBox.Show(this,
          L("Redo #", "¿Rehacer #", "ทำใหม่ #") + j.Id
          + L("?\n\nThis makes the whole design again and uses credits.",
              "?\n\nSe hace todo el diseño de nuevo y usa créditos.",
              "?\n\nจะออกแบบใหม่ทั้งหมดและใช้เครดิต"),
          "Redo", MessageBoxButton.YesNo, MessageBoxImage.Question,
          MessageBoxResult.No) == MessageBoxResult.Yes;
        // An empty string means a full redo and null means cancelled; callers tell the two apart.
        return rebuild ? "" : null;
      }
      // Only the position of front_back is fixed by this comparison: it goes first, and the order
      // of the other parts is not guaranteed.
      parts.Sort((a, b) => (a[0] == "front_back" ? 0 : 1).CompareTo(b[0] == "front_back" ? 0 : 1));

      // Parts whose raw layers were kept can be layered again instead of
      // being regenerated.
      var layered = new HashSet<string>(parts.FindAll(p =>
        Directory.Exists(Path.Combine(j.LayoutDir, "layers_raw_" + p[0])) ||
        Directory.Exists(Path.Combine(j.LayoutDir, "layers_raw_" + p[0] + "-0")))
        .ConvertAll(p => p[0]));

      // A modal window owned by the form; `go` records whether it was closed with the Redo button.
      var w = new Window {
        Title = "Redo #" + j.Id, Owner = this, Width = 520, SizeToContent = SizeToContent.Height,
        ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = Theme.B(Ui.Bg), Foreground = Theme.B(Ui.Txt) };
      Ui.Apply(w);
      var sp = new StackPanel { Margin = new Thickness(18) };
      Func<string, TextBlock> head = t => new TextBlock {
        Text = t, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
      sp.Children.Add(head("1. " + L("What do you want to redo?", "¿Qué quieres rehacer?", "ต้องการทำอะไรใหม่?")));
      var rGenerate = new RadioButton {
        GroupName = "redo_what", IsChecked = true,
        Content = "🎨 " + L("Redo generate - a new design", "Rehacer diseño - un diseño nuevo", "สร้างใหม่ - ออกแบบใหม่"),
        Foreground = Theme.B(Ui.Txt), Margin = new Thickness(0, 0, 0, 4) };
      // Layerize is offered only when at least one part has a kept raw-layer folder.
      var rLay = new RadioButton {
        GroupName = "redo_what",
        Content = "🧩 " + L("Redo layerize - same design, layers again",
            "Rehacer capas - mismo diseño, capas de nuevo", "แยกเลเยอร์ใหม่ - แบบเดิม แยกเลเยอร์อีกครั้ง"),
        IsEnabled = layered.Count > 0,
        Foreground = Theme.B(Ui.Txt), Margin = new Thickness(0, 0, 0, 4) };
      var rPlace = new RadioButton {
        GroupName = "redo_what",
        Content = "📐 " + L("Place it again - same pictures, FREE",
            "Colocar de nuevo - las mismas imágenes, GRATIS", "จัดวางใหม่ - ใช้รูปเดิม ฟรี"),
        Foreground = Theme.B(Ui.Txt), Margin = new Thickness(0, 0, 0, 4) };
      sp.Children.Add(rGenerate);
      sp.Children.Add(rLay);
      sp.Children.Add(rPlace);
      sp.Children.Add(new TextBlock {
        Text = L("(nothing is generated again - the design you already paid for is cut and placed again)",
            "(no se genera nada de nuevo - el diseño que ya pagaste se corta y se coloca otra vez)",
            "(ไม่สร้างใหม่ - ใช้งานที่จ่ายไปแล้ว ตัดและจัดวางอีกครั้ง)"),
        FontSize = 11, Foreground = Theme.B(Ui.Dim),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22, 0, 0, 0) });
      if (layered.Count == 0)
        sp.Children.Add(new TextBlock {
          Text = L("(this design has no layers to redo)", "(este diseño no tiene capas para rehacer)", "(งานนี้ไม่มีเลเยอร์ให้ทำใหม่)"),
          FontSize = 11, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(22, 0, 0, 0) });
      sp.Children.Add(new Border { Height = 12 });
      sp.Children.Add(head("2. " + L("Which part?", "¿Qué parte?", "ส่วนไหน?")));
      // Each checkbox is paired with its part id so the ticked ids can be read back after the
      // dialog closes.
      var boxes = new List<KeyValuePair<string, CheckBox>>();
      foreach (var p in parts) {
        var cb = new CheckBox {
          Content = p[1], IsChecked = true, Foreground = Theme.B(Ui.Txt),
          Margin = new Thickness(0, 0, 0, 5) };
        boxes.Add(new KeyValuePair<string, CheckBox>(p[0], cb));
        sp.Children.Add(cb);
      }
      var hint = new TextBlock {
        FontSize = 11, Foreground = Theme.B(Ui.Dim),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
        Text = L("Parts not ticked stay as they are - only the ticked parts use credits.",
                 "Las partes sin marcar quedan igual: solo las marcadas usan créditos.",
                 "ส่วนที่ไม่ได้ติ๊กจะคงเดิม - ใช้เครดิตเฉพาะส่วนที่ติ๊ก") };
      sp.Children.Add(hint);
      // Note that the current generation is backed up first.
      var note = new Border { Background = Theme.B(Ui.Card), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 14, 0, 14),
        Child = new TextBlock {
          TextWrapping = TextWrapping.Wrap,
          Text = "🛡️ " + L("Your current generation is backed up first, so no need to worry - you can always go back to it (📂 job folder › backups).",
                        "Tu diseño actual se respalda primero, así que no te preocupes: siempre puedes volver a él (📂 carpeta del pedido › backups).",
                        "งานปัจจุบันจะถูกสำรองไว้ก่อน ไม่ต้องกังวล - กลับไปใช้ได้เสมอ (📂 โฟลเดอร์งาน › backups)") } };
      sp.Children.Add(note);
      var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
      bool go = false;
      var cancel = Btn(L("Cancel", "Cancelar", "ยกเลิก"), false);
      var ok = Btn("🔁 " + L("Redo", "Rehacer", "ทำใหม่"), true);
      cancel.Margin = new Thickness(0, 0, 8, 0);
      // Recomputes which part boxes can be used and whether Redo is allowed. For example, in layer
      // mode with layered = {front_back}, the sleeves box is disabled and unticked. Switching back
      // to generate enables it again but leaves it unticked.
      Action sync = () => {
        bool placeAgain = rPlace.IsChecked == true;
        bool layerMode = rLay.IsChecked == true;
        foreach (var kv in boxes) {
          bool on = !placeAgain && (!layerMode || layered.Contains(kv.Key));
          kv.Value.IsEnabled = on;
          // A part that cannot be redone the chosen way is left untouched
          // and does not count as ticked.
          if (!on) kv.Value.IsChecked = false;
        }
        // Place-again needs no ticked part. The other modes need at least one, or Redo stays
        // disabled.
        ok.IsEnabled = placeAgain || boxes.Exists(kv => kv.Value.IsChecked == true);
        hint.Text = placeAgain
          ? L("Every part is kept. No part is generated again, so this costs 0 CR.",
              "Se conservan todas las partes. Nada se genera de nuevo: cuesta 0 CR.",
              "เก็บทุกส่วนไว้ ไม่สร้างใหม่ จึงใช้ 0 CR")
          : L("Parts not ticked stay as they are - only the ticked parts use credits.",
              "Las partes sin marcar quedan igual: solo las marcadas usan créditos.",
              "ส่วนที่ไม่ได้ติ๊กจะคงเดิม - ใช้เครดิตเฉพาะส่วนที่ติ๊ก");
      };
      // Radio buttons in one group raise Checked on the newly chosen button, so handling Checked
      // alone catches every mode change.
      rGenerate.Checked += (s, e) => sync();
      rLay.Checked += (s, e) => sync();
      rPlace.Checked += (s, e) => sync();
      foreach (var kv in boxes) { var c = kv.Value; c.Checked += (s, e) => sync(); c.Unchecked += (s, e) => sync(); }
      cancel.Click += (s, e) => w.Close();
      ok.Click += (s, e) => { go = true; w.Close(); };
      bar.Children.Add(cancel);
      bar.Children.Add(ok);
      sp.Children.Add(bar);
      w.Content = sp;
      // Runs once before the dialog opens so the boxes, the Redo button and the hint match the
      // default mode.
      sync();
      w.ShowDialog();
      // Closing the window any way other than Redo, including the title bar, counts as cancel.
      if (!go) return null;
      // "keep:<ids>|<ids>" tells the agent which parts are kept instead of
      // being generated again.
      if (rPlace.IsChecked == true)
        return "keep:" + string.Join(",", parts.ConvertAll(p => p[0]))
             + "|" + string.Join(",", layered);
      // Ids of the parts whose boxes are ticked, in the sorted part order.
      var redo = parts.FindAll(p => boxes.Find(kv => kv.Key == p[0]).Value.IsChecked == true)
        .ConvertAll(p => p[0]);
      var kept = parts.ConvertAll(p => p[0]).FindAll(id => !redo.Contains(id));
      // Layerize keeps every picture, and the second list names only the unticked parts. Ticking
      // front_back of front_back,sleeves gives "keep:front_back,sleeves|sleeves".
      if (rLay.IsChecked == true)
        return "keep:" + string.Join(",", parts.ConvertAll(p => p[0])) + "|" + string.Join(",", kept);
      // Every part ticked in generate mode is the same as a full redo.
      if (kept.Count == 0) return "";
      // With sleeves unticked this gives "keep:sleeves|sleeves".
      return "keep:" + string.Join(",", kept) + "|" + string.Join(",", kept);
    }

    /// <summary>
    /// Returns null for an empty or missing path and for any decode failure, so callers must handle
    /// null.
    /// </summary>
    static BitmapImage Load(string file, int width = 900) {
      try {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
        // Decoded at a limited width to keep memory low; callers can ask
        // for a larger size.
        var bi = new BitmapImage();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad;
        // Skips WPF's image cache so a file rewritten under the same path is read again.
        bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        // Only the width is set, so the height scales in proportion.
        bi.DecodePixelWidth = width;
        // Freezing makes the bitmap read-only and usable from other threads.
        bi.UriSource = new Uri(file); bi.EndInit(); bi.Freeze();
        return bi;
      } catch { return null; }
    }

    void AddLog(string line) {
      log.AppendText(line + "\n");
      // Past 600 lines, the oldest 200 are dropped in one step, so trimming happens rarely and not
      // on every append.
      // LineCount is -1 while the window has never been laid out (in the tray), so the lines are counted then.
      if ((log.LineCount < 0 ? log.Text.Split('\n').Length : log.LineCount) > 600) log.Text = string.Join("\n", log.Text.Split('\n').Skip(200));
      // Keeps the newest line in view after each append or trim.
      log.ScrollToEnd();
    }

    void OpenFile(string f) {
      // Shell execute opens the file in whatever program Windows associates with its type.
      if (File.Exists(f)) Process.Start(new ProcessStartInfo(f) { UseShellExecute = true });
      else AddLog("Not found: " + f);
    }

    void SetAutoStart(bool on) {
      // CreateSubKey opens the key, or creates it if it does not exist yet.
      using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) {
        // The path is quoted so a folder with spaces still starts correctly, and --minimized is
        // passed as an argument.
        if (on) k.SetValue(RunName, "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" --minimized");
        else k.DeleteValue(RunName, false);
      }
      AddLog(on ? "Will start with Windows (in the tray)." : "Will not start with Windows.");
    }

    void SetupTray(string ico) {
      // The tray icon is kept in the `tray` field so Quit can hide and dispose it.
      tray = new System.Windows.Forms.NotifyIcon { Text = App.AppTitle, Visible = true };
      // Falls back to the stock application icon when the icon file is absent or cannot be loaded.
      try { tray.Icon = File.Exists(ico) ? new System.Drawing.Icon(ico) : System.Drawing.SystemIcons.Application; }
      catch { tray.Icon = System.Drawing.SystemIcons.Application; }
      var menu = new System.Windows.Forms.ContextMenuStrip();
      menu.Items.Add("Open", null, (s, e) => ShowWindow());
      menu.Items.Add("Quit (stop the agent)", null, (s, e) => Quit());
      tray.ContextMenuStrip = menu;
      tray.DoubleClick += (s, e) => ShowWindow();
      tray.BalloonTipClicked += (s, e) => ShowWindow();
      // Minimizing or hiding the form shows the floating logo.
      StateChanged += (s, e) => UpdateFloat();
      IsVisibleChanged += (s, e) => UpdateFloat();
      // Check once more when the app is idle.
      Dispatcher.BeginInvoke((Action)UpdateFloat, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // ---------- layout widgets ----------
    void ToggleWidgets() {
      // One toggle switches between the two layouts, based on the `disassembled` flag.
      if (disassembled) Reassemble(); else Disassemble();
    }

    // Detach a section from its current parent so it can be re-parented.
    static void Detach(FrameworkElement e) {
      var p = e.Parent as Panel;
      // Only Panel parents are handled; an element under any other kind of parent is left where it
      // is.
      if (p != null) p.Children.Remove(e);
    }

    // Take every section out of the form and park it in its own widget
    // window, laid out over the work area of the current screen.
    void Disassemble() {
      if (disassembled) return;
      Rect wa;
      System.Drawing.Rectangle wr;
      try {
        // Uses the screen holding the form; Math.Max keeps the size at least 1 so a collapsed
        // window still gives a valid rectangle.
        wr = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle((int)Left, (int)Top,
                                  (int)Math.Max(1, Width), (int)Math.Max(1, Height))).WorkingArea;
        wa = new Rect(wr.Left, wr.Top, wr.Width, wr.Height);
      } catch { wa = SystemParameters.WorkArea; }
      double W = wa.Width, H = wa.Height, bx = wa.Left, by = wa.Top;

      // Header and pattern share one widget, with the header docked on top and the pattern filling
      // the rest.
      Detach(secHeader); Detach(secPattern);
      secHeader.Margin = new Thickness(0, 0, 0, 8);
      secPattern.Margin = new Thickness(0);
      var topStack = new DockPanel();
      DockPanel.SetDock(secHeader, System.Windows.Controls.Dock.Top);
      topStack.Children.Add(secHeader);
      topStack.Children.Add(secPattern);

      // On a 1920-wide work area the controls widget starts 384 px in and is 1152 px wide and 182
      // px high.
      AddWidget(topStack, T("Controls"), bx + W * 0.20, by, W * 0.6, 182);
      // Each row gives section, title, left, top, width and height, all relative to the work area;
      // the chat widget is anchored 404 px from the right edge.
      var plan = new[] {
        new object[] { secOrders, T("Orders"),        bx,               by + 196, 360.0, H * 0.66 },
        new object[] { secDetail,  T("Order preview"), bx + 372,        by + 260, W * 0.44, H * 0.56 },
        new object[] { secChat,    T("Desk order"),     wa.Right - 404,  by + 196, 398.0, H * 0.72 },
        new object[] { secLog,     T("Live log"),      bx,               wa.Bottom - 214, W * 0.52, 200.0 },
      };
      foreach (var p in plan) {
        var fe = (FrameworkElement)p[0];
        // Sections that are null are skipped and get no widget.
        if (fe == null) continue;
        Detach(fe);
        fe.Margin = new Thickness(0);
        AddWidget(fe, (string)p[1], (double)p[2], (double)p[3], (double)p[4], (double)p[5]);
      }
      // Set before ApplyTopmost so the form itself drops out of topmost while the widgets carry
      // it.
      disassembled = true;
      ApplyTopmost();
      // The widgets stay on screen on their own; the form and the floating
      // logo are hidden.
      Hide();
      // floatLogoSuppressed stays true, so UpdateFloat won't bring the logo back while the
      // widgets are out.
      if (floatLogo != null) floatLogo.Hide();
      floatLogoSuppressed = true;
    }

    void AddWidget(FrameworkElement content, string title, double x, double y, double w, double h) {
      // Each widget gets Reassemble as a callback, so any widget can bring the whole layout back.
      var ww = new WidgetWindow(title, content, Reassemble) { Left = x, Top = y, Width = w, Height = h, Topmost = stayOnTop };
      // Tracked so ApplyTopmost and Reassemble can reach every widget.
      widgets.Add(ww);
      ww.Show();
    }

    // Reassemble: pull the sections back out of the widget windows and rebuild
    // the original layout.
    void Reassemble() {
      if (!disassembled) return;
      // Cleared first, so any call back into Reassemble while the widgets are closing returns at
      // the guard above.
      disassembled = false;
      foreach (var ww in widgets) { try { ww.Release(); ww.Close(); } catch { } }
      widgets.Clear();

      // Detach every section from wherever it sits now.
      foreach (var fe in new FrameworkElement[] { secChat, secHeader, secPattern, secLog, secOrders, secDetail }) Detach(fe);
      // Both containers are emptied so the sections can be added back in a fixed order.
      rootDock.Children.Clear();
      midGrid.Children.Clear();

      // Restore original placement.
      DockPanel.SetDock(secChat, System.Windows.Controls.Dock.Right);
      // DockPanel docks children in the order they are added: chat right, then header and pattern
      // top, then log bottom.
      rootDock.Children.Add(secChat);
      DockPanel.SetDock(secHeader, System.Windows.Controls.Dock.Top);
      secHeader.Margin = new Thickness(0, 0, 0, 12);
      rootDock.Children.Add(secHeader);
      DockPanel.SetDock(secPattern, System.Windows.Controls.Dock.Top);
      secPattern.Margin = new Thickness(0, 0, 0, 12);
      rootDock.Children.Add(secPattern);
      DockPanel.SetDock(secLog, System.Windows.Controls.Dock.Bottom);
      secLog.Margin = new Thickness(0, 12, 0, 0);
      rootDock.Children.Add(secLog);
      Grid.SetColumn(secOrders, 0);
      secOrders.Margin = new Thickness(0);
      midGrid.Children.Add(secOrders);
      Grid.SetColumn(secDetail, 2);
      secDetail.Margin = new Thickness(0);
      midGrid.Children.Add(secDetail);
      // Added last so it fills the space left after the docked sections.
      rootDock.Children.Add(midGrid);
      // Show the form again.
      floatLogoSuppressed = false;
      ShowWindow();
      ApplyTopmost();
    }

    // ---------- always on top ----------
    void ApplyTopmost() {
      // The form is never topmost while its sections are out in widgets.
      Topmost = stayOnTop && !disassembled;
      foreach (var w in widgets) { try { w.Topmost = stayOnTop; } catch { } }
      if (pinBtn != null) {
        // The pin glyph and colour show the current on-top state.
        pinBtn.Content = (stayOnTop ? "📌 " : "📍 ") + T("On top");
        pinBtn.Foreground = Theme.B(stayOnTop ? Ui.Cyan : Ui.Dim);
      }
    }

    void ToggleTopmost() {
      stayOnTop = !stayOnTop;
      ApplyTopmost();
    }

    // While the form isn't on screen (minimized or closed to the tray), show
    // the floating logo so everything stays reachable - unless it was
    // dismissed.
    void UpdateFloat() {
      // In preview mode the floating logo is never used.
      if (App.Preview) return;
      // The logo is wanted whenever the form is hidden or minimized, except while quitting.
      bool want = !quitting &&
        (!IsVisible || WindowState == WindowState.Minimized);
      if (want && !floatLogoSuppressed) {
        // Created once and reused; the four callbacks open the form, open it maximized, dismiss
        // the logo, and quit.
        if (floatLogo == null) floatLogo = new FloatLogo(
          () => ShowWindow(),
          () => { floatLogoSuppressed = false; Show(); WindowState = WindowState.Maximized; Activate(); },
          () => { floatLogoSuppressed = true; if (floatLogo != null) floatLogo.Hide(); },
          () => Quit());
        floatLogo.Show();
      } else if (floatLogo != null) {
        floatLogo.Hide();
      }
    }

    void ShowWindow() {
      // Explicitly asking for the form (tray, floating logo) shows it again
      // even if it was dismissed before.
      floatLogoSuppressed = false;
      Show();
      // A minimized form is restored to normal size; a maximized one stays maximized.
      if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
      Activate();
    }

    void Quit() {
      // Set first so the visibility changes during shutdown do not make UpdateFloat show the logo
      // again.
      quitting = true;
      StopCepBridge();
      if (floatLogo != null) { try { floatLogo.Close(); } catch { } }
      Agent.Stop();
      // The tray icon is hidden before it is disposed.
      tray.Visible = false; tray.Dispose();
      Close();
      // Ends the app even if other windows, such as widgets, are still open.
      System.Windows.Application.Current.Shutdown();
    }
  }
}
