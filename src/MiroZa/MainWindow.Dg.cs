using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CorelAiLayout;

namespace MiroZa
{
    // The Design Grabber page: a picture in, the tools (MainWindow.DgActions.cs), the result out, its
    // layers and the download menu (MainWindow.ReviewAndDownload.cs).
    internal partial class MainWindow : Window
    {
        Border dgCover;
        TextBlock dgCoverLine;
        StackPanel dgLayers;
        ScrollViewer dgLayerBox;

        // The page's own tools; the layer tiers (Tiers) and the download menu (DlGroups) join them.
        // Remove Background is the same run as its own page's (MainWindow.ToolPages.cs).
        static readonly DgTools.Tool[] DgToolList = {
            new DgTools.Tool { Id = "remove-bg", Label = "Remove Background", ToolId = "remove-bg", Operation = "remove-background", Provider = "apiyi",
                Cost = "2 CR", Note = "The artwork on its own, with a transparent background." },
            new DgTools.Tool { Id = "change-color", Label = "Change Color", Cost = "FREE",
                Note = "The picture's main colour, and the shades near it, become the colour you pick - on this computer, no credits." }
        };
        // One AI design (15 CR, as a desk design costs) made from exactly what is typed.
        static readonly DgTools.Tool DgOwnPrompt = new DgTools.Tool { Id = "custom-prompt", Label = "Custom Prompt", ToolId = "custom-prompt",
            Operation = "layout", Cost = "15 CR", Custom = true, Note = "The AI does exactly what you typed in YOUR OWN PROMPT." };

        UIElement DesignGrabberPage()
        {
            Grid g = new Grid { Margin = new Thickness(14) };
            // Two equal star columns split the page width in half between the input and the
            // result.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // left column -- the picture and the tools
            DockPanel lc = new DockPanel();
            StackPanel lh = new StackPanel();
            lh.Children.Add(new TextBlock { Text = T("DESIGN GRABBER"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Theme.B(Colors.White) });
            lh.Children.Add(new TextBlock { Text = T("PICK A PICTURE · RUN A TOOL · DOWNLOAD THE RESULT"), FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(Ui.Dim), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10) });
            DockPanel.SetDock(lh, Dock.Top);
            lc.Children.Add(lh);

            StackPanel b = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            // With LastChildFill off, the Paste button keeps its own width and does not stretch
            // across the row.
            DockPanel row = new DockPanel { LastChildFill = false };
            // Btn gives every button an 8 px left gap for sitting in a row, so the first button in
            // the row sets it back to 0.
            Button browse = Btn(T("Browse…"), false); browse.Margin = new Thickness(0);
            browse.Click += (s, e) => PickDgInput(); row.Children.Add(browse);
            Button paste = Btn(T("Paste"), false); paste.Click += (s, e) => PasteDgInput();
            row.Children.Add(paste);
            b.Children.Add(row);
            b.Children.Add(new TextBlock { Text = T("PNG · JPG · WEBP"), FontSize = 10, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 6, 0, 8) });
            WrapPanel tools = new WrapPanel();
            foreach (DgTools.Tool tool in DgToolList)
            {
                Button tb = Btn(T(tool.Label) + "  ·  " + T(tool.Cost), false); tb.Margin = new Thickness(0, 0, 6, 6);
                tb.ToolTip = T(tool.Note);
                // The foreach variable is a fresh one on each pass, so each button runs its own
                // tool and not the last one in the list.
                tb.Click += (s, e) => RunDgTool(tool);
                // Every tool button goes into dgButtons, so a run can disable them all together
                // and enable them again when it ends.
                dgButtons.Add(tb); tools.Children.Add(tb);
            }
            b.Children.Add(tools);

            b.Children.Add(new TextBlock { Text = T("YOUR OWN PROMPT"), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 8, 0, 4) });
            dgPrompt = new TextBox { Height = 58, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(8, 4, 8, 4), FontSize = 12, Background = Theme.B(Ui.Field), Foreground = Theme.B(Ui.Txt), BorderBrush = Theme.B(Ui.Line), CaretBrush = Theme.B(Ui.Cyan),
                ToolTip = T("Tell the AI what to do with the picture, e.g. \"make the jersey red and the numbers gold\"") };
            b.Children.Add(dgPrompt);
            Button own = Btn(T("CUSTOM PROMPT") + "  ·  " + DgOwnPrompt.Cost, true); own.Height = 38; own.Margin = new Thickness(0, 6, 0, 0);
            own.ToolTip = T(DgOwnPrompt.Note);
            own.Click += (s, e) => RunDgTool(DgOwnPrompt);
            dgButtons.Add(own); b.Children.Add(own);

