/*
 * Opens a help window that lists the program's usage steps. Steps holds heading and text pairs.
 * Show builds a themed window and adds the app title, then each pair as a bold heading over
 * wrapped, dimmed text, both passed through Lang.T. The stack goes into a scroll viewer, and the
 * window opens without blocking its caller.
 */
using System.Windows;
using System.Windows.Controls;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>Help > How to use: the jobs of the window, one short step each.</summary>
    static class Guide
    {
        /// <summary>
        /// Each entry must hold exactly two strings: Show reads [0] as the heading and [1] as the
        /// body text.
        /// </summary>
        static readonly string[][] Steps = {
            new[] { "1. Patterns", "Keep one pattern per garment in the pattern folder, named after it (tshirt.cdr, polo.psd, upper-jersey.ai …), its pieces named FRONT and BACK (and LEFT / RIGHT SLEEVE, LEFT / RIGHT LEG). File > Upload pattern names it for you." },
            new[] { "2. Sign in", "Sign in with your Design Grabber account (Settings, or in the desk chat). Designing spends its credits." },
            new[] { "3. Start", "Press ▶ Start. The agent takes the orders from the desk chat, Telegram and the web order page and designs them one at a time in CorelDRAW, Photoshop or Illustrator." },
            new[] { "4. A desk order", "In the DESK ORDER chat pick the garment and the program, drop the design picture, answer the questions and press Send order. ↩ Back goes one question back." },
            new[] { "5. The preview", "When the preview is ready: OK approves it (web orders go to the client), Fix takes a typed change, Redo makes it again, Vectorize traces it in CorelDRAW." },
            new[] { "6. Finished", "The design file is in the order's folder: Open in … opens it. File > Move finished orders frees this drive; ARCHIVES shows them all." },
            new[] { "Keys", "F9 - the big screen for the shop floor. The widgets button puts every panel in its own window." }
        };

        public static void Show(Window owner)
        {
            // The owner is set only while it is visible; without an owner, CenterOwner falls back
            // to the window's default placement.
            var w = new Window
            {
                Title = Lang.T("How to use"), Width = 560, Height = 640,
                Owner = owner != null && owner.IsVisible ? owner : null,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            Ui.Apply(w);
            var sp = new StackPanel { Margin = new Thickness(22) };
            sp.Children.Add(new TextBlock { Text = App.AppTitle, FontFamily = Ui.Heading, FontSize = 22, Foreground = Theme.B(Ui.Cyan), Margin = new Thickness(0, 0, 0, 10) });
            foreach (var s in Steps)
            {
                sp.Children.Add(new TextBlock { Text = Lang.T(s[0]), FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 10, 0, 3) });
                sp.Children.Add(new TextBlock { Text = Lang.T(s[1]), TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(Ui.Dim) });
            }
            // The scroll viewer lets the steps run past the 640 px height. Show, not ShowDialog,
            // returns at once and leaves the main window usable.
            w.Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            w.Show();
        }
    }
}
