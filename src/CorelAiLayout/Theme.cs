using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CorelAiLayout
{
    /// <summary>Colours and brushes of the panels, and the window-wide colours bound to the B.* keys.</summary>
    static class Theme
    {
        /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
        public static Color Hex(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }

        public static Brush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>The root takes its background, text colour and font from the B.* keys.</summary>
        public static void Apply(FrameworkElement root)
        {
            root.SetResourceReference(Control.BackgroundProperty, "B.Win");
            root.SetResourceReference(TextElement.ForegroundProperty, "B.Text");
            TextElement.SetFontFamily(root, new FontFamily("Segoe UI"));
        }
    }
}