            b.Children.Add(new TextBlock { Text = T("LAYERS"), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 12, 0, 6) });
            foreach (Tier t in Tiers)
            {
                // Each tier becomes a "layers" tool. With PerLayer 3 and Hold 30, the cost reads
                // "3 CR / layer (holds 30 CR, the unused part comes back)".
                DgTools.Tool tool = new DgTools.Tool { Id = t.Id, Label = t.Name, ToolId = t.Id, Operation = "layers",
                    Cost = t.PerLayer + " CR / layer (holds " + t.Hold + " CR, the unused part comes back)", Note = t.Blurb };
                // The card is the button: it greys out with the others while a run is on.
                Button card = new Button { Content = TierCard(t), Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                        "<ControlTemplate TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><ContentPresenter/></ControlTemplate>") };
                // The bare template has no disabled look of its own, so dimming to 0.45 is the
                // only sign that the card is off during a run.
                card.IsEnabledChanged += (s, e) => card.Opacity = card.IsEnabled ? 1.0 : 0.45;
                card.Click += (s, e) => RunDgTool(tool);
                dgButtons.Add(card); b.Children.Add(card);
            }
            dgStatus = new TextBlock { FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(2, 4, 0, 0),
                Text = T("Pick a picture, then a tool.") };
            b.Children.Add(dgStatus);
            DockPanel.SetDock(b, Dock.Bottom);
            lc.Children.Add(b);
            // Added last, so the picture box fills the middle of the column; a dropped picture is the input too.
            UIElement inBox = PicBox("🖼", T("Picture"), dgIn = new Image { Stretch = Stretch.Uniform }, out dgInEmpty, delegate() { PickDgInput(); });
            inBox.AllowDrop = true;
            // The copy cursor shows only when DroppedImage finds a usable file; anything else
            // shows the no-drop cursor.
            inBox.DragOver += (s, e) => { e.Effects = DroppedImage(e) != null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            inBox.Drop += (s, e) => { string f = DroppedImage(e); if (f != null) SetDgInput(f); };
            lc.Children.Add(inBox);
            Border left = Card(lc, new Thickness(0, 0, 10, 0));
            Grid.SetColumn(left, 0); g.Children.Add(left);

            // right column -- the result, the layers it came with and the download menu
            DockPanel rp = new DockPanel();
            DockPanel a = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
            Button dl = Btn(T("UPSCALE & DOWNLOAD"), true); dl.Margin = new Thickness(0); dl.Height = 42; dl.FontSize = 14;
            dl.Background = Ui.Gloss("#FFD966", "#C9A227"); dl.Foreground = Theme.B(Colors.Black);
            dl.Click += (s, e) => ShowDownloadMenu();
            // The download button is in dgButtons too, so it is off while a run is changing the
            // result.
            dgButtons.Add(dl); a.Children.Add(dl);
            DockPanel.SetDock(a, Dock.Bottom);
            rp.Children.Add(a);
            dgLayers = new StackPanel { Orientation = Orientation.Horizontal };
            // The strip scrolls sideways only and stays collapsed until ShowLayerStack has more
            // than one file to show.
            dgLayerBox = new ScrollViewer { Content = dgLayers, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            // The strip and the download row are docked before the result box is added, so the
            // result box takes all the height that is left.
            DockPanel.SetDock(dgLayerBox, Dock.Bottom);
            rp.Children.Add(dgLayerBox);
            rp.Children.Add(PicBox("✨", T("Result"), dgOut = new Image { Stretch = Stretch.Uniform }, out dgOutEmpty, delegate() {
                // A click on the result opens it in its default program, once there is one.
                if (dgOutFile.Length > 0) { try { Process.Start(new ProcessStartInfo(dgOutFile) { UseShellExecute = true }); } catch { } } }));
            // The cover and the result card share one grid cell, so the cover lies exactly over
            // the card.
            Grid rc = new Grid();
            rc.Children.Add(Card(rp, new Thickness(0)));
            // The cover sits over the result while a tool runs (DgWait).
            dgCover = WaitCover(out dgCoverLine);
            rc.Children.Add(dgCover);
            Grid.SetColumn(rc, 1); g.Children.Add(rc);
            // The placeholder texts are set after PicBox hands back their TextBlocks through the
            // out parameters.
            dgInEmpty.Text = T("Drop, click to upload, or Paste");
            dgOutEmpty.Text = T("Nothing yet");
            return g;
        }

        void DgWait(bool on, string text) { Cover(dgCover, dgCoverLine, on, text); }

        // The files of the last run under the result: the whole picture first, then each layer.
        // A click shows that one in the result box (and the download menu works on it). One file
        // alone is the result itself, so the strip hides.
        void ShowLayerStack(List<string> files)
        {
            dgLayers.Children.Clear();
            dgLayerBox.Visibility = files.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            if (files.Count < 2) return;
            for (int i = 0; i < files.Count; i++)
            {
                // file is declared inside the loop, so each tile's click keeps its own path. The
                // counter i is shared, and no handler captures it.
                string file = files[i];
                StackPanel tile = new StackPanel { Width = 72 };
                tile.Children.Add(new Image { Source = LoadChatImage(file, 144), Height = 54, Stretch = Stretch.Uniform });
                // Tile 0 is the whole picture and the rest are numbered from 1. Three files show
                // as All, Layer 1, Layer 2.
                tile.Children.Add(new TextBlock { Text = i == 0 ? T("All") : T("Layer") + " " + i, FontSize = 10, Foreground = Theme.B(Ui.Dim),
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
                Border cell = new Border { Child = tile, Padding = new Thickness(4), Margin = new Thickness(0, 0, 6, 4), CornerRadius = new CornerRadius(8),
                    Background = Theme.B(Ui.Card2), BorderBrush = Theme.B(Ui.Line), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                    ToolTip = Path.GetFileName(file) };
                cell.MouseLeftButtonUp += (s, e) => { SetDgResult(file); dgStatus.Text = "✓ " + Path.GetFileName(file); };
                dgLayers.Children.Add(cell);
            }
        }

        // Change Color runs here, free and signed out: the colour picker opens on the picture's
        // main colour, and that colour with the shades near it becomes the one picked.
        void ChangeColor()
        {
            // The input path is read once, here, so a picture picked while the worker runs does
            // not change what gets recoloured.
            string src = dgInFile;
            System.Drawing.Color from;
            try { from = MainColor(src); }
            catch (Exception ex) { FailedRun(T("Change Color"), ex.Message); return; }
            var d = new System.Windows.Forms.ColorDialog { Color = from, FullOpen = true };
            // A cancelled colour dialog returns before any button is disabled, so there is nothing
            // to restore.
            if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            System.Drawing.Color to = d.Color;
            foreach (var b in dgButtons) b.IsEnabled = false;
            DgWait(true, T("Change Color") + "…");
            Agent.Log("Change Color: " + Path.GetFileName(src) + "  (" + ColorHex(from) + " -> " + ColorHex(to) + ")");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string outFile = null, error = null;
                try { outFile = Recolor(src, from, to); }
                catch (Exception ex) { error = ex.Message; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var b in dgButtons) b.IsEnabled = true;
                    DgWait(false, "");
                    if (error != null) { dgStatus.Text = "✖ " + error; Sfx.Alert(); FailedRun(T("Change Color"), error); return; }
                    dgStatus.Text = "✓ " + Path.GetFileName(outFile);
                    SetDgResult(outFile);
                    // A single file hides the layer strip, which clears any layers left from an
                    // earlier run.
                    ShowLayerStack(new List<string> { outFile });
                    Sfx.Done();
                }));
            });
        }

        /// <summary>
        /// Alpha is dropped. R 255, G 128, B 0 gives "#FF8000".
        /// </summary>
        static string ColorHex(System.Drawing.Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        // The commonest colour of the visible pixels (counted in steps of 16 a channel, then averaged).
        static System.Drawing.Color MainColor(string file)
        {
            var count = new Dictionary<int, long[]>();
            // The step is a three-hundredth of each side, at least 1. Sides under 600 px are read
            // pixel by pixel; a 1200 px side is read every 4th pixel.
            using (var bmp = new System.Drawing.Bitmap(file))
                for (int y = 0; y < bmp.Height; y += Math.Max(1, bmp.Height / 300))
                    for (int x = 0; x < bmp.Width; x += Math.Max(1, bmp.Width / 300))
                    {
                        var p = bmp.GetPixel(x, y);
                        // Mostly transparent pixels, alpha under 128, are left out, so a cut-out's
                        // empty background never wins.
                        if (p.A < 128) continue;
                        // Each channel keeps its top 4 bits, so similar shades share one 12-bit
                        // key. Example: (200, 100, 50) gives 12, 6, 3, and the key is 12 << 8 | 6
                        // << 4 | 3 = 3171.
                        int key = (p.R >> 4) << 8 | (p.G >> 4) << 4 | p.B >> 4;
                        long[] c;
                        if (!count.TryGetValue(key, out c)) count[key] = c = new long[4];
                        c[0]++; c[1] += p.R; c[2] += p.G; c[3] += p.B;
                    }
            long[] top = null;
            foreach (long[] c in count.Values) if (top == null || c[0] > top[0]) top = c;
            // If no sampled pixel has alpha 128 or more, this throws, and ChangeColor reports it
            // through FailedRun before any dialog opens.
            if (top == null) throw new Exception(T("The picture has no visible colour."));
            // The result is the integer average of the real pixels in the winning bucket, not the
            // bucket's centre. So the dialog opens on a colour that actually occurs in the
            // picture.
            return System.Drawing.Color.FromArgb((int)(top[1] / top[0]), (int)(top[2] / top[0]), (int)(top[3] / top[0]));
        }

        // Writes "<name>-change-color.png" beside the picture: every pixel near `from` moves by
        // to - from, so the shading stays.
        static string Recolor(string file, System.Drawing.Color from, System.Drawing.Color to)
        {
            string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFileNameWithoutExtension(file) + "-change-color");
            string outFile = stem + ".png";
            // An existing result is never overwritten. The names go "<name>-change-color.png",
            // then "<name>-change-color 2.png", "… 3.png" and so on.
            for (int i = 2; File.Exists(outFile); i++) outFile = stem + " " + i + ".png";
            using (var src = new System.Drawing.Bitmap(file))
            using (var bmp = new System.Drawing.Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                // With a width and height given, DrawImage draws at the source's pixel size.
                // Without them it would scale by the picture's DPI and could shift or crop the
                // copy.
                using (var gr = System.Drawing.Graphics.FromImage(bmp)) gr.DrawImage(src, 0, 0, src.Width, src.Height);
                var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                byte[] px = new byte[bd.Stride * bmp.Height];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
                int dr = to.R - from.R, dg = to.G - from.G, db = to.B - from.B;
                // Format32bppArgb lies in memory as blue, green, red, alpha, so i is blue, i + 1
                // green, i + 2 red and i + 3 alpha.
                for (int i = 0; i + 3 < px.Length; i += 4)
                {
                    // Fully transparent pixels stay as they are, so recolouring cannot tint the
                    // empty background.
                    if (px[i + 3] == 0) continue;
                    int r = px[i + 2] - from.R, g = px[i + 1] - from.G, b = px[i] - from.B;
                    // Only pixels within a colour distance of 64 of `from` change; comparing
                    // squares avoids a square root. Example: off by 40, 40 and 20 gives 1600 +
                    // 1600 + 400 = 3600, which is under 4096, so it moves.
                    if (r * r + g * g + b * b > 64 * 64) continue;
                    // Each channel is clamped to 0..255, so shades near the ends flatten. Example:
                    // red 240 with dr = +30 becomes 255, not 270.
                    px[i + 2] = (byte)Math.Max(0, Math.Min(255, px[i + 2] + dr));
                    px[i + 1] = (byte)Math.Max(0, Math.Min(255, px[i + 1] + dg));
                    px[i] = (byte)Math.Max(0, Math.Min(255, px[i] + db));
                }
                // The edited bytes must be copied back before UnlockBits, or the saved PNG keeps
                // the old pixels.
                System.Runtime.InteropServices.Marshal.Copy(px, 0, bd.Scan0, px.Length);
                bmp.UnlockBits(bd);
                bmp.Save(outFile, System.Drawing.Imaging.ImageFormat.Png);
            }
            return outFile;
        }
    }
}
