/*
 * Builds the DESK order chat column: a header with New, Back, size and language buttons, a
 * scrolling message list, and an input bar that takes text or a picture by button, Ctrl+V paste or
 * drag and drop. Each question records a DeskStep through Step, a snapshot of how many chat lines,
 * logos and details existed plus the action that asks it. DeskBack and SetLang cut the chat, logo
 * and detail lists back to a snapshot and call its Ask again. The card switches between a narrow
 * width and half its host's width, and a pinned flag keeps it big. Helpers build the credit-cost
 * labels, pick among English, Spanish and Thai strings through L, and cache the avatar faces by
 * number.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using CorelAiLayout;

namespace MiroZa
{
    partial class MainWindow
    {
        // The chat card with the DESK order bot.
        // ------- tiers -------

        Border TierCard(Tier t)
        {
            // Stacks a header row over the wrapped blurb; the header docks the per-layer price on
            // the right and lets the name and optional badge fill the rest.
            var stack = new StackPanel();
            var head = new DockPanel();
            head.Children.Add(new TextBlock
            {
                Text = t.PerLayer + " CR / " + T("layer"), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Theme.B(Theme.Hex("#FFD60A")),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
            });
            // The price is docked right, and the left panel is added last so that it fills the
            // remaining width.
            DockPanel.SetDock(head.Children[0], Dock.Right);
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(new TextBlock { Text = t.Name, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Theme.B(Colors.White), VerticalAlignment = VerticalAlignment.Center });
            // The badge pill appears only for a non-empty Badge, and its text goes through T like
            // the blurb.
            if (!string.IsNullOrEmpty(t.Badge))
                left.Children.Add(new Border
                {
                    Margin = new Thickness(8, 0, 0, 0), CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Theme.B(Ui.Alpha(Ui.Ok, 0x22)), BorderThickness = new Thickness(1), BorderBrush = Theme.B(Ui.Alpha(Ui.Ok, 0x88)),
                    Child = new TextBlock { Text = "⚡ " + T(t.Badge), FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Theme.B(Ui.Ok) }
                });
            head.Children.Add(left);
            stack.Children.Add(head);
            stack.Children.Add(new TextBlock
            {
                Text = T(t.Blurb), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(Ui.Dim), Margin = new Thickness(0, 4, 0, 0)
            });
            // The returned card has a hand cursor but no click handler, so the caller wires any
            // selection.
            return new Border
            {
                Child = stack, Padding = new Thickness(14, 11, 14, 12), CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand,
                Background = Theme.B(Ui.Card2), BorderThickness = new Thickness(1), BorderBrush = Theme.B(Ui.Line)
            };
        }

        static bool IsShorts(string garment) { return garment == "Basketball Shorts (Lower)"; }
        /// <summary>
        /// Credit cost of a generation by which parts are chosen; the set check runs first, so a
        /// set costs CrAll whatever parts says. Example: T-Shirt with "sleeves" gives 15, with
        /// "body" gives 15, with anything else gives CrAll; a sleeveless garment gives 15 for any
        /// parts.
        /// </summary>
        int GenCr(string parts)
        {
            if (dkGarment == "Basketball Set (Upper & Lower)") return CrAll;     // whole set
            if (DeskHasSleeves && parts == "sleeves") return 15;                 // sleeves only
            if (!DeskHasSleeves || parts == "body") return 15;                   // body only / shorts
            return CrAll;                                                        // whole garment
        }
        string GenLabel(string parts)
        {
            // Design count is cr / 15 with integer division, so cr 15 gives "1 design · 15 CR".
            int cr = GenCr(parts), n = cr / 15;
            return n + L(n == 1 ? " design · " : " designs · ", n == 1 ? " diseño · " : " diseños · ", " แบบ · ") + cr + " CR";
        }
        bool DeskVectorOffered { get { return false; } }

        /// <summary>
        /// How many parts go to vectorizing. A set counts 4, a sleeved garment counts 4 with
        /// dkParts "all" and otherwise 2, and any other garment counts 2.
        /// </summary>
        int DeskVectorParts()
        {
            bool set = dkGarment == "Basketball Set (Upper & Lower)";
            int all = set ? 4 : (DeskHasSleeves ? (dkParts == "all" ? 4 : 2) : 2);
            // Background mode and dkLayer "all" take the full count, "none" takes 0, and any other
            // dkLayer value takes 2.
            if (dkMode == "background") return all;
            if (dkLayer == "all") return all;
            if (dkLayer == "none") return 0;
            return 2;
        }

        string LayerCr(int first, int second)
        {
            // first and second only decide the wording: when both are above zero the hold is
            // stated "per part".
            bool dual = first > 0 && second > 0;
            // The hold is 17 * 3 = 51 CR, the most layers times the per-layer price, and the
            // unused share is described as returned.
            return L("3 CR per layer - the AI picks 2-17 layers from the design; holds " + 17 * 3 + " CR" + (dual ? " per part" : "") + ", the unused part comes back)",
                     "3 CR por capa - la IA elige 2-17 capas según el diseño; reserva " + 17 * 3 + " CR" + (dual ? " por parte" : "") + ", lo no usado se devuelve)",
                     "3 CR ต่อเลเยอร์ - AI เลือก 2-17 เลเยอร์ตามดีไซน์ จองไว้ " + 17 * 3 + " CR" + (dual ? " ต่อส่วน" : "") + " ส่วนที่ไม่ได้ใช้คืนให้)");
        }

        string LayerOpt(string titleEn, string titleEs, string titleTh, int first, int second)
        {
            // Same pricing text as LayerCr, but shaped as a choice: an emoji title line, then the
            // cost line after a newline.
            bool dual = first > 0 && second > 0;
            return L("🧩 " + titleEn + "\n3 CR per layer · the AI picks 2–17 layers · holds " + 17 * 3 + " CR" + (dual ? " per part" : "") + ", the unused part is refunded",
                     "🧩 " + titleEs + "\n3 CR por capa · la IA elige 2–17 capas · reserva " + 17 * 3 + " CR" + (dual ? " por parte" : "") + ", lo no usado se devuelve",
                     "🧩 " + titleTh + "\n3 CR ต่อเลเยอร์ · AI เลือก 2–17 เลเยอร์ · จอง " + 17 * 3 + " CR" + (dual ? " ต่อส่วน" : "") + " คืนส่วนที่ไม่ได้ใช้");
        }
        string LayerNo()
        {
            // The "keep it flat" choice; it states that no extra credits are taken.
            return L("⬜ No - keep it flat\nleave the design as one flat layer, no extra credits",
                     "⬜ No - dejarlo plano\ndeja el diseño en una sola capa, sin créditos extra",
                     "⬜ ไม่ - แบบเรียบ\nเก็บดีไซน์เป็นเลเยอร์เดียว ไม่มีเครดิตเพิ่ม");
        }

        /// <summary>
        /// Only these three exact garment names count as sleeved; shorts, the set and anything else
        /// are treated as sleeveless by GenCr and DeskVectorParts.
        /// </summary>
        bool DeskHasSleeves { get { return dkGarment == "Polo" || dkGarment == "T-Shirt" || dkGarment == "Warmer"; } }
        /// <summary>
        /// Every localized string here goes through Lang.L, which picks one of the three texts.
        /// </summary>
        static string L(string en, string es, string th) { return Lang.L(en, es, th); }

        static string SpotLabel(int i)
        {
            // Spot indexes 0 to 6 map to these rows of English, Spanish and Thai names; the table
            // is rebuilt on each call.
            string[][] names = {
                new[] {"Left chest", "Pecho izquierdo", "อกซ้าย"},
                new[] {"Right chest", "Pecho derecho", "อกขวา"},
                new[] {"Center front", "Centro del frente", "กลางด้านหน้า"},
                new[] {"Front bottom", "Abajo del frente", "ด้านล่างหน้า"},
                new[] {"Upper back", "Espalda arriba", "หลังส่วนบน"},
                new[] {"Center back", "Centro de la espalda", "กลางหลัง"},
                new[] {"Lower back", "Espalda abajo", "หลังส่วนล่าง"}
            };
            // An index outside 0..6 gives "?" instead of throwing.
            return i < 0 || i >= names.Length ? "?" : L(names[i][0], names[i][1], names[i][2]);
        }

        static string DecideWord(string r)
        {
            // Known English result strings are translated. The English case returns r itself, and
            // an unknown string comes back unchanged.
            switch (r)
            {
                case "Sent to the designer": return L(r, "Enviado al diseñador", "ส่งให้นักออกแบบแล้ว");
                case "Approved": return L(r, "Aprobado", "อนุมัติแล้ว");
                case "Redoing": return L(r, "Rehaciendo", "กำลังทำใหม่");
                case "Already working on it - wait for the preview": return L(r, "Ya estoy en ello - espera la vista previa", "กำลังทำอยู่ค่ะ - รอพรีวิวก่อนนะคะ");
                case "Fixing": return L(r, "Corrigiendo", "กำลังแก้ไข");
                case "Layerizing": return L(r, "Separando en capas", "กำลังแยกเลเยอร์");
                case "Already layered": return L(r, "Ya está en capas", "แยกเลเยอร์แล้ว");
                case "Type what to fix first": return L(r, "Primero escribe qué corregir", "พิมพ์สิ่งที่ต้องแก้ก่อนนะคะ");
                case "Job not found": return L(r, "Pedido no encontrado", "ไม่พบออเดอร์");
                default: return r;
            }
        }

        void ShowLang()
        {
            // Does nothing before the header buttons exist, since SetLang and others can call it
            // at any time.
            if (langBtn == null) return;
            // LangNames rows hold the code at [0], the short label at [1] and the full name at
            // [2]; First throws if DeskLang is not listed.
            var cur = LangNames.First(x => x[0] == Agent.DeskLang);
            langBtn.Content = "🌐 " + cur[1];
            langBtn.ToolTip = L("Chat language: ", "Idioma del chat: ", "ภาษาของแชท: ") + cur[2] + L(" (click to change)", " (clic para cambiar)", " (คลิกเพื่อเปลี่ยน)");
            if (freshBtn != null) { freshBtn.Content = L("＋ New", "＋ Nuevo", "＋ ใหม่"); freshBtn.ToolTip = L("New order", "Nuevo pedido", "ออเดอร์ใหม่"); }
            if (backBtn != null) { backBtn.Content = L("↩ Back", "↩ Atrás", "↩ ย้อน"); backBtn.ToolTip = L("Go back one question", "Volver una pregunta", "ย้อนกลับหนึ่งคำถาม"); }
        }

        // Click the language button to step to the next language.
        void NextLang()
        {
            // FindIndex gives -1 for an unknown language, so (−1 + 1) % Length falls back to the
            // first entry; from the last entry it wraps to index 0.
            int i = Array.FindIndex(LangNames, x => x[0] == Agent.DeskLang);
            SetLang(LangNames[(i + 1) % LangNames.Length][0]);
        }

        // Switch the conversation language and say so in the new one.
        void SetLang(string code)
        {
            // The language is set before any relabelling so that every L call below already
            // returns the new language.
            Agent.DeskLang = code;
            ShowLang();
            ShowAccount();
            RelabelAll();       // every button already on screen, not just the new ones
            Refresh();
            // With no question asked yet, a chat with no jobs is wiped and the welcome is shown
            // again in the new language; otherwise the bot only announces the switch.
            if (dkSteps.Count == 0)
            {
                if (dkJobs.Count == 0) { chatList.Children.Clear(); chatChoices = null; DeskWelcome(); return; }
                // Only the English text contains "English", so the Replace puts the chosen
                // language's full name from Lang.Names there and leaves the Spanish and Thai texts
                // untouched.
                Bot(L("Okay boss, English from now on 👍", "¡Listo jefe! Ahora en español 👍", "ได้เลยค่ะบอส ต่อไปนี้พูดภาษาไทยนะคะ 👍").Replace("English", Lang.Names.First(x => x[0] == code)[2]));
                return;
            }
            // The current step is popped before its Ask runs, so if Ask records itself again
            // through Step the stack does not hold it twice.
            var step = dkSteps[dkSteps.Count - 1];
            dkSteps.RemoveAt(dkSteps.Count - 1);
            chatChoices = null;
            while (chatList.Children.Count > step.Chat) chatList.Children.RemoveAt(chatList.Children.Count - 1);
            if (dkLogos.Count > step.Logos) dkLogos.RemoveRange(step.Logos, dkLogos.Count - step.Logos);
            if (dkDetails.Count > step.Details) dkDetails.RemoveRange(step.Details, dkDetails.Count - step.Details);
            step.Ask();
        }

        /// <summary>
        /// Records where the chat, logo and detail lists stood when the question was asked. Back is
        /// enabled only with two or more steps, because going back needs an earlier question.
        /// </summary>
        void Step(Action ask) { dkSteps.Add(new DeskStep { Chat = chatList.Children.Count, Logos = dkLogos.Count, Details = dkDetails.Count, Ask = ask }); if (backBtn != null) backBtn.IsEnabled = dkSteps.Count > 1; }

        void DeskBack()
        {
            // Pops the current step, then pops the one before it and asks that again. Example with
            // steps [A, B, C]: C and B are removed, the lists are cut to B's counts, and B.Ask
            // runs; if it records itself again the stack is [A, B].
            if (dkSteps.Count < 2) return;
            dkSteps.RemoveAt(dkSteps.Count - 1);
            var prev = dkSteps[dkSteps.Count - 1];
            dkSteps.RemoveAt(dkSteps.Count - 1);
            chatChoices = null;
            while (chatList.Children.Count > prev.Chat) chatList.Children.RemoveAt(chatList.Children.Count - 1);
            if (dkLogos.Count > prev.Logos) dkLogos.RemoveRange(prev.Logos, dkLogos.Count - prev.Logos);
            if (dkDetails.Count > prev.Details) dkDetails.RemoveRange(prev.Details, dkDetails.Count - prev.Details);
            prev.Ask();
        }

        // ------- avatar faces -------
        static int FaceFor(string t)
        {
            // Reactions pairs a regex with a face number; the first case-insensitive match in list
            // order wins, and null text is matched as empty.
            foreach (var r in Reactions)
                if (Regex.IsMatch(t ?? "", (string)r[0], RegexOptions.IgnoreCase)) return (int)r[1];
            // Text that matches no reaction gets face 11.
            return 11;
        }

        static ImageSource Face(int n)
        {
            ImageSource img;
            // Loads assets/chat/r{n}.png from the app folder at size 96. The result is stored even
            // when it is null, so a missing file is not reloaded; Avatar copes with a null image.
            if (!faces.TryGetValue(n, out img))
                faces[n] = img = LoadChatImage(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "chat", "r" + n + ".png"), 96);
            return img;
        }

        // The big chat card takes half the host's width, never less than the narrow size.
        double ChatWide()
        {
            // Uses the card's parent width once it has been laid out, otherwise the window's
            // width.
            FrameworkElement host = chatCard == null ? null : chatCard.Parent as FrameworkElement;
            double ww = host != null && host.ActualWidth > 0 ? host.ActualWidth : ActualWidth;
            // Example: a 1000 px host gives 500; a 300 px host gives max(ChatNarrow, 150).
            return Math.Max(ChatNarrow, Math.Floor(ww / 2));
        }
        /// <summary>
        /// Big bubbles get the card width less 130 but never under 270, so ChatWide 600 gives 470;
        /// small bubbles are always 270.
        /// </summary>
        double BubbleMax() { return chatBig ? Math.Max(270, ChatWide() - 130) : 270; }
        // Resize the card. Clicking its size button flips this; clicks elsewhere in the app close it.
        void SetChatBig(bool big)
        {
            if (chatCard == null) return;
            // The pin only blocks shrinking; the size button clears chatPinned before it asks for
            // small.
            if (!big && chatPinned) return;   // pinned open by its own button — only the button closes it
            bool changed = big != chatBig;
            chatBig = big;
            double w = big ? ChatWide() : ChatNarrow;
            // Animates when the state flips or when the width has drifted more than 1 px, as after
            // the host is resized while the card is big.
            if (changed || Math.Abs(chatCard.Width - w) > 1)
            {
                chatCard.BeginAnimation(WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(220)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd });
            }
            // Font size is set as inherited TextElement.FontSize on chatList, so every bubble's
            // text follows it.
            TextElement.SetFontSize(chatList, big ? 14.5 : 12.5);
            foreach (Border b in chatBubbles)
            {
                b.MaxWidth = BubbleMax();
                // Each bubble's Child is cast to Panel, and its images are limited to BubbleMax −
                // 22 by 420 when big, or 250 by 220 when small.
                foreach (var img in ((Panel)b.Child).Children.OfType<System.Windows.Controls.Image>())
                { img.MaxWidth = big ? BubbleMax() - 22 : 250; img.MaxHeight = big ? 420 : 220; }
            }
            if (chatSizeBtn != null) { chatSizeBtn.Content = big ? "⇥" : "⇤"; chatSizeBtn.ToolTip = big ? L("Make the chat small", "Achicar el chat", "ย่อแชท") : L("Make the chat big (half the window)", "Agrandar el chat (media ventana)", "ขยายแชท (ครึ่งหน้าต่าง)"); }
        }

        // Collapse the card when the user clicks somewhere else in the app.
        void ChatClickOutside(object source)
        {
            // Any click whose source is not within chatCard shrinks the card, unless it is pinned.
            if (!Inside(chatCard, source)) SetChatBig(false);
        }

        static bool Inside(Visual el, object source)
        {
            // Sources that are not Visuals, such as text elements, are walked up the logical tree
            // to the nearest Visual before the ancestor check.
            var v = source as DependencyObject;
            while (v != null && !(v is Visual)) v = LogicalTreeHelper.GetParent(v);
            // A null element or a source with no Visual ancestor counts as outside.
            return el != null && v != null && (v == el || el.IsAncestorOf(v));
        }

        // ------- the DESK column -------
        UIElement ChatSidebar()
        {
            // The buttons are docked right in the order they are added, so from the right edge
            // they read New, Back, size, language; the avatar and title fill what is left.
            var col = new DockPanel();

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var fresh = freshBtn = Btn(L("＋ New", "＋ Nuevo", "＋ ใหม่"), true);
            fresh.Height = 30; fresh.FontSize = 12;
            fresh.Click += (s, e) => DeskStart();
            DockPanel.SetDock(fresh, Dock.Right);
            head.Children.Add(fresh);
            backBtn = Btn(L("↩ Back", "↩ Atrás", "↩ ย้อน"), false);
            backBtn.Height = 30; backBtn.Padding = new Thickness(9, 0, 10, 0); backBtn.FontSize = 12; backBtn.IsEnabled = false;
            backBtn.Background = Ui.Gloss("#FFE866", "#E6A800");
            backBtn.Foreground = Theme.B((Color)ColorConverter.ConvertFromString("#1A1400"));
            backBtn.BorderBrush = Theme.B((Color)ColorConverter.ConvertFromString("#FFF3A8"));
            backBtn.ToolTip = L("Go back one question", "Volver una pregunta", "ย้อนกลับหนึ่งคำถาม");
            backBtn.Click += (s, e) => DeskBack();
            DockPanel.SetDock(backBtn, Dock.Right);
            head.Children.Add(backBtn);
            chatSizeBtn = Btn("⇤", false);
            chatSizeBtn.Height = 30; chatSizeBtn.Width = 34; chatSizeBtn.Padding = new Thickness(0);
            chatSizeBtn.FontSize = 14; chatSizeBtn.Margin = new Thickness(0, 0, 6, 0);
            // From small, chatPinned becomes true and the card opens big. From big, chatPinned is
            // cleared first so that SetChatBig(false) is not blocked by the pin. Handled stops the
            // Click from bubbling further.
            chatSizeBtn.Click += (s, e) => { chatPinned = !chatBig; if (chatBig) { chatPinned = false; SetChatBig(false); } else SetChatBig(true); e.Handled = true; };
            DockPanel.SetDock(chatSizeBtn, Dock.Right);
            head.Children.Add(chatSizeBtn);
            langBtn = Btn("🌐 EN", false);
            langBtn.Height = 30; langBtn.FontSize = 11; langBtn.Padding = new Thickness(7, 0, 7, 0); langBtn.Margin = new Thickness(0, 0, 6, 0);
            langBtn.Click += (s, e) => NextLang();
            DockPanel.SetDock(langBtn, Dock.Right);
            head.Children.Add(langBtn);
            ShowLang();
            head.Children.Add(Avatar(0, 40));
            var title = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(new TextBlock { Text = "DESK ORDER", FontWeight = FontWeights.Black, FontSize = 13, Foreground = Theme.B(Ui.Blue) });
            accountLine = new TextBlock { FontSize = 10.5, Foreground = Theme.B(Ui.Dim), Cursor = Cursors.Hand, TextTrimming = TextTrimming.CharacterEllipsis };
            accountLine.MouseLeftButtonUp += (s, e) => DeskAccountClick();
            title.Children.Add(accountLine);
            head.Children.Add(title);
            DockPanel.SetDock(head, Dock.Top);
            col.Children.Add(head);

            // Attach docks left and send docks right; the TextBox is added last and takes the
            // middle.
            var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var attach = Btn("\uE723", false);   // Segoe attach glyph
            attach.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
            attach.Width = 36; attach.Padding = new Thickness(0); attach.Margin = new Thickness(0, 0, 6, 0); attach.FontSize = 15;
            attach.ToolTip = L("Upload a picture (or paste it with Ctrl+V, or drop it on the chat)", "Sube una imagen (o pégala con Ctrl+V, o suéltala en el chat)", "อัปโหลดรูป (หรือวางด้วย Ctrl+V หรือลากมาวางในแชท)");
            attach.Click += (s, e) => PickChatImage();
            DockPanel.SetDock(attach, Dock.Left);
            bar.Children.Add(attach);
            var send = Btn("\uE724", true);     // the send glyph from the Segoe icon font
            send.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
            send.Width = 40; send.Padding = new Thickness(0);
            send.Click += (s, e) => SendChatText();
            DockPanel.SetDock(send, Dock.Right);
            bar.Children.Add(send);
            chatInput = new TextBox
            {
                Height = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0), FontSize = 12.5,
                Background = Theme.B(Ui.Field), Foreground = Theme.B(Ui.Txt), BorderBrush = Theme.B(Ui.Line), CaretBrush = Theme.B(Ui.Cyan)
            };
            // Return sends the text and is marked handled so the TextBox does not process it
            // further.
            chatInput.KeyDown += (s, e) => { if (e.Key == Key.Return) { SendChatText(); e.Handled = true; } };
            chatInput.PreviewKeyDown += (s, e) =>
            {
                // Ctrl+V is caught in PreviewKeyDown only when the clipboard holds an image, so it
                // goes to PasteChatImage before the TextBox pastes; text paste is left alone.
                if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && System.Windows.Clipboard.ContainsImage())
                { PasteChatImage(); e.Handled = true; }
            };
            bar.Children.Add(chatInput);
            // The bar is docked before chatScroll is added, so the scroll viewer, as the last
            // child, fills the space between header and bar.
            DockPanel.SetDock(bar, Dock.Bottom);
            col.Children.Add(bar);

            chatList = new StackPanel();
            TextElement.SetFontSize(chatList, 12.5);
            chatScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = chatList, Padding = new Thickness(0, 0, 4, 0) };
            col.Children.Add(chatScroll);

            var wrap = new Border
            {
                Width = ChatNarrow, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(14), CornerRadius = new CornerRadius(16),
                Background = Theme.B(Ui.Alpha(Ui.Bg, 0xA6)), BorderBrush = Theme.B(Ui.Alpha(Ui.Blue, 0x90)), BorderThickness = new Thickness(1.5),
                Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.55 }, Child = col, AllowDrop = true
            };
            // chatCard is set before any handler can fire; SetChatBig does nothing while it is
            // null.
            chatCard = wrap;
            // A click anywhere on the card opens it big, except on the size button.
            wrap.PreviewMouseLeftButtonDown += (s, e) => { if (Inside(chatSizeBtn, e.OriginalSource)) return; SetChatBig(true); };
            chatInput.GotKeyboardFocus += (s, e) => SetChatBig(true);
            // The cursor shows Copy only when DroppedImage finds a picture in the drag data.
            wrap.DragOver += (s, e) => { e.Effects = DroppedImage(e) != null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            wrap.Drop += (s, e) => { var f = DroppedImage(e); if (f != null) GotChatImage(f); };

            // FollowDeskJobs is queued on the window's dispatcher whatever thread raises
            // Agent.Changed; each call to ChatSidebar adds another subscription.
            Agent.Changed += () => Dispatcher.BeginInvoke(new Action(FollowDeskJobs));
            ShowAccount();
            DeskSyncAccount();
            DeskWelcome();
            return wrap;
        }

        // Gold brush with a shine that sweeps across it forever.
        static Brush Gold()
        {
            // One static brush is built on first use and shared by every caller, so every gold
            // surface shines in step.
            if (goldShine != null) return goldShine;
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0.2), EndPoint = new Point(1, 0.8) };
            g.GradientStops.Add(new GradientStop(Theme.Hex("#8A6B12"), 0.00));
            g.GradientStops.Add(new GradientStop(Theme.Hex("#FFD60A"), 0.30));
            g.GradientStops.Add(new GradientStop(Theme.Hex("#FFFBE6"), 0.47));
            g.GradientStops.Add(new GradientStop(Theme.Hex("#FFC400"), 0.64));
            g.GradientStops.Add(new GradientStop(Theme.Hex("#8A6B12"), 1.00));
            var tr = new TranslateTransform();
            g.RelativeTransform = tr;
            // The relative X offset runs from −1.2 to 1.2 of the element width every 2.8 s, moving
            // the pale middle stop across and off both edges.
            tr.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-1.2, 1.2, new Duration(TimeSpan.FromSeconds(2.8))) { RepeatBehavior = RepeatBehavior.Forever });
            goldShine = g;
            return g;
        }

        // ------- the avatar -------
        static FrameworkElement Avatar(int face, double size)
        {
            ImageSource img = Face(face);
            // Without a face image the avatar is just the tan circle with a blue ring.
            var c = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), ClipToBounds = true, Background = Theme.B(Theme.Hex("#F6D38A")), BorderBrush = Theme.B(Ui.Blue), BorderThickness = new Thickness(2), VerticalAlignment = VerticalAlignment.Bottom };
            // The clip circle is inset by 2 on every side to sit inside the 2 px border.
            if (img != null) c.Child = new System.Windows.Controls.Image { Source = img, Stretch = Stretch.UniformToFill, Clip = new EllipseGeometry(new Point(size / 2 - 2, size / 2 - 2), size / 2 - 2, size / 2 - 2) };
            return c;
        }

        // ------- chat lines & bubbles -------
        void Bot(string text) { AddBubble(text, null, false); }
        void Me(string text) { AddBubble(text, null, true); }
        void MeImage(string path) { AddBubble(null, path, true); }
    }
}
