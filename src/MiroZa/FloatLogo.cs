/*
 * Builds three pieces of floating window chrome. The first is a small always-on-top badge window:
 * a click reopens the main window, and a right-click menu offers window actions. The second is a
 * borderless, resizable window that hosts a panel taken from elsewhere, snaps to work-area edges
 * after a drag, and gives the panel back on Release. The third is a helper that asks the window
 * manager for a blurred, tinted backdrop behind a window. The panel window calls that helper from
 * OnSourceInitialized, because the helper needs a native handle and returns early when the handle
 * is zero.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>จุดลอย draggable เล็ก ๆ สำหรับเรียกหน้าต่างหลักกลับมาเมื่อถูกซ่อน</summary>
    class FloatLogo : Window
    {
        /// <summary>
        /// With only an open action, the menu shows just Open and a separator, because the other
        /// three actions are passed as null.
        /// </summary>
        public FloatLogo(Action open) : this(open, null, null, null) { }
        /// <summary>
        /// Maximize, minimize and close may each be null, which drops that menu item. A click calls
        /// open directly, so open must not be null.
        /// </summary>
        public FloatLogo(Action open, Action maximize, Action minimize, Action close)
        {
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            // ShowActivated false lets the badge appear without taking focus. Topmost keeps it
            // above ordinary windows.
            Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize; ShowActivated = false;
            Width = 112; Height = 112; Title = "AutoLayout";
            var wa = SystemParameters.WorkArea;
            // Places the badge 6 px in from the right edge of the work area and 55% of the way
            // down. For a 1920×1040 work area at 0,0 this gives Left = 1920 − 112 − 6 = 1802 and
            // Top = 1040 × 0.55 = 572.
            Left = wa.Right - Width - 6; Top = wa.Top + wa.Height * 0.55;

            string logo = Path.Combine(Engine.InstallDir, "assets", "autolayout-logo.png");
            var img = new Image { Stretch = Stretch.Uniform };
            // Any failure while loading the logo is swallowed. The image then stays empty and the
            // badge still shows as a plain white tile.
            try
            {
                var bi = new BitmapImage();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards.
                bi.BeginInit(); bi.UriSource = new Uri(logo); bi.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 200 px wide, which is enough for the 82 px image area (92 minus 5 px
                // padding on each side).
                bi.DecodePixelWidth = 200; bi.EndInit();
                img.Source = bi;
            }
            catch { /* วาง PNG ลอโก้ที่ assets/autolayout-logo.png */ }
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            // The 92 px badge sits inside a 112 px window. The extra space holds the drop shadow
            // and the 1.1 hover scale (92 grows to about 101).
            var badge = new Border
            {
                Width = 92,
                Height = 92,
                CornerRadius = new CornerRadius(20),
                Background = Brushes.White,
                Padding = new Thickness(5),
                BorderBrush = Theme.B(Ui.Alpha(Colors.Black, 48)),
                BorderThickness = new Thickness(1),
                Child = img,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 3, BlurRadius = 14, Opacity = 0.45, Direction = 270 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                ToolTip = App.ShopName + " Layout Agent - click to open"
            };
            var tilt = new RotateTransform(-6);
            var pop = new ScaleTransform(1, 1);
            // Scale is applied before rotation, and both pivot on the badge centre set by
            // RenderTransformOrigin. Hover drives the scale; the looping animation drives the
            // rotation.
            var group = new TransformGroup();
            group.Children.Add(pop);
            group.Children.Add(tilt);
            badge.RenderTransform = group;

            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            // Over each 8-second cycle the badge rocks between −11° and −1° for 6 seconds. It then
            // spins forward to 354° by 7 seconds and holds there until the cycle ends.
            var anim = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever,
                Duration = TimeSpan.FromSeconds(8)
            };
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-11, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.5)), ease));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3)), ease));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-11, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5)), ease));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(6)), ease));
            // 354 is −6 plus 360, so the spin is one full turn and ends at the same visible angle
            // it started from. BackEase adds a slight overshoot at both ends of the spin.
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(354, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(7)),
                new BackEase { EasingMode = EasingMode.EaseInOut, Amplitude = 0.35 }));
            // When the loop restarts, the angle drops from 354 back to −6. That is the same
            // on-screen pose, so no jump is visible.
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(354, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(8))));
            tilt.BeginAnimation(RotateTransform.AngleProperty, anim);
            badge.MouseEnter += delegate
            {
                // These animations have no From value, so they start from the current scale.
                // Leaving the badge halfway through a grow reverses it smoothly.
                pop.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.1, TimeSpan.FromMilliseconds(150)));
                pop.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.1, TimeSpan.FromMilliseconds(150)));
            };
            badge.MouseLeave += delegate
            {
                pop.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
                pop.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
            };
            badge.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // DragMove returns only after the button is released. If the window moved less
                // than 4 px on both axes, the press counts as a click: for example, a 3 px slip
                // still opens the main window. Any exception from DragMove is ignored.
                double sx = Left, sy = Top;
                try { DragMove(); } catch { }
                if (Math.Abs(Left - sx) < 4 && Math.Abs(Top - sy) < 4)
                {
                    open();
                }
            };

            // เมนูคลิกขวาบนโลโก้
            var menu = new ContextMenu { Background = Theme.B(Ui.Card), Foreground = Theme.B(Ui.Txt), BorderBrush = Theme.B(Ui.Line), BorderThickness = new Thickness(1) };
            // Builds a menu item whose Click runs act. A null act yields an item that does nothing
            // when clicked.
            Func<string, Action, MenuItem> makeItem = delegate(string text, Action act)
            {
                var it = new MenuItem { Header = text, Foreground = Theme.B(Ui.Txt) };
                if (act != null) it.Click += delegate { act(); };
                return it;
            };
            menu.Items.Add(makeItem("🔼  " + Lang.L("Open", "Abrir", "เปิด"), open));
            if (maximize != null) menu.Items.Add(makeItem("⬜  " + Lang.L("Maximize", "Maximizar", "ขยายใหญ่สุด"), maximize));
            if (minimize != null) menu.Items.Add(makeItem("➖  " + Lang.L("Minimize (to tray)", "Minimizar (a la bandeja)", "ย่อ (ไปที่ถาด)"), minimize));
            // The separator is always added, so Close, when present, sits below Open, Maximize and
            // Minimize.
            menu.Items.Add(new Separator());
            if (close != null) menu.Items.Add(makeItem("✕  " + Lang.L("Close", "Cerrar", "ปิด"), close));
            badge.ContextMenu = menu;

            Content = badge;
        }
    }

    /// <summary>หน้าต่างแผงที่แยกออกมาลอยเอง ลากได้ และดูดเข้าขอบจอเมื่อวางใกล้</summary>
    class WidgetWindow : Window
    {
        /// <summary>
        /// Docks the title bar at the top and lets the hosted content fill the remaining space.
        /// </summary>
        readonly DockPanel body;
        /// <summary>
        /// The panel this window currently hosts. Release clears it.
        /// </summary>
        FrameworkElement held;

        /// <summary>
        /// The content becomes a child of this window, so it must not still have another parent,
        /// since a WPF element can have only one. The reassemble action, if given, runs from the
        /// title-bar button.
        /// </summary>
        public WidgetWindow(string title, FrameworkElement content, Action reassemble)
        {
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ShowInTaskbar = false;
            // With WindowStyle None there is no native border to drag, so resizing comes from the
            // grip.
            ResizeMode = ResizeMode.CanResizeWithGrip;
            MinWidth = 220; MinHeight = 90;
            Title = title;
            // ShowActivated false makes the window appear without taking keyboard focus.
            ShowActivated = false;   // โชว์ไอคอนให้เห็น แต่ไม่แย่งโฟกัส prompt ที่กำลังพิมพ์
            held = content;

            var bar = new DockPanel { Height = 26, Background = Ui.Gloss("#2A2A31", "#15151A"), LastChildFill = true };
            var reassembleButton = new Button
            {
                Content = "✕", Width = 26, Height = 22, FontSize = 12, Padding = new Thickness(0),
                Background = Brushes.Transparent, Foreground = Theme.B(Ui.Txt), BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, ToolTip = Lang.L("Put the panels back together", "Volver a juntar los paneles", "รวมแผงกลับเข้าด้วยกัน")
            };
            reassembleButton.Content = "⊟";
            reassembleButton.FontSize = 13;
            reassembleButton.ToolTip = Lang.L("Put the panels back together", "Volver a juntar los paneles", "รวมแผงกลับเข้าด้วยกัน");
            reassembleButton.Click += delegate { if (reassemble != null) reassemble(); };
            DockPanel.SetDock(reassembleButton, Dock.Right);
            var ttl = new TextBlock
            {
                Text = title, Foreground = Theme.B(Ui.Txt),
                FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
            };
            // The button is added before the title so that the title, as the last child with
            // LastChildFill, takes the space left of the button.
            bar.Children.Add(reassembleButton);
            bar.Children.Add(ttl);
            bar.MouseLeftButtonDown += delegate
            {
                // After the drag ends, SnapToEdge pulls the window flush to any work-area edge it
                // was dropped near. Any exception from DragMove is ignored.
                try { DragMove(); } catch { }
                SnapToEdge();
            };
            DockPanel.SetDock(bar, Dock.Top);

            body = new DockPanel { LastChildFill = true };
            body.Children.Add(bar);
            // This overwrites the caller's margin on the content, and the margin stays zero after
            // Release.
            content.Margin = new Thickness(0);
            // The content goes in after the top-docked bar so that LastChildFill stretches it over
            // the rest.
            body.Children.Add(content);

            Content = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Ui.Gloss("#131318", "#08080A"),
                BorderBrush = Theme.B(Ui.Alpha(Colors.White, 34)),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Effect = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 3, BlurRadius = 16, Opacity = 0.5, Direction = 270 },
                Child = body
            };
        }

        /// <summary>คลายมือ Content คืนเจ้าของเดิม</summary>
        public void Release()
        {
            // Detaches the content so its owner can place it somewhere else. A second call does
            // nothing because held is already null.
            if (held != null && body.Children.Contains(held))
                body.Children.Remove(held);
            held = null;
        }

        /// <summary>ดูดหน้าต่างเข้าขอบพื้นที่ทำงานของจอ ถ้าวางห่างขอบไม่ถึง 24 px</summary>
        void SnapToEdge()
        {
            var wa = SystemParameters.WorkArea;
            // The left edge is checked before the right edge, and top before bottom. If a window
            // is within 24 px of both opposite edges, the later check wins. For example, Left = 15
            // with wa.Left = 0 becomes Left = 0.
            if (Math.Abs(Left - wa.Left) < 24) Left = wa.Left;
            if (Math.Abs(wa.Right - (Left + Width)) < 24) Left = wa.Right - Width;
            if (Math.Abs(Top - wa.Top) < 24) Top = wa.Top;
            if (Math.Abs(wa.Bottom - (Top + Height)) < 24) Top = wa.Bottom - Height;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native handle exists from this point, and Glass.Enable needs it.
            base.OnSourceInitialized(e);
            Glass.Enable(this);
        }
    }

    /// <summary>Acrylic blur-behind บน Win10+ — ถ้าไม่รองรับก็ข้ามไปเงียบ ๆ</summary>
    static class Glass
    {
        /// <summary>
        /// Passed to the native call by pointer. The field order and int sizes define the layout it
        /// reads, so they must stay as they are.
        /// </summary>
        struct Accent
        {
            public int State;        // 4 = acrylic blur-behind
            public int Flags;        // 2 = ใส่สี gradient
            public uint Gradient;    // ABGR
            public int Anim;
        }
        struct CompositionAttributeData
        {
            public int Attribute;    // 19 = WCA_ACCENT_POLICY
            public IntPtr Ptr;
            public int Size;
        }

        /// <summary>
        /// A user32 entry point. If it is missing at runtime, the exception is caught in Enable.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref CompositionAttributeData data);

        public static void Enable(Window w)
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                // Before the handle exists there is nothing to style, so the window is left
                // unchanged.
                if (hwnd == IntPtr.Zero) return;
                // สีทึบกึ่ง ๆ #0B0B0E — blur ข้างหลังยังเห็น แต่ตัวหนังสืออ่านง่าย
                var acc = new Accent { State = 4, Flags = 2, Gradient = 0x8C0E0B0B };
                // The native call takes a pointer plus a size, so the struct is copied into
                // unmanaged memory. That memory is freed once the call returns.
                int size = System.Runtime.InteropServices.Marshal.SizeOf(acc);
                IntPtr p = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                System.Runtime.InteropServices.Marshal.StructureToPtr(acc, p, false);
                var d = new CompositionAttributeData { Attribute = 19, Ptr = p, Size = size };
                // The return value is ignored. A failed call simply leaves the window without
                // blur.
                SetWindowCompositionAttribute(hwnd, ref d);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
            }
            catch { }
        }
    }
}
