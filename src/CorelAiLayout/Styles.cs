/*
 * Installs implicit styles for buttons, text boxes, password boxes, check boxes and combo boxes
 * into a root element's resources, so every such control under that root takes them without naming
 * a style. Each style is built by parsing a XAML string. Its colours come from B.* keys through
 * DynamicResource, so they resolve when the control is shown and follow later changes to those
 * keys, rather than being fixed when Apply runs.
 */
using System.Windows;
using System.Windows.Markup;

namespace CorelAiLayout
{
    /// <summary>The shared style factory: default looks for the plain controls, drawn from the
    /// B.* brush keys that the window stamps (Ui.Apply).</summary>
    static class Styles
    {
        /// <summary>
        /// Declares the WPF and XAML namespaces on each style's root element; XamlReader.Parse
        /// needs them to resolve Style, Setter and the x: prefix used by x:Name.
        /// </summary>
        const string Ns = " xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

        static Style Make(string xaml) { return (Style)XamlReader.Parse(xaml); }

        public static void Apply(FrameworkElement root)
        {
            ResourceDictionary r = root.Resources;
            // The entry is keyed by the Button type, which is what makes the style implicit. The
            // template replaces the default chrome with a rounded Border named Bd. The hover
            // trigger targets Bd, so only its background changes, and a disabled button fades to
            // 45% opacity.
            r[typeof(System.Windows.Controls.Button)] = Make(
                "<Style TargetType='Button'" + Ns + ">" +
                "<Setter Property='Background' Value='{DynamicResource B.Panel}'/><Setter Property='Foreground' Value='{DynamicResource B.Text}'/>" +
                "<Setter Property='BorderBrush' Value='{DynamicResource B.Border}'/><Setter Property='Padding' Value='12,5'/><Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>" +
                "<Border x:Name='Bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='{DynamicResource B.Hover}'/></Trigger>" +
                "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers>" +
                "</ControlTemplate></Setter.Value></Setter></Style>");
            // One loop builds both input styles because they differ only in TargetType; the
            // dictionary key is the type that matches the name in the string.
            foreach (string box in new[] { "TextBox", "PasswordBox" })
                r[box == "TextBox" ? typeof(System.Windows.Controls.TextBox) : typeof(System.Windows.Controls.PasswordBox)] = Make(
                    "<Style TargetType='" + box + "'" + Ns + ">" +
                    "<Setter Property='Background' Value='{DynamicResource B.Input}'/><Setter Property='Foreground' Value='{DynamicResource B.InputFg}'/>" +
                    "<Setter Property='BorderBrush' Value='{DynamicResource B.Border}'/><Setter Property='CaretBrush' Value='{DynamicResource B.Accent}'/>" +
                    "<Setter Property='Padding' Value='6,4'/></Style>");
            r[typeof(System.Windows.Controls.CheckBox)] = Make(
                "<Style TargetType='CheckBox'" + Ns + "><Setter Property='Foreground' Value='{DynamicResource B.Text}'/></Style>");
            // The combo box gets a fixed dark text colour, not a B.* key, so its text does not
            // follow the window's colours.
            r[typeof(System.Windows.Controls.ComboBox)] = Make(
                "<Style TargetType='ComboBox'" + Ns + "><Setter Property='Foreground' Value='#111111'/><Setter Property='Padding' Value='6,3'/></Style>");
        }
    }
}
