/*
 * Builds the window's header buttons, their dropdown menus and the left page menu. MenuBtn pairs a
 * header button with a builder that makes a fresh ContextMenu on every click, so each menu reads
 * current state (log text, registry, sound and model flags) when it opens. NewMenu parses the
 * shared menu, item and separator looks once into static fields, and MI, MIChecked and Sep depend
 * on that having happened. Build creates the left menu and the AutoLayout page; ShowPage creates
 * other pages on first use, swaps them into pageHost and repaints through PaintMenu. Moving orders
 * and checking for updates run on the thread pool and report back through Dispatcher.BeginInvoke.
 */
using System;
using System.Linq;

namespace MiroZa
{
    internal partial class MainWindow : System.Windows.Window
    {
        // ARCHIVE toggles between today's orders ("← TODAY") and every year kept on
        // this drive.
        System.Windows.Controls.Button ArchiveBtn()
        {
            // Unlike MenuBtn, this template binds the border's Background to the button's own
            // Background, which is what lets SetArchiveLabel tint the button while the archive is
            // shown.
            var b = new System.Windows.Controls.Button { FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold,
                // Same recipe as the other header buttons (12pt, SemiBold, 11,5 padding,
                // CornerRadius 6); only the colour changes: neutral at rest, blue on hover.
                Foreground = CorelAiLayout.Theme.B(Ui.Txt), Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new System.Windows.Thickness(0, 0, 2, 0) };
            // No border at all: the button shows only the label until you hover.
            b.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
              "<ControlTemplate TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
              "<Border x:Name='B' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='6' Background='{TemplateBinding Background}'>" +
              "<ContentPresenter Margin='11,5,11,5' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
              "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#332F8CFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            b.Background = System.Windows.Media.Brushes.Transparent;   // clear until hovered
            // Kept in a field so SetArchiveLabel can reach the button later.
            archiveBtn = b;
            // The label is set through Relabel with SetArchiveLabel rather than written once here.
            Relabel(() => SetArchiveLabel());
            // A click flips the mode, clears selectedId so nothing stays selected across the
            // switch, then updates the label and reloads through Refresh.
            b.Click += (s, e) => { showArchive = !showArchive; selectedId = ""; SetArchiveLabel(); Refresh(); };
            return b;
        }
        void SetArchiveLabel()
        {
            // Returns quietly when the button has not been built yet.
            if (archiveBtn == null) return;
            // With showArchive true the label is the arrow plus T("Today") in capitals; otherwise
            // the cabinet plus T("Archives") in capitals.
            archiveBtn.Content = showArchive ? "← " + T("Today").ToUpperInvariant()
                                             : "🗄 " + T("Archives").ToUpperInvariant();
            // Only the background follows the toggle, so you can tell which mode you
            // are in without looking at the list.
            archiveBtn.Background = showArchive ? CorelAiLayout.Theme.B(Ui.Alpha(Ui.Blue, 85)) : System.Windows.Media.Brushes.Transparent;
            // The orders heading follows the same mode, switching between the archive and orders
            // titles, again in capitals.
            if (ordersHead != null) ordersHead.Text = (showArchive ? T("Archives") : T("Orders")).ToUpperInvariant();
        }

