/*
 * Builds two tool pages for the main window, font generation and background removal, and runs each
 * tool off the UI thread. Each page is a two-column grid: the left card takes the input picture,
 * from a file dialog or from the clipboard through PasteToFile, and the right card shows the
 * result under a spinner cover from WaitCover. A run checks sign-in, asks the user to confirm the
 * credit cost, disables the run button and shows the cover. It then calls the tool on a
 * thread-pool thread and posts the outcome back through Dispatcher.BeginInvoke, where the buttons,
 * cover and status text are updated. The small helpers at the end let other threads log, refresh
 * or show a tray tip by queueing that work on the dispatcher.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CorelAiLayout;
using Microsoft.Win32;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace MiroZa
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Assigns the font page's fields (fontStd, fontExt, fontGo, fontStatus, fontIn,
        /// fontInEmpty, fontSave, fontInstall, fontDone, fontCover, fontCoverLine). The other font
        /// methods use these fields directly, so this page has to be built before any of them is
        /// called.
        /// </summary>
        private UIElement FontGenPage()
        {
            Grid g = new Grid { Margin = new Thickness(14) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // left column -- a picture of the lettering the font works from
            DockPanel lc = new DockPanel();
            StackPanel lh = new StackPanel();
            lh.Children.Add(new TextBlock { Text = T("FONT GENERATION"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Theme.B(Colors.White) });
            lh.Children.Add(new TextBlock { Text = T("UPLOAD TEXT · GET A REAL, INSTALLABLE FONT FILE"), FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(Ui.Dim), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10) });
            // The docked header and button stack are added before the picture box. The DockPanel's
            // last child, the PicBox added below, then fills whatever height is left between them.
            DockPanel.SetDock(lh, Dock.Top);
            lc.Children.Add(lh);

            StackPanel b = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            // LastChildFill is off so the Paste button keeps its natural width beside Browse
            // instead of stretching across the row.
            DockPanel row = new DockPanel { LastChildFill = false };
            Button browse = Btn(T("Browse…"), false); browse.Margin = new Thickness(0);
            browse.Click += (s, e) => PickFontInput(); row.Children.Add(browse);
            Button paste = Btn(T("Paste"), false); paste.Click += (s, e) => PasteFontInput();
            row.Children.Add(paste);
            b.Children.Add(row);
            b.Children.Add(new TextBlock { Text = T("PNG · JPG · WEBP — up to 25 MB"), FontSize = 10, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 6, 0, 12) });
            // The credit figures in these labels are plain text, while the confirmation dialog
            // takes its cost from MixFont.StandardCr and ExtendedCr, so the two need to be changed
            // together.
            fontStd = new RadioButton { IsChecked = true, Foreground = Theme.B(Ui.Txt), Margin = new Thickness(0, 0, 0, 5),
                Content = T("Standard") + "  ·  18 CR  —  " + T("72 glyphs, ready in about 25 seconds") };
            fontExt = new RadioButton { Foreground = Theme.B(Ui.Txt),
                Content = T("Extended") + "  ·  45 CR  —  " + T("319 glyphs, every Latin language, 2-3 minutes") };
            b.Children.Add(fontStd); b.Children.Add(fontExt);
            fontGo = Btn(T("GENERATE FONT"), true); fontGo.Height = 42; fontGo.FontSize = 14;
            fontGo.Margin = new Thickness(0, 12, 0, 0);
            fontGo.Background = Ui.Gloss("#FFD966", "#C9A227"); fontGo.Foreground = Theme.B(Colors.Black);
            fontGo.Click += (s, e) => RunFontGen(); b.Children.Add(fontGo);
            fontStatus = new TextBlock { FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 8, 0, 0),
                Text = T("Upload an image of text to start.") };
            b.Children.Add(fontStatus);
            DockPanel.SetDock(b, Dock.Bottom);
            lc.Children.Add(b);
            // The picture box hands back its placeholder text block through fontInEmpty, and
            // clicking the empty box opens the same picker as Browse.
            lc.Children.Add(PicBox("🖼", T("Image of text"), fontIn = new Image { Stretch = Stretch.Uniform }, out fontInEmpty, delegate() { PickFontInput(); }));
            Border left = Card(lc, new Thickness(0, 0, 10, 0));
            Grid.SetColumn(left, 0); g.Children.Add(left);

            // right column -- the result, with "Save as…" and "Install the font"
            DockPanel rp = new DockPanel();
            TextBlock rh = new TextBlock { Text = T("RESULT"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.B(Ui.Blue),
                Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(rh, Dock.Top);
            rp.Children.Add(rh);
            DockPanel a = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
            // Save and Install start disabled and are only enabled in RunFontGen's success branch,
            // after fontOutFile has been set.
            Button save = Btn(T("Save as…"), false); save.Margin = new Thickness(0); save.IsEnabled = false;
            save.Click += (s, e) => SaveFontAs(); a.Children.Add(save);
            fontSave = save;
            Button inst = Btn(T("Install the font"), true); inst.IsEnabled = false;
            inst.Click += (s, e) => InstallFont(); a.Children.Add(inst);
            fontInstall = inst;
            DockPanel.SetDock(a, Dock.Bottom);
            rp.Children.Add(a);
            fontDone = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Foreground = Theme.B(Ui.Dim), VerticalAlignment = VerticalAlignment.Center,
                Text = T("No font yet - upload a picture of lettering and press GENERATE FONT.") };
            rp.Children.Add(new Border { Child = fontDone, Background = Theme.B(Ui.Bg), CornerRadius = new CornerRadius(10),
                BorderBrush = Theme.B(Ui.Line), BorderThickness = new Thickness(1), Padding = new Thickness(20) });
            // The card and the wait cover share one grid cell, and the cover is added last, so
            // when visible it is drawn over the whole result card.
            Grid rc = new Grid();
            rc.Children.Add(Card(rp, new Thickness(0)));
            fontCover = WaitCover(out fontCoverLine);
            rc.Children.Add(fontCover);
            Grid.SetColumn(rc, 1); g.Children.Add(rc);
            // Set after PicBox returns because fontInEmpty only exists once that call has filled
            // the out parameter.
            fontInEmpty.Text = T("Drop, click to upload, or paste (Ctrl+V)");
            return g;
        }

        private void PickFontInput()
        {
            OpenFileDialog d = new OpenFileDialog { Title = T("Image of text"),
                Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp" };
            // ShowDialog returns a nullable bool, so a cancelled dialog leaves fontInFile and the
            // preview exactly as they were.
            if (d.ShowDialog(this) == true) SetFontInput(d.FileName);
        }
        /// <summary>
        /// PasteToFile has already logged its reason when it returns null, so this method just does
        /// nothing in that case.
        /// </summary>
        private void PasteFontInput() { string f = PasteToFile(); if (f != null) SetFontInput(f); }
        private void SetFontInput(string file)
        {
            // The path is stored even if the preview fails to load. In that case the placeholder
            // stays visible, but RunFontGen will still send this file.
            fontInFile = file; fontIn.Source = LoadChatImage(file, 700);
            fontInEmpty.Visibility = fontIn.Source == null ? Visibility.Visible : Visibility.Collapsed;
            fontStatus.Text = T("Ready. Pick Standard or Extended, then press GENERATE FONT.");
        }
        private void RunFontGen()
        {
            if (!Account.SignedIn)
            { Note(T("Font Generator"), T("Sign in with your Design Grabber account first (SETTINGS)."), false); return; }
            // If no picture is set, or the stored file has since disappeared, the picker is
            // offered; an empty path after that means the user gave up and the run stops.
            if (fontInFile.Length == 0 || !File.Exists(fontInFile)) { PickFontInput(); if (fontInFile.Length == 0) return; }
            // IsChecked is a nullable bool; comparing with true makes an unset state fall back to
            // Standard.
            bool ext = fontExt.IsChecked == true;
            int cost = ext ? MixFont.ExtendedCr : MixFont.StandardCr;
            // Declining here returns before anything is disabled, logged or queued, so nothing is
            // spent.
            if (!Confirm(T("Font Generator"),
                (ext ? T("Extended - 319 glyphs, every Latin language.") : T("Standard - 72 glyphs: letters, numbers and punctuation.")) + "\n\n"
                + T("Picture:") + "  " + Path.GetFileName(fontInFile) + "\n"
                + T("Cost:") + "  " + cost + " CR\n"
                + (ext ? T("This one takes 2-3 minutes.") : T("Usually ready in about 25 seconds.")),
                T("Generate"), T("Cancel"), Theme.Hex("#FFD60A"))) return;
            // All three buttons are disabled for the run. Only fontGo is re-enabled on failure,
            // while Save and Install come back only when a new font file exists.
            fontGo.IsEnabled = false; fontSave.IsEnabled = false; fontInstall.IsEnabled = false;
            Cover(fontCover, fontCoverLine, true, T("Font Generator") + "…");
            Agent.Log("Font Generator: " + Path.GetFileName(fontInFile) + "  (" + cost + " CR)");
            Sfx.Start();
            // The path and output folder are copied into locals so the worker uses the values
            // chosen now, even if the user picks another picture while the run is going.
            string file = fontInFile, dir = Path.Combine(Agent.Root, "fonts");
            // Nothing inside this delegate may touch WPF controls directly; all UI changes are
            // queued back through Dispatcher.BeginInvoke.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string ttf = null, err = null;
                // Any exception from MixFont.Run is reduced to its message in err, and ttf stays
                // null. Progress lines go to Agent.Log straight from the worker thread.
                try { ttf = MixFont.Run(file, ext, dir, delegate(string s) { Agent.Log(s); }).File; }
                catch (Exception ex) { err = ex.Message; }
                Dispatcher.BeginInvoke(new Action(delegate()
                {
                    // On failure the status shows the message with a cross, and fontOutFile keeps
                    // whatever it held before, but Save and Install stay disabled.
                    fontGo.IsEnabled = true; Cover(fontCover, fontCoverLine, false, ""); if (err != null) { fontStatus.Text = "✖ " + err; Agent.Log("Font Generator: " + err); Sfx.Alert(); FailedRun(T("Font Generator"), err); }
                    else { fontOutFile = ttf; fontSave.IsEnabled = true; fontInstall.IsEnabled = true;
                        // Shows the file name on the first line and the full path on the second,
                        // e.g. a result in the fonts folder appears as its name then its complete
                        // location.
                        fontDone.Text = "✓ " + Path.GetFileName(ttf) + "\n" + ttf + "\n\n"
                            + T("The letters show the font straight away");
                        Sfx.Done(); Refresh(); }
                }));
            });
        }
        private void SaveFontAs()
        {
            // Returns quietly if no font has been made yet or the generated file was removed
            // since.
            if (fontOutFile.Length == 0 || !File.Exists(fontOutFile)) return;
            SaveFileDialog d = new SaveFileDialog { Title = T("Save the font"), Filter = "TrueType font|*.ttf",
                DefaultExt = ".ttf", FileName = Path.GetFileName(fontOutFile) };
            if (d.ShowDialog(this) != true) return;
            // Overwrite is passed as true because the save dialog has already let the user choose
            // an existing file to replace.
            try { File.Copy(fontOutFile, d.FileName, true); Agent.Log(T("Saved: ") + d.FileName); Sfx.Done(); }
            catch (Exception ex) { Note(T("Font Generator"), ex.Message, true); }
        }
        private void InstallFont()
        {
            if (fontOutFile.Length == 0 || !File.Exists(fontOutFile)) return;
            // UseShellExecute makes the .ttf open through its file association instead of being
            // started as a program.
            try { Process.Start(new ProcessStartInfo(fontOutFile) { UseShellExecute = true }); } // hands off to Windows's font viewer/installer
            catch (Exception ex) { Note(T("Font Generator"), ex.Message, true); }
        }

        /// <summary>
        /// Built like FontGenPage, but the result is shown as a picture, and the right card offers
        /// Open folder and Save as instead of Install.
        /// </summary>
        private UIElement RemoveBgPage()
        {
            Grid g = new Grid { Margin = new Thickness(14) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            DockPanel lc = new DockPanel();
            StackPanel lh = new StackPanel();
            lh.Children.Add(new TextBlock { Text = T("REMOVE BACKGROUND"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Theme.B(Colors.White) });
            lh.Children.Add(new TextBlock { Text = T("AI CUTOUT · THE ARTWORK ON ITS OWN"), FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(Ui.Dim), Margin = new Thickness(0, 2, 0, 10) });
            DockPanel.SetDock(lh, Dock.Top);
            lc.Children.Add(lh);

            StackPanel b = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel row = new DockPanel { LastChildFill = false };
            Button browse = Btn(T("Browse…"), false); browse.Margin = new Thickness(0);
            browse.Click += (s, e) => PickRbInput(); row.Children.Add(browse);
            // Same steps as PasteFontInput, written inline for this page.
            Button paste = Btn(T("Paste"), false); paste.Click += (s, e) => { string f = PasteToFile(); if (f != null) SetRbInput(f); };
            row.Children.Add(paste);
            b.Children.Add(row);
            // The 2 CR price appears in this label, the confirmation text, the log line and the
            // tool descriptor, so all four must agree.
            rbGo = Btn(T("REMOVE BACKGROUND") + "  ·  2 CR", true); rbGo.Height = 42; rbGo.FontSize = 14;
            rbGo.Margin = new Thickness(0, 12, 0, 0);
            rbGo.Click += (s, e) => RunRemoveBg(); b.Children.Add(rbGo);
            rbStatus = new TextBlock { FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 8, 0, 0),
                Text = T("Pick a picture to start.") };
            b.Children.Add(rbStatus);
            DockPanel.SetDock(b, Dock.Bottom);
            lc.Children.Add(b);
            lc.Children.Add(PicBox("🖼", T("Picture"), rbIn = new Image { Stretch = Stretch.Uniform }, out rbInEmpty, delegate() { PickRbInput(); }));
            Border left = Card(lc, new Thickness(0, 0, 10, 0));
            Grid.SetColumn(left, 0); g.Children.Add(left);

            DockPanel rp = new DockPanel();
            DockPanel a = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
            rbOpen = Btn(T("Open folder"), false); rbOpen.Margin = new Thickness(0); rbOpen.IsEnabled = false;
            // Explorer's /select switch opens the folder with the file highlighted. The quotes
            // keep a path with spaces as one argument, and any failure is ignored.
            rbOpen.Click += (s, e) => { if (rbOutFile.Length == 0) return;
                try { Process.Start("explorer.exe", "/select,\"" + rbOutFile + "\""); } catch { } };
            a.Children.Add(rbOpen);
            Button save = Btn(T("Save as…"), true); save.IsEnabled = false;
            // The handler reads rbOutFile at click time, so it always copies the most recent
            // cutout rather than the one present when the page was built.
            save.Click += (s, e) => { if (rbOutFile.Length == 0 || !File.Exists(rbOutFile)) return;
                SaveFileDialog d = new SaveFileDialog { Title = T("Save"), Filter = "PNG|*.png",
                    DefaultExt = ".png", FileName = Path.GetFileName(rbOutFile) };
                if (d.ShowDialog(this) != true) return;
                try { File.Copy(rbOutFile, d.FileName, true); Agent.Log(T("Saved: ") + d.FileName); Sfx.Done(); }
                catch (Exception ex) { Note(T("Remove Background"), ex.Message, true); } };
            a.Children.Add(save); rbSave = save;
            DockPanel.SetDock(a, Dock.Bottom);
            rp.Children.Add(a);
            // Clicking the result box opens the cutout in its default viewer once a result exists;
            // before that the click does nothing.
            rp.Children.Add(PicBox("✂", T("Cut out"), rbOut = new Image { Stretch = Stretch.Uniform }, out rbOutEmpty, delegate() {
                if (rbOutFile.Length > 0) { try { Process.Start(new ProcessStartInfo(rbOutFile) { UseShellExecute = true }); } catch { } } }));
            Grid rc = new Grid();
            rc.Children.Add(Card(rp, new Thickness(0)));
            // Each page gets its own cover and caption, so a wait on one page does not hide the
            // other.
            rbCover = WaitCover(out rbCoverLine);
            rc.Children.Add(rbCover);
            Grid.SetColumn(rc, 1); g.Children.Add(rc);
            rbInEmpty.Text = T("Pick a picture - Browse or Paste");
            rbOutEmpty.Text = T("Nothing yet");
            return g;
        }
        private void PickRbInput()
        {
            OpenFileDialog d = new OpenFileDialog { Title = T("Picture"),
                Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp" };
            if (d.ShowDialog(this) == true) SetRbInput(d.FileName);
        }
        private void SetRbInput(string file)
        {
            // As in SetFontInput, the path is kept even if the preview cannot be loaded.
            rbInFile = file; rbIn.Source = LoadChatImage(file, 700);
            rbInEmpty.Visibility = rbIn.Source == null ? Visibility.Visible : Visibility.Collapsed;
            rbStatus.Text = T("Ready.");
        }
        private void RunRemoveBg()
        {
            if (!Account.SignedIn)
            { Note(T("Remove Background"), T("Sign in with your Design Grabber account first (SETTINGS)."), false); return; }
            // Same guard as RunFontGen: an empty or vanished input offers the picker, and an empty
            // path afterwards stops the run.
            if (rbInFile.Length == 0 || !File.Exists(rbInFile)) { PickRbInput(); if (rbInFile.Length == 0) return; }
            if (!Confirm(T("Remove Background"),
                T("The artwork on its own, with a transparent background.") + "\n\n"
                + T("Picture:") + "  " + Path.GetFileName(rbInFile) + "\n"
                + T("Cost:") + "  2 CR",
                T("Run it"), T("Cancel"), Theme.Hex("#FFD60A"))) return;
            // A fresh tool descriptor is built for each run, and DgTools.Run receives these fields
            // as they are written here.
            DgTools.Tool tool = new DgTools.Tool { Id = "remove-bg", Label = "Remove Background",
                ToolId = "remove-bg", Operation = "remove-background", Provider = "apiyi", Cost = "2 CR",
                Note = "The artwork on its own, with a transparent background." };
            // Only the run button is disabled, so Open folder and Save as stay usable and still
            // point at the previous result during the run.
            rbGo.IsEnabled = false; Cover(rbCover, rbCoverLine, true, T("Remove Background") + "…");
            Agent.Log("Remove Background: " + Path.GetFileName(rbInFile) + "  (2 CR)");
            Sfx.Start();
            string file = rbInFile;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string outFile = null, err = null;
                // The progress callback runs on the worker thread. It logs each line and posts it
                // to the cover caption, so the user sees the tool's own progress text.
                try { outFile = DgTools.Run(tool, file, "", delegate(string line) { Agent.Log(line);
                        // Cover ignores an empty line, so a blank progress message leaves the
                        // previous caption showing.
                        Dispatcher.BeginInvoke(new Action(delegate() { Cover(rbCover, rbCoverLine, true, line); })); }); }
                catch (Exception ex) { err = ex.Message; }
                Dispatcher.BeginInvoke(new Action(delegate()
                {
                    // This is posted from the same thread, and at the same priority, as every
                    // progress update. It is therefore handled after them, and a late progress
                    // line cannot bring the cover back.
                    rbGo.IsEnabled = true; Cover(rbCover, rbCoverLine, false, "");
                    // Returning here skips the success steps, leaving rbOutFile and the shown
                    // cutout from any earlier run in place.
                    if (err != null) { rbStatus.Text = "✖ " + err; Agent.Log("Remove Background: " + err); Sfx.Alert(); FailedRun(T("Remove Background"), err); return; }
                    rbOutFile = outFile; rbOpen.IsEnabled = true; rbSave.IsEnabled = true;
                    rbOut.Source = LoadChatImage(outFile, 900);
                    // If the cutout cannot be previewed, the placeholder stays visible, but the
                    // file is still set for Open folder and Save as.
                    rbOutEmpty.Visibility = rbOut.Source == null ? Visibility.Visible : Visibility.Collapsed;
                    rbStatus.Text = "✓ " + Path.GetFileName(outFile);
                    Sfx.Done(); Refresh();
                }));
            });
        }

        // a copied file is used as it is; a copied picture is written out as a PNG first
        private string PasteToFile()
        {
            try
            {
                // A copied file takes precedence over a copied image. Only the first entry of the
                // drop list is used, as is, without copying it or checking its extension.
                if (Clipboard.ContainsFileDropList())
                {
                    StringCollection dropped = Clipboard.GetFileDropList();
                    if (dropped.Count > 0) return dropped[0];
                }
                // With neither a file nor an image on the clipboard, the user is told through the
                // log and null is returned.
                if (!Clipboard.ContainsImage()) { AddLog(T("Nothing to paste - copy a picture first.")); return null; }
                BitmapSource image = Clipboard.GetImage();
                string dir = Path.Combine(Agent.Root, "desk-uploads");
                Directory.CreateDirectory(dir);
                // The name comes from local time to the second, e.g. 3 March at 14:05:09 gives
                // paste-0303-140509.png.
                string file = Path.Combine(dir, "paste-" + DateTime.Now.ToString("MMdd-HHmmss") + ".png");
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(image));
                // The using block closes the stream before the path is returned, so the PNG is
                // complete when the caller loads it.
                using (FileStream fs = File.Create(file)) enc.Save(fs);
                return file;
            }
            catch (Exception ex) { AddLog(T("Could not paste: ") + ex.Message); return null; }
        }

        // an uncovered wait, while a CR-spending button is greyed out, was the agent looking hung
        private Border WaitCover(out TextBlock line)
        {
            // The spinner is a faint full ring with a dashed, rotating arc layered on top of it in
            // one grid.
            StackPanel stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid spin = new Grid { Width = 54, Height = 54, HorizontalAlignment = HorizontalAlignment.Center };
            spin.Children.Add(new Ellipse { Width = 54, Height = 54, StrokeThickness = 4, Stroke = Theme.B(Ui.Alpha(Ui.Blue, 51)) });
            // WPF measures dashes in multiples of the stroke thickness: 11 and 6 at thickness 4
            // give 44-pixel dashes with 24-pixel gaps, about two and a third pairs around the
            // ring.
            Ellipse arc = new Ellipse { Width = 54, Height = 54, StrokeThickness = 4, Stroke = Ui.Grad(Ui.Cyan, Ui.Blue),
                StrokeDashArray = new DoubleCollection(new double[] { 11, 6 }), StrokeDashCap = PenLineCap.Round };
            RotateTransform rot = new RotateTransform();
            // The centre origin makes the arc spin in place; without it, the rotation would swing
            // around the top-left corner.
            arc.RenderTransformOrigin = new Point(0.5, 0.5); arc.RenderTransform = rot;
            // The animation starts at creation and repeats forever, even while the cover is
            // collapsed, turning at 360 degrees per 1.5 s, i.e. 240 degrees per second.
            rot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.5))) { RepeatBehavior = RepeatBehavior.Forever });
            spin.Children.Add(arc); stack.Children.Add(spin);
            // This caption is handed back to the caller, and Cover later writes progress text into
            // it.
            line = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = Theme.B(Ui.Cyan),
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Margin = new Thickness(0, 16, 0, 0) };
            stack.Children.Add(line);
            stack.Children.Add(new TextBlock { Text = T("Please wait for the process to finish."), FontSize = 11,
                Foreground = Theme.B(Ui.Dim), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300, Margin = new Thickness(0, 6, 0, 0) });
            // The cover starts collapsed and only appears when Cover is called with on set to
            // true.
            return new Border { Child = stack, CornerRadius = new CornerRadius(16), Visibility = Visibility.Collapsed,
                Background = Theme.B(Ui.Alpha(Theme.Hex("#0A0D13"), 224)), BorderBrush = Theme.B(Ui.Alpha(Ui.Cyan, 0x66)), BorderThickness = new Thickness(1) };
        }

        /// <summary>
        /// Takes the cover and caption as arguments, so one method serves every page. A null cover
        /// makes it do nothing, hiding leaves the caption unchanged, and text must not be null when
        /// on is true.
        /// </summary>
        private static void Cover(Border cover, TextBlock line, bool on, string text)
        {
            if (cover == null) return;
            cover.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on && text.Length > 0 && line != null) line.Text = text;
        }

        /// <summary>
        /// Static click handler that any button can share to play the click sound.
        /// </summary>
        private static void OnClickSound(object sender, RoutedEventArgs e) {
            Sfx.Click();
        }
        /// <summary>
        /// Reassemble is queued only when the disassembled flag is set and the window has just
        /// become visible. Background priority lets pending layout and rendering finish before it
        /// runs.
        /// </summary>
        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (disassembled && this.IsVisible) {
                this.Dispatcher.BeginInvoke(new Action(Reassemble), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        /// <summary>
        /// Callable from any thread: the line is queued for the UI thread and the call returns at
        /// once, without waiting for AddLog.
        /// </summary>
        private void LogFromAnyThread(string line) {
            this.Dispatcher.BeginInvoke(new Action(() => {
                AddLog(line);
            }));
        }
        /// <summary>
        /// Lets worker threads ask for a Refresh, which then runs later on the UI thread.
        /// </summary>
        private void RefreshFromAnyThread() {
            this.Dispatcher.BeginInvoke(new Action(Refresh));
        }
        /// <summary>
        /// The tip is queued onto the UI thread with a 5000 ms timeout. Any exception from showing
        /// it is discarded, so a failing tray icon does not break the caller.
        /// </summary>
        private void ShowTrayTip(string s) {
            this.Dispatcher.BeginInvoke(new Action(() => {
                try {
                    tray.ShowBalloonTip(5000, App.AppTitle, s, System.Windows.Forms.ToolTipIcon.Info);
                } catch {
                }
            }));
        }
    }
}
