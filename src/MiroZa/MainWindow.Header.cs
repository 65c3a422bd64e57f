using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using CorelAiLayout;

namespace MiroZa
{
    partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the title area from scratch. It shows the optional shop logo, then either the
        /// animated brand image or a lettered shop name with its tagline. The window title and
        /// kicker text are set on both paths.
        /// </summary>
        void ShowShop()
        {
            // Clear first, because this can run again and would otherwise stack duplicate logos.
            titleHost.Children.Clear();
            string shop = App.ShopName;
            FrameworkElement logo = null;

            string logoPath = App.ShopLogo;
            if (File.Exists(logoPath))
            {
                try
                {
                    var logoBitmap = new System.Windows.Media.Imaging.BitmapImage();
                    logoBitmap.BeginInit();
                    logoBitmap.UriSource = new Uri(logoPath);
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards.
                    logoBitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // IgnoreImageCache makes a replaced logo at the same path show its new content
                    // instead of a cached copy.
                    logoBitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                    logoBitmap.EndInit();
                    var frame = new Grid { Width = 128, Height = 108, Margin = new Thickness(0, 0, 16, 0) };
                    frame.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(18), Background = System.Windows.Media.Brushes.White,
                        BorderBrush = Theme.B(Ui.Alpha(System.Windows.Media.Colors.Black, 48)), BorderThickness = new Thickness(1),
                        Padding = new Thickness(8, 6, 8, 6), Effect = Ui.Ink(5),
                        Child = new System.Windows.Controls.Image
                        {
                            Source = logoBitmap, Stretch = System.Windows.Media.Stretch.Uniform
                        }
                    });
                    logo = frame;
                }
                catch { }
            }
            if (logo != null)
            {
                titleHost.Children.Add(logo);
            }

            string designLogoPath = Path.Combine(Engine.InstallDir, "assets", "designgrabber-logo.png");
            if (File.Exists(designLogoPath))
            {
                try
                {
                    var designBitmap = new System.Windows.Media.Imaging.BitmapImage();
                    designBitmap.BeginInit();
                    designBitmap.UriSource = new Uri(designLogoPath);
                    designBitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Decoding at 1100 px wide keeps a sharp source for the 46 px-high HighQuality
                    // downscale without holding the full-size bitmap.
                    designBitmap.DecodePixelWidth = 1100;
                    designBitmap.EndInit();
                    // Frozen because the same bitmap feeds both the image and the shine's
                    // ImageBrush mask.
                    designBitmap.Freeze();
                    var image = new System.Windows.Controls.Image
                    {
                        Source = designBitmap,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        Height = 46
                    };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    var glow = new DropShadowEffect
                    {
                        Color = Theme.Hex("#00D2FF"),
                        ShadowDepth = 0,
                        BlurRadius = 14,
                        Opacity = 0.80
                    };
                    image.Effect = glow;
                    // The highlight is a narrow white band. It is transparent up to 0.38, peaks at
                    // alpha 140 at 0.50, and is transparent again from 0.62.
                    var shine = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                    shine.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0));
                    shine.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.38));
                    shine.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(140, 255, 255, 255), 0.50));
                    shine.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.62));
                    shine.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 1));
                    // X is relative to the rectangle's width, so -1 puts the band fully off the
                    // left edge and 1 fully off the right.
                    var shineMove = new TranslateTransform(-1, 0);
                    shine.RelativeTransform = shineMove;
                    var shineLayer = new System.Windows.Shapes.Rectangle
                    {
                        Fill = shine,
                        OpacityMask = new ImageBrush(designBitmap),
                        IsHitTestVisible = false
                    };
                    var logoFrame = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
                    logoFrame.Children.Add(image);
                    logoFrame.Children.Add(shineLayer);
                    titleHost.Children.Add(logoFrame);
                    // Each 6 s cycle holds off-screen until 3.4 s, crosses the logo in 1.4 s (3.4
                    // to 4.8), then rests off the right edge until 6 s.
                    var sweep = new DoubleAnimationUsingKeyFrames
                    {
                        Duration = TimeSpan.FromSeconds(6),
                        RepeatBehavior = RepeatBehavior.Forever
                    };
                    sweep.KeyFrames.Add(new LinearDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    sweep.KeyFrames.Add(new LinearDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.4))));
                    sweep.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.8))));
                    sweep.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(6))));
                    shineMove.BeginAnimation(TranslateTransform.XProperty, sweep);
                    // Blur breathes between 11 and 27 over 1.9 s each way, which is 3.8 s per full
                    // pulse.
                    var glowPulse = new DoubleAnimation(11, 27, TimeSpan.FromSeconds(1.9))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, glowPulse);
                    // The glow colour drifts cyan to pink over 3.6 s and back. Its period differs
                    // from the blur pulse, so the two rarely line up.
                    var colorPulse = new ColorAnimation(Theme.Hex("#00D2FF"), Theme.Hex("#FF2E88"), TimeSpan.FromSeconds(3.6))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    glow.BeginAnimation(DropShadowEffect.ColorProperty, colorPulse);
                    if (kickerName != null) kickerName.Text = shop.ToUpperInvariant() + "  ";
                    Title = shop + " Layout Agent";
                    // Return here so the text-based title below is not also added. The title and
                    // kicker above must stay in step with the fallback path.
                    return;
                }
                catch { }
            }

            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Names up to 14 characters get 62. Longer names get 868 / length, so the line keeps
            // about the same width (14 × 62 = 868), with 36 as the minimum. Example: 20 characters
            // gives 43.4; 28 characters gives 31, raised to 36.
            double titleSize = shop.Length <= 14 ? 62 : Math.Max(36, 868.0 / shop.Length);
            titleStack.Children.Add(Lettering(shop.ToUpperInvariant(), titleSize, Ui.Cyan, 4));
            var ribbon = new Border
            {
                Background = System.Windows.Media.Brushes.Black,
                Padding = new Thickness(12, 2, 12, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(6, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = string.Join(" ", App.ShopTagline.ToUpperInvariant().ToCharArray()),
                    FontFamily = Ui.Heading, FontSize = 20, Foreground = Theme.B(Ui.Cyan)
                }
            };
            titleStack.Children.Add(ribbon);
            titleHost.Children.Add(titleStack);
            if (kickerName != null) kickerName.Text = shop.ToUpperInvariant() + "  ";
            Title = shop + " Layout Agent";
        }

        UIElement UserTag()
        {
            bool on = Account.SignedIn;
            // Only the not-signed-in text goes through translation; the email is shown as is.
            string who = on ? Account.Email : T("NOT signed in");
            var tb = new TextBlock
            {
                Text = (on ? "👤 " : "🔑 ") + who, FontSize = 11, FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Theme.B(on ? Ui.Dim : Ui.Bad),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = on ? T("Design Grabber account. Click to see your account.") : T("Sign in with your Design Grabber account to design orders")
            };
            // The tag opens Settings, where sign-in and account details live.
            tb.MouseLeftButtonUp += (s, e) => ShowSettings();
            return tb;
        }

        Border CreditsBadge()
        {
            bool on = Account.SignedIn;
            // A negative credit count means the balance is not known yet. It shows "…" and never
            // counts as low. "Low" applies only when signed in with a known balance below
            // LowCredits.
            bool low = on && Account.Credits >= 0 && Account.Credits < LowCredits;
            var tb = new TextBlock
            {
                FontFamily = Ui.Heading, FontSize = 24,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = Theme.B(on && !low ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White)
            };
            // N0 groups thousands with no decimals, e.g. 12500 becomes "12,500" under an English
            // culture.
            tb.Inlines.Add(new Run(!on ? "🔑 SIGN IN" : ("💰 " + (Account.Credits >= 0 ? Account.Credits.ToString("N0") : "…") + " CR")));
            var b = new Border
            {
                Child = tb,
                Background = on && !low ? Ui.Gloss("#FFD966", "#C9A227") : Theme.B(Ui.Blue),
                BorderBrush = Theme.B(on && !low ? Theme.Hex("#8A6B12") : Ui.Line), BorderThickness = new Thickness(2.5),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 1, 12, 2), Margin = new Thickness(0, 0, 10, 0),
                Effect = Ui.Ink(3),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = !on ? "Sign in with your Design Grabber account to design orders"
                    : ((low ? "Low on credits - buy more from your seller.\n" : "")
                       + "Design Grabber credits on " + Account.Email + ". Click to see your account.")
            };
            b.MouseLeftButtonUp += (s, e) => ShowSettings();
            return b;
        }

        /// <summary>
        /// Refreshes the account in the background. It returns at once if a sync is already
        /// running, if nobody is signed in, or if the last start was under 15 s ago.
        /// </summary>
        void SyncAccount()
        {
            if (syncing || !Account.SignedIn) return;
            if (DateTime.Now - lastSync < TimeSpan.FromSeconds(15)) return;
            syncing = true;
            // The timestamp is taken at start, not finish, so a slow sync still counts against the
            // 15 s throttle.
            lastSync = DateTime.Now;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Runs on a pool thread so network time does not block the UI.
                bool alive = Account.Sync();
                // State changes and Refresh must happen on the UI thread. The syncing flag is only
                // cleared here, so a second sync cannot overlap.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    syncing = false;
                    // A failed sync is treated as an ended session: the user is signed out locally
                    // and told to sign in again.
                    if (!alive)
                    {
                        Account.SignOut();
                        AddLog("The account session ended - sign in again under Settings.");
                    }
                    Refresh();
                }));
            });
        }

        static Border Card(UIElement child, Thickness margin)
        {
            return new Border
            {
                Background = Ui.Gloss("#15151A", "#0C0C10"),
                BorderBrush = Theme.B(Ui.Alpha(Ui.Blue, 58)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14),
                Margin = margin,
                Child = child,
                Effect = Ui.Ink(6)
            };
        }

        static TextBlock Label(string t)
        {
            return new TextBlock
            {
                Text = t.ToUpperInvariant(),
                FontSize = 13.5,
                FontFamily = Ui.Heading,
                Foreground = Theme.B(Ui.Txt),
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        static string T(string en) { return Lang.T(en); }
        /// <summary>
        /// Applies the label now and keeps the setter, so RelabelAll can redo every label after a
        /// language change.
        /// </summary>
        void Relabel(Action set) { set(); relabels.Add(set); }
        void RelabelAll() { foreach (var set in relabels) set(); }

        static Button Btn(string text, bool accent = false)
        {
            return new Button
            {
                Content = text,
                Height = 34,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Background = accent ? Ui.Gloss("#3A9BFF", "#1358C8") : Ui.Gloss("#1A1E27", "#101319"),
                BorderBrush = Theme.B(Ui.Alpha(accent ? System.Windows.Media.Colors.White : Ui.Blue, accent ? (byte)85 : (byte)58)),
                BorderThickness = new Thickness(1),
                Foreground = Theme.B(accent ? System.Windows.Media.Colors.White : Ui.Txt),
                FontWeight = FontWeights.Bold,
                Effect = accent ? Ui.Glow(Ui.Blue, 16, 0.85) : Ui.Glow(Ui.Blue, 10, 0.28)
            };
        }

        static Border Pill(string text, System.Windows.Media.Color c, out TextBlock tb)
        {
            tb = new TextBlock { Text = text, Foreground = Theme.B(c), FontSize = 11.5, FontWeight = FontWeights.Bold };
            return new Border
            {
                Child = tb,
                Background = Theme.B(Ui.Alpha(c, 34)),
                BorderBrush = Theme.B(c), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
        }

        void UploadPattern()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = T("Upload a pattern (.cdr / .ai) or template (.psd)"),
                Filter = "Pattern / template|*.cdr;*.psd;*.ai|CorelDRAW|*.cdr|Photoshop|*.psd|Illustrator|*.ai"
            };
            // Cancelling the file dialog returns without asking anything further.
            if (dlg.ShowDialog(this) != true) return;
            string src = dlg.FileName;
            string ext = Path.GetExtension(src).ToLowerInvariant();

            var asker = new Window
            {
                Title = T("Upload pattern"), Owner = this, Width = 400, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Theme.B(Ui.Bg), Foreground = Theme.B(Ui.Txt)
            };
            Ui.Apply(asker);
            var stack = new StackPanel { Margin = new Thickness(18) };
            stack.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(src), FontWeight = FontWeights.Bold, FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            stack.Children.Add(new TextBlock
            {
                Text = T("Which garment is this pattern for?"), Foreground = Theme.B(Ui.Dim),
                Margin = new Thickness(0, 4, 0, 12)
            });
            // Stays null if the chooser is closed without a button, which aborts the upload at the
            // check after ShowDialog.
            string chosen = null;
            foreach (string[] n in PatternNames)
            {
                // The name is copied into a local so each button's handler keeps its own target
                // name.
                string name = n[1];
                // The source extension is kept, so a .psd chosen for a garment is stored with its
                // .psd extension.
                var b = Btn(n[0] + "   →  " + name + ext, false);
                b.Margin = new Thickness(0, 0, 0, 6);
                b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                b.Click += (s, a) => { chosen = name; asker.Close(); };
                stack.Children.Add(b);
            }
            var keep = Btn(T("Keep its own name") + "   →  " + Path.GetFileName(src), false);
            keep.Margin = new Thickness(0, 6, 0, 0);
            keep.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            // Keeps the original file name without its extension, because ext is appended again
            // when the destination is built.
            keep.Click += (s, a) => { chosen = Path.GetFileNameWithoutExtension(src); asker.Close(); };
            stack.Children.Add(keep);
            stack.Children.Add(new TextBlock
            {
                Text = T("The pieces must be named FRONT and BACK (and LEFT / RIGHT SLEEVE, LEFT / RIGHT LEG when it has them)."),
                FontSize = 11, Foreground = Theme.B(Ui.Dim), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            });
            asker.Content = stack;
            asker.ShowDialog();
            if (chosen == null) return;

            try
            {
                string dir = Agent.PatternDir;
                Directory.CreateDirectory(dir);
                string dest = Path.Combine(dir, chosen + ext);
                // Picking the file already in place would otherwise archive it to "old" and then
                // copy from a path that no longer exists.
                if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("That pattern is already " + dest);
                    return;
                }
                // An existing pattern is moved to "old" rather than overwritten, so the previous
                // version stays recoverable.
                if (File.Exists(dest))
                {
                    string old = Path.Combine(dir, "old");
                    Directory.CreateDirectory(old);
                    // The archive name carries a timestamp to the second, e.g.
                    // tshirt-20240105-143012.cdr.
                    string archive = Path.Combine(old, chosen + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ext);
                    File.Move(dest, archive);
                    AddLog("Old " + Path.GetFileName(dest) + " moved to " + archive);
                }
                // Copy without overwrite works because any existing destination was moved away
                // above.
                File.Copy(src, dest);
                AddLog("Pattern uploaded: " + dest);
                Refresh();
            }
            catch (Exception ex)
            {
                // Any failure in the folder, move or copy steps is reported in a dialog instead of
                // being thrown.
                Note(T("Upload pattern"), T("Could not upload the pattern: ") + ex.Message, true);
            }
        }

        void ChangePatternFolder()
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = T("The pattern folder: one file per garment, named after it (tshirt.cdr, polo.psd …)"),
                SelectedPath = Agent.PatternDir
            })
            {
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Only an OK result changes the folder; cancelling keeps the current one.
                    Agent.PatternDir = d.SelectedPath;
                }
            }
        }

        void PickDefaultPattern()
        {
            // The file type offered follows the host program: .psd templates for Photoshop, .cdr
            // patterns otherwise.
            var dlg = Agent.InPhotoshop
                ? new Microsoft.Win32.OpenFileDialog { Title = T("Default Photoshop template (.psd with FRONT and BACK layers)"), Filter = "Photoshop|*.psd" }
                : new Microsoft.Win32.OpenFileDialog { Title = T("Default pattern (.cdr with FRONT and BACK)"), Filter = "CorelDRAW|*.cdr" };
            // An unusable pattern folder is ignored here, and the dialog opens in its default
            // location.
            try { dlg.InitialDirectory = Agent.PatternDir; } catch { }
            if (dlg.ShowDialog(this) == true) Agent.SetPattern(dlg.FileName);
        }

        void OpenPatternFolder()
        {
            // The path is quoted so a folder with spaces reaches Explorer as one argument.
            if (Directory.Exists(Agent.PatternDir)) Process.Start("explorer.exe", "\"" + Agent.PatternDir + "\"");
            else AddLog("Not found: " + Agent.PatternDir);
        }
    }
}