        // One menu button. Nothing is blocked: every menu is always open, even while a
        // page is designing.
        // style: 12pt, SemiBold, 11,5 padding, CornerRadius 6. Only the colour
        // follows the hover.
        System.Windows.Controls.Button MenuBtn(string en, Func<System.Windows.Controls.ContextMenu> build)
        {
            // Header dropdown button; en is passed to T on every relabel, so the text is redrawn
            // rather than fixed here.
            var b = new System.Windows.Controls.Button { FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold, Foreground = CorelAiLayout.Theme.B(Ui.Txt),
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 2, 0) };
            // The border's Background is fixed to Transparent inside the template, so only the
            // hover trigger changes it; setting Background on this button shows nothing.
            b.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
              "<ControlTemplate TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
              "<Border x:Name='B' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='6' Background='Transparent'>" +
              "<ContentPresenter Margin='11,5,11,5' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
              "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#332F8CFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            Relabel(() => b.Content = T(en).ToUpperInvariant());
            // build() runs on each click, so the menu reflects state at that moment; it is
            // anchored below the button and opened at once.
            b.Click += (s, e) => { var m = build(); m.PlacementTarget = b; m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; m.IsOpen = true; };
            return b;
        }
        // The dropdown's own look, parsed from one shared XAML so everything matches:
        // dark glass, a hairline blue ring, big rounded corners, soft glow. These
        // templates replace the raw WPF look of the menu, its items and separators.
        static System.Windows.Controls.ContextMenu NewMenu()
        {
            // Each of the three looks is parsed only while its static field is still null, then
            // shared by every menu for the life of the process.
            if (menuTpl == null)
                menuTpl = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                  "<ControlTemplate TargetType='ContextMenu' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                  "<Border Background='#0C1320' BorderBrush='#662F8CFF' BorderThickness='1' CornerRadius='10' Padding='5'>" +
                  "<Border.Effect><DropShadowEffect Color='#2F8CFF' ShadowDepth='0' BlurRadius='22' Opacity='0.45'/></Border.Effect>" +
                  "<StackPanel IsItemsHost='True'/></Border></ControlTemplate>");
            // The item template keeps a 17-wide first column for the tick, shown only when
            // IsChecked is true, and dims items whose IsEnabled is false, which is how MI shows
            // items with no action.
            if (menuItemStyle == null)
                menuItemStyle = (System.Windows.Style)System.Windows.Markup.XamlReader.Parse(
                  "<Style TargetType='MenuItem' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                  "<Setter Property='Foreground' Value='#F4F4F7'/><Setter Property='FontSize' Value='12.5'/>" +
                  "<Setter Property='Template'><Setter.Value>" +
                  "<ControlTemplate TargetType='MenuItem'><Border x:Name='B' Background='Transparent' CornerRadius='6' Padding='9,6,16,6'>" +
                  "<Grid><Grid.ColumnDefinitions><ColumnDefinition Width='17'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>" +
                  "<TextBlock x:Name='K' Text='✓' Foreground='#5FD0FF' FontWeight='Bold' Visibility='Hidden' VerticalAlignment='Center'/>" +
                  "<ContentPresenter Grid.Column='1' ContentSource='Header' VerticalAlignment='Center'/></Grid></Border>" +
                  "<ControlTemplate.Triggers>" +
                  "<Trigger Property='IsHighlighted' Value='True'><Setter TargetName='B' Property='Background' Value='#382F8CFF'/></Trigger>" +
                  "<Trigger Property='IsChecked' Value='True'><Setter TargetName='K' Property='Visibility' Value='Visible'/></Trigger>" +
                  "<Trigger Property='IsEnabled' Value='False'><Setter Property='Foreground' Value='#5E6A7C'/></Trigger>" +
                  "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            // Separators become a one-pixel line with side margins.
            if (menuSepStyle == null)
                menuSepStyle = (System.Windows.Style)System.Windows.Markup.XamlReader.Parse(
                  "<Style TargetType='Separator' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                  "<Setter Property='Height' Value='1'/><Setter Property='Margin' Value='8,5,8,5'/><Setter Property='Background' Value='#2F4D72'/></Style>");
            // WPF's own chrome is turned off (transparent background, no border, HasDropShadow
            // false, no padding) so only the template's border and glow are drawn.
            return new System.Windows.Controls.ContextMenu { Template = menuTpl,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0), HasDropShadow = false,
                Padding = new System.Windows.Thickness(0) };
        }
        /// <summary>
        /// NewMenu is called only to make sure menuSepStyle has been parsed; the menu it returns is
        /// dropped.
        /// </summary>
        static System.Windows.Controls.Separator Sep()
        { NewMenu(); return new System.Windows.Controls.Separator { Style = menuSepStyle }; }
        /// <summary>
        /// MI reads menuItemStyle, so it relies on NewMenu having run first, as each menu builder
        /// does on its first line.
        /// </summary>
        static System.Windows.Controls.MenuItem MI(string text, Action act)
        {
            var m = new System.Windows.Controls.MenuItem { Header = text, Style = menuItemStyle };
            // A null action gives a disabled, greyed item, as used for the version line and for
            // the Edit items when the log is empty.
            if (act == null) m.IsEnabled = false; else m.Click += (s, e) => act();
            return m;
        }
        static System.Windows.Controls.MenuItem MIChecked(string text, bool on, Action act)
        {
            // The tick shows the on value passed in, because the menu is rebuilt on every open;
            // act is called without a null check, so it must be given.
            var m = new System.Windows.Controls.MenuItem { Header = text, Style = menuItemStyle, IsCheckable = true, IsChecked = on };
            m.Click += (s, e) => act();
            return m;
        }

        // ---- FILE ----
        System.Windows.Controls.ContextMenu FileMenu()
        {
            // Exit sits last, behind a separator, and closes the window through Close.
            var m = NewMenu();
            m.Items.Add(MI("⬆  " + T("Upload pattern"), () => UploadPattern()));
            m.Items.Add(MI("📁  " + T("Open folder"), () => OpenPatternFolder()));
            m.Items.Add(MI(T("Change folder…"), () => ChangePatternFolder()));
            m.Items.Add(MI(T("Default…"), () => PickDefaultPattern()));
            m.Items.Add(Sep());
            m.Items.Add(MI("💾  " + T("Move finished orders to a drive…"), () => MoveFinishedOrders()));
            m.Items.Add(Sep());
            m.Items.Add(MI("✕  " + T("Exit"), () => Close()));
            return m;
        }

        // Move finished orders off C: - picks a folder on another drive or stick, then
        // copies every finished order there (verifying each file) and only then removes
        // the original. They stay in ARCHIVES afterwards.
        void MoveFinishedOrders()
        {
            // With nothing finished, a note is shown and the method returns before any folder
            // dialog.
            var finished = Agent.FinishedHere();
            if (finished.Count == 0)
            {
                Note(T("Move finished orders"), T("There are no finished orders on this drive to move."), false);
                return;
            }
            // Total size of every finished order's directory tree, used only in the confirmation
            // text; a directory that throws while being read adds nothing.
            long total = 0;
            foreach (var j in finished)
                try { total += System.IO.Directory.GetFiles(j.Dir, "*", System.IO.SearchOption.AllDirectories)
                              .Sum(f => new System.IO.FileInfo(f).Length); } catch { }
            string dest;
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = T("Pick the drive or folder the finished orders should live in.");
                dlg.ShowNewFolderButton = true;
                // The dialog starts at Agent.ArchiveRoot when one is set; cancelling it ends the
                // method without moving anything.
                if (!string.IsNullOrEmpty(Agent.ArchiveRoot)) dlg.SelectedPath = Agent.ArchiveRoot;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // Example: picking "D:\" trims to "D:" (length 2), so dest becomes
                // D:\AUTOLAYOUT-ARCHIVE; picking "D:\Orders" is longer and is kept as chosen.
                dest = dlg.SelectedPath;
            }
            // A bare drive root would scatter the orders across the whole drive, so
            // the orders go in a folder of their own, still under the folder you
            // picked. Anything deeper than a drive root is taken as chosen.
            if (dest.TrimEnd('\\').Length <= 2)            // "C:" / "D:\" only
                dest = System.IO.Path.Combine(dest, "AUTOLAYOUT-ARCHIVE");
            // Sizes are shown in whole MB by integer division, e.g. 5,000,000 bytes shows as 4 MB
            // and anything under 1,048,576 bytes as 0; any answer but Yes stops here.
            if (System.Windows.MessageBox.Show(this,
                finished.Count + " " + T("finished order(s), ") + (total / 1048576) + " MB.\n\n" +
                T("They move to:") + "\n" + dest + "\n\n" +
                T("Each file is copied and checked before the original is deleted. They stay in ARCHIVES - only the files move."),
                T("Move finished orders"), System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            // Logged on the UI thread before the background work starts.
            AddLog(T("Moving") + " " + finished.Count + " " + T("finished order(s) to") + " " + dest + "…");
            // MoveFinished runs on a pool thread so the window stays responsive; each progress
            // line it reports is posted back to the UI thread before AddLog touches the log.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // An exception from MoveFinished is caught and kept as text, so the summary below
                // is still written after a failure.
                int moved = 0; long freed = 0; string err = null;
                try { Agent.MoveFinished(dest, line => Dispatcher.BeginInvoke(new Action(() => AddLog(line))), out moved, out freed); }
                catch (Exception ex) { err = ex.Message; }
                // The final report runs on the UI thread: the error line if any, then the moved
                // count and freed MB (whole MB again), then Sfx.Done and a Refresh.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (err != null) AddLog(T("The move stopped: ") + err);
                    AddLog(moved + " " + T("order(s) moved,") + " " + (freed / 1048576) + " MB " + T("freed on C:."));
                    Sfx.Done(); Refresh();
                }));
            });
        }

        // ---- EDIT ----
        // Copy/clear the live log.
        System.Windows.Controls.ContextMenu EditMenu()
        {
            var m = NewMenu();
            // Checked once when the menu opens: with no log control or empty text, both items are
            // built disabled.
            bool hasLog = log != null && log.Text.Length > 0;
            m.Items.Add(MI(T("Copy the live log"), hasLog ? (Action)(() => {
                // A failure to set the clipboard is swallowed, so neither an error nor the copied
                // message is logged then.
                try { System.Windows.Clipboard.SetText(log.Text); AddLog(T("The live log was copied.")); } catch { }
            }) : null));
            m.Items.Add(MI(T("Clear the live log"), hasLog ? (Action)(() => log.Clear()) : null));
            return m;
        }

        // ---- VIEW ----
        System.Windows.Controls.ContextMenu ViewMenu()
        {
            var m = NewMenu();
            m.Items.Add(MI("▣  " + T("Big screen"), () => ToggleBigScreen()));
            // The tick comes from stayOnTop at open time; the click leaves the change to
            // ToggleTopmost.
            m.Items.Add(MIChecked("📌  " + T("On top"), stayOnTop, () => ToggleTopmost()));
            // Flips Agent.ModelOn and then calls ApplyModelFace with the new value.
            m.Items.Add(MIChecked(T("Show the model beside the window"), Agent.ModelOn, () => { Agent.ModelOn = !Agent.ModelOn; ApplyModelFace(); }));
            m.Items.Add(Sep());
            m.Items.Add(MI(T("Refresh"), () => Refresh()));
            return m;
        }

        // ---- SETTINGS ----
        // Start with Windows and button sounds live under Settings, next to the
        // Settings window.
        System.Windows.Controls.ContextMenu SettingsMenu()
        {
            // The Settings entry opens the full window; the two toggles below are quick switches.
            var m = NewMenu();
            m.Items.Add(MI("⚙  " + T("Settings"), () => ShowSettings()));
            m.Items.Add(Sep());
            bool startsOn = false;
            // Start with Windows counts as on only when the RunKey subkey exists and holds a value
            // named RunName; any registry error leaves it off.
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) startsOn = k != null && k.GetValue(RunName) != null; } catch { }
            // The click passes the inverse of the value read when the menu opened.
            m.Items.Add(MIChecked(T("Start with Windows"), startsOn, () => SetAutoStart(!startsOn)));
            // Sfx.Click is called only right after sounds are switched on, never when they are
            // switched off.
            m.Items.Add(MIChecked(T("Button sounds"), Sfx.On, () => { Sfx.On = !Sfx.On; if (Sfx.On) Sfx.Click(); }));
            return m;
        }

        // ---- HELP ----
        System.Windows.Controls.ContextMenu HelpMenu()
        {
            // Both the What's new label and the version line read Updater.Current when the menu
            // opens.
            var m = NewMenu();
            m.Items.Add(MI("📖  " + T("How to use"), () => Guide.Show(this)));
            m.Items.Add(MI("✨  " + T("What's new in") + " " + Updater.Current, () => ShowWhatsNew()));
            m.Items.Add(MI(T("Check for updates"), () => CheckForUpdatesNow()));
            m.Items.Add(Sep());
            // A null action makes this a disabled, text-only item.
            m.Items.Add(MI(T("Version") + " " + Updater.Current, null));
            return m;
        }

        // A manual "is there an update?".
        void CheckForUpdatesNow()
        {
            // Logged first so something shows while the check runs on a pool thread.
            AddLog(T("Checking for an update…"));
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                Updater.Info got = null; string err = null;
                // A null result from Fetch, with no exception, is treated as being on the newest
                // version.
                try { got = Updater.Fetch(); } catch (Exception ex) { err = ex.Message; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Results are handled on the UI thread; an error is logged and ends the check.
                    if (err != null) { AddLog(T("Could not check for an update: ") + err); return; }
                    // When an update was found, ShowUpdateGate is called with false and the
                    // outcome is left to it.
                    if (got != null) ShowUpdateGate(got, false);      // shows the gate itself
                    else AddLog(T("No update: this is the newest version."));
                }));
            });
        }

        // A small round control button for the window's header.
        static System.Windows.Controls.Button RoundBtn(string text, System.Windows.RoutedEventHandler click)
        {
            // CornerRadius 16 is half of the 32 width and height, so the border draws as a circle;
            // it turns blue on hover.
            var b = new System.Windows.Controls.Button { Content = text, Width = 32, Height = 32,
                Margin = new System.Windows.Thickness(8, 0, 0, 0), FontSize = 13,
                Padding = new System.Windows.Thickness(0), Foreground = CorelAiLayout.Theme.B(Ui.Txt), Cursor = System.Windows.Input.Cursors.Hand };
            b.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
              "<ControlTemplate TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
              "<Border x:Name='B' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='16' Background='#26262E' BorderBrush='#22FFFFFF' BorderThickness='1'>" +
              "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
              "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#2F8CFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            b.Click += click;
            return b;
        }

        // The left menu and the AutoLayout page are built up front; the other pages
        // are built the first time they are shown and then swapped in.
        System.Windows.UIElement Build()
        {
            // The menu is docked left and pageHost is the last child, so the DockPanel stretches
            // pageHost over the space left.
            var panel = new System.Windows.Controls.DockPanel();

            // A vertical menu docked to the left edge: one button per page.
            var menu = new System.Windows.Controls.StackPanel { Width = 178, Margin = new System.Windows.Thickness(12, 16, 4, 14) };
            // Each NavItem call registers its button and repaints the menu as it is made.
            menu.Children.Add(NavItem("auto", "▤", T("AutoLayout")));              // the default page
            menu.Children.Add(NavItem("dg", "◈", T("Design Grabber")));
            menu.Children.Add(NavItem("font", "A", T("Font Generator")));
            menu.Children.Add(NavItem("rbg", "✂", T("Remove Background")));
            menu.Children.Add(DevHelpButton());
            System.Windows.Controls.DockPanel.SetDock(menu, System.Windows.Controls.Dock.Left);
            panel.Children.Add(menu);

            // Only the AutoLayout page is built here; the others stay null until ShowPage first
            // needs them.
            pageAuto = BuildAutoLayout();
            pageHost = new System.Windows.Controls.ContentControl { Content = pageAuto };
            panel.Children.Add(pageHost);

            return panel;
        }

        // One button in the left menu: a small icon and a title. Painted by PaintMenu().
        System.Windows.Controls.Button NavItem(string id, string icon, string title)
        {
            // Three pieces, side by side: a thin bar, a small icon and the title.
            var stack = new System.Windows.Controls.DockPanel();
            // The accent bar stays transparent until PaintMenu colours it for the current page.
            var bar = new System.Windows.Controls.Border { Width = 3, CornerRadius = new System.Windows.CornerRadius(2),
                Margin = new System.Windows.Thickness(0, 0, 9, 0), Background = System.Windows.Media.Brushes.Transparent };
            System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Left);
            stack.Children.Add(bar);
            var glyph = new System.Windows.Controls.TextBlock { Text = icon, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 9, 0), Foreground = CorelAiLayout.Theme.B(Ui.Dim) };
            System.Windows.Controls.DockPanel.SetDock(glyph, System.Windows.Controls.Dock.Left);
            stack.Children.Add(glyph);
            var label = new System.Windows.Controls.TextBlock { Text = title, FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = CorelAiLayout.Theme.B(Ui.Dim), TextWrapping = System.Windows.TextWrapping.Wrap };
            // The label is added last and left undocked, so it fills the remaining width and wraps
            // long titles.
            stack.Children.Add(label);
            // Tag carries the page id, which PaintMenu reads back to decide how each button looks.
            var b = new System.Windows.Controls.Button { Content = stack, Tag = id,
                MinHeight = 36, Margin = new System.Windows.Thickness(0, 0, 0, 3),
                Padding = new System.Windows.Thickness(7, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
            b.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
              "<ControlTemplate TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
              "<Border x:Name='B' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='8' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'>" +
              "<ContentPresenter VerticalAlignment='Center'/></Border>" +
              "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#222F8CFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            // The bar, icon and label are filed by id so PaintMenu can recolour them; a repeated
            // id would replace the earlier entries.
            menuBars[id] = bar; menuGlyphs[id] = glyph; menuTexts[id] = label;
            b.Click += (s, e) => ShowPage(id);
            navButtons.Add(b);
            // Painting right away gives each new button its current state without waiting for a
            // page change.
            PaintMenu();
            return b;
        }

        // Colour the left menu: one item has the accent bar on its left edge, and while
        // AutoLayout is designing an order every other item goes grey and cannot be picked.
        void PaintMenu()
        {
            bool designing = false;
            // If Agent.Jobs throws, the menu is painted as though nothing were designing.
            try { designing = Agent.Jobs().Any(j => j.Status == "designing"); } catch { }
            foreach (var b in navButtons)
            {
                string id = (string)b.Tag;
                bool here = (id == page);
                // The AutoLayout item is never blocked; every other item is disabled and faded to
                // 0.4 opacity while any job has the status "designing".
                bool blocked = designing && id != "auto";
                b.IsEnabled = !blocked;
                b.Opacity = blocked ? 0.4 : 1.0;
                b.ToolTip = blocked ? T("AutoLayout is designing an order. This opens again when it finishes.") : null;
                // The current page gets a tinted background, a blue bar, a blue icon and a bold
                // white title; the others get transparent parts and dim text.
                b.Background = here ? CorelAiLayout.Theme.B(Ui.Alpha(Ui.Blue, 46)) : System.Windows.Media.Brushes.Transparent;
                if (menuBars.ContainsKey(id)) menuBars[id].Background = here ? CorelAiLayout.Theme.B(Ui.Blue) : System.Windows.Media.Brushes.Transparent;
                if (menuGlyphs.ContainsKey(id)) menuGlyphs[id].Foreground = CorelAiLayout.Theme.B(here ? Ui.Blue : Ui.Dim);
                if (menuTexts.ContainsKey(id))
                { menuTexts[id].Foreground = CorelAiLayout.Theme.B(here ? System.Windows.Media.Colors.White : Ui.Dim);
                  menuTexts[id].FontWeight = here ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal; }
            }
        }

        void ShowPage(string id)
        {
            // Choosing the page already shown does nothing, so pages are not rebuilt or repainted.
            if (page == id) return;
            page = id;
            // Each extra page is built only the first time it is chosen, then reused on later
            // visits.
            if (id == "dg" && pageDg == null) pageDg = DesignGrabberPage();
            if (id == "font" && pageFont == null) pageFont = FontGenPage();
            if (id == "rbg" && pageRbg == null) pageRbg = RemoveBgPage();
            // Any id other than "dg", "font" or "rbg" falls back to the AutoLayout page.
            if (pageHost != null) pageHost.Content = id == "dg" ? pageDg : id == "font" ? pageFont : id == "rbg" ? pageRbg : pageAuto;
            PaintMenu();
        }
    }
}
