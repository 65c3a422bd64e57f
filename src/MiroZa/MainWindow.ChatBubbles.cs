/*
 * Drives the chat panel. AddBubble draws one message, Choices adds a row of answer buttons, and
 * Ask routes the next typed line or picture to a handler. The pending question lives in shared
 * fields: onChatText, onChatImage and chatChoices. Answered clears all three, and each answer path
 * (a button click, SendChatText, GotChatImage) calls it before echoing the answer and running the
 * handler, so one question takes one answer. The desk-order questions run one after another; each
 * registers itself with Step, shows its buttons, then calls Ask. The sign-in card and account line
 * call the server on the thread pool and return to the UI thread through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CorelAiLayout;

namespace MiroZa
{
    partial class MainWindow : Window
    {
        // ------- chat lines & bubbles

        // One chat line. Ours sits right in blue; the bot's sits left after its face, which
        // follows the text (FaceFor). Credit amounts ("45 CR") shine gold. A picture goes under
        // the text and opens at full size on a click.
        void AddBubble(string text, string imagePath, bool mine)
        {
            var body = new StackPanel();
            if (!string.IsNullOrEmpty(text))
            {
                var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(mine ? Colors.White : Ui.Txt) };
                int at = 0;
                // Matches are cut out in order: the text before each goes in a plain run, the
                // match in a gold bold run, and at moves past it. "Cost 45 CR now" gives "Cost ",
                // a gold "45 CR" and " now". The last run holds whatever follows the final match,
                // or the whole text when nothing matched.
                foreach (Match m in CreditRx.Matches(text))
                {
                    tb.Inlines.Add(new Run(text.Substring(at, m.Index - at)));
                    tb.Inlines.Add(new Run(m.Value) { Foreground = Gold(), FontWeight = FontWeights.Bold });
                    at = m.Index + m.Length;
                }
                tb.Inlines.Add(new Run(text.Substring(at)));
                body.Children.Add(tb);
            }
            // When LoadChatImage answers null, the bubble shows only its text.
            ImageSource pic = LoadChatImage(imagePath, 600);
            if (pic != null)
            {
                // In the big chat view the picture may span the bubble minus its 22 px of side
                // padding (11 + 11); otherwise it is capped at 250 x 220. The 6 px top gap applies
                // only when text sits above it.
                var img = new Image { Source = pic, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Hand,
                    MaxWidth = chatBig ? BubbleMax() - 22 : 250, MaxHeight = chatBig ? 420 : 220, Margin = new Thickness(0, body.Children.Count > 0 ? 6 : 0, 0, 0) };
                // The click opens the file at imagePath, not the scaled copy shown in the bubble.
                img.MouseLeftButtonUp += (s, e) => OpenFile(imagePath);
                body.Children.Add(img);
            }
            // The small 4 px corner points at the speaker's side: bottom-right for ours,
            // bottom-left for the bot's.
            var bub = new Border
            {
                Child = body, MaxWidth = BubbleMax(), Padding = new Thickness(11, 7, 11, 8),
                CornerRadius = mine ? new CornerRadius(14, 14, 4, 14) : new CornerRadius(14, 14, 14, 4),
                Background = mine ? Ui.Gloss("#3A9BFF", "#1358C8") : Theme.B(Ui.Card2),
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            // Every bubble, ours or the bot's, is tracked in chatBubbles; DeskStart clears it
            // together with chatList.
            chatBubbles.Add(bub);
            if (mine) { bub.Margin = new Thickness(40, 0, 0, 8); chatList.Children.Add(bub); }
            else
            {
                // CepChat reads a bot line as this DockPanel: the face first, then the bubble.
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                // The face is docked left and added first, so the bubble, as the DockPanel's last
                // child, takes the space left over.
                var face = Avatar(FaceFor(text), 34);
                DockPanel.SetDock(face, Dock.Left);
                row.Children.Add(face);
                bub.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(bub);
                chatList.Children.Add(row);
            }
            chatScroll.ScrollToEnd();
        }

        // A row of answer buttons under the question: label, action, label, action… A pick
        // turns green, closes the row and is printed as the boss's answer before its action.
        void Choices(params object[] labelAndAction)
        {
            var row = new WrapPanel { Margin = new Thickness(42, 0, 0, 8) };
            // Arguments come in label and action pairs. i + 1 < Length drops a trailing label with
            // no action, and a wrong type at either position throws at the cast.
            for (int i = 0; i + 1 < labelAndAction.Length; i += 2)
            {
                string label = (string)labelAndAction[i];
                var act = (Action)labelAndAction[i + 1];
                var b = new Button
                {
                    Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, Background = ChoiceIdle,
                    Foreground = Brushes.White, BorderBrush = Theme.B(Ui.Alpha(Colors.White, 40)),
                    Padding = new Thickness(12, 6, 12, 7), Margin = new Thickness(0, 0, 6, 6), MaxWidth = BubbleMax()
                };
                // The order matters. The whole row is disabled and Answered clears the handlers
                // before anything runs, so no second click or typed line can answer. Opacity 1
                // keeps the pick fully visible though disabled. Only the label's first line is
                // echoed, so "T-shirt\nshort sleeves" prints as "T-shirt". The action runs last,
                // so the next question appears under the echoed answer.
                b.Click += (s, e) =>
                {
                    foreach (UIElement x in row.Children) x.IsEnabled = false;
                    Answered();
                    b.Background = ChoicePicked; b.Opacity = 1;
                    Me(label.Split('\n')[0]);
                    act();
                };
                row.Children.Add(b);
            }
            chatList.Children.Add(row);
            // chatChoices remembers this row so Answered can close it when the answer comes
            // another way, and so a caller can restyle the buttons just made.
            chatChoices = row;
            chatScroll.ScrollToEnd();
        }

        // What a typed line and a picture answer from now on (null: nothing).
        void Ask(Action<string> onText, Action<string> onImage = null)
        {
            // Both handlers are replaced together; null for either means that kind of answer is
            // ignored, because SendChatText and GotChatImage return early.
            onChatText = onText; onChatImage = onImage;
            chatScroll.ScrollToEnd();
        }

        // The question is answered: its buttons close and it takes no more text or pictures.
        void Answered()
        {
            if (chatChoices != null) foreach (UIElement x in chatChoices.Children) x.IsEnabled = false;
            chatChoices = null;
            onChatText = onChatImage = null;
        }

        void SendChatText()
        {
            string t = chatInput.Text.Trim();
            // The handler is kept in a local before Answered nulls the field, then run after the
            // echo. An empty line or no pending question leaves the input box as it is.
            var act = onChatText;
            if (t.Length == 0 || act == null) return;
            chatInput.Text = "";
            Answered();
            Me(t);
            act(t);
        }

        void GotChatImage(string path)
        {
            // The same order as SendChatText: keep the handler, close the question, echo the
            // picture, then run the handler.
            var act = onChatImage;
            if (act == null) return;
            Answered();
            MeImage(path);
            act(path);
        }

        void PickChatImage()
        {
            // The filter is built from ImageExts, so ".png" and ".jpg" give
            // "Pictures|*.png;*.jpg".
            var d = new Microsoft.Win32.OpenFileDialog { Title = L("Upload a picture", "Sube una imagen", "อัปโหลดรูป"),
                Filter = "Pictures|" + string.Join(";", ImageExts.Select(x => "*" + x)) };
            // ShowDialog returns bool?, so only an explicit true (a file was chosen) passes the
            // picture on.
            if (d.ShowDialog(this) == true) GotChatImage(d.FileName);
        }

        void PasteChatImage() { string f = PasteToFile(); if (f != null) GotChatImage(f); }

        // The first dropped file, when it is a picture.
        string DroppedImage(DragEventArgs e)
        {
            // Only the first dropped file is checked. Its extension is lower-cased before the
            // lookup, so "LOGO.PNG" matches when ImageExts holds ".png".
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            return files != null && files.Length > 0 && ImageExts.Contains(Path.GetExtension(files[0]).ToLowerInvariant()) ? files[0] : null;
        }

        // ------- the desk order: garment, program, then DeskAskMockup (MainWindow.DeskOrder.cs)

        // A new order: every answer is forgotten and the chat starts over.
        void DeskStart()
        {
            // Every desk-order field goes back to its default before the chat redraws: program
            // "corel", parts "all", layer and vector "none", and the rest empty. Nothing from the
            // last order carries into the next. Answered then drops any pending handlers.
            dkSteps.Clear(); dkLogos.Clear(); dkDetails.Clear();
            dkGarment = dkMode = dkTeam = dkClient = dkMockup = dkPendingLogo = "";
            dkApp = "corel"; dkParts = "all"; dkLayer = dkVector = "none";
            chatList.Children.Clear(); chatBubbles.Clear();
            Answered();
            DeskWelcome();
        }

        void DeskWelcome()
        {
            Step(DeskWelcome);
            Bot(L("Hi boss! 👋 Welcome to the desk. What are we making today?",
                  "¡Hola jefe! 👋 Bienvenido al mostrador. ¿Qué hacemos hoy?",
                  "สวัสดีค่ะบอส! 👋 ยินดีต้อนรับค่ะ วันนี้จะทำอะไรดีคะ?"));
            var c = new List<object>();
            foreach (var g in DeskGarments)
            {
                string key = g[0];
                // DeskGarments rows are read by index: [0] is the key, [1]/[4]/[6] the name and
                // [2]/[5]/[7] the second line for L's three language slots, and [3] the ring
                // colour. The label joins the name and second line with a newline.
                c.Add(L(g[1], g[4], g[6]) + "\n" + L(g[2], g[5], g[7]));
                // BALL and OTHER open a follow-up question; any other key becomes dkGarment
                // directly.
                c.Add((Action)(() => { if (key == "BALL") DeskAskBall(); else if (key == "OTHER") DeskAskOther(); else { dkGarment = key; DeskAskApp(); } }));
            }
            // Choices must run first, because the loop after it reads chatChoices, whose buttons
            // come in DeskGarments order.
            Choices(c.ToArray());
            // each garment keeps its own colour on the button's ring
            for (int i = 0; i < DeskGarments.Length; i++) ((Button)chatChoices.Children[i]).BorderBrush = Theme.B(Theme.Hex(DeskGarments[i][3]));
            // Ask(null, null) makes this a button-only question: typed lines and pictures are
            // ignored.
            Ask(null, null);
        }

        void DeskAskBall()
        {
            Step(DeskAskBall);
            Bot(L("Basketball 🏀 Which part, boss?", "Básquet 🏀 ¿Qué parte, jefe?", "บาสเกตบอล 🏀 ส่วนไหนคะบอส?"));
            var c = new List<object>();
            // DeskBallParts rows: [0]/[2]/[3] are the label for L's three slots, and [1] is the
            // garment name stored in dkGarment.
            foreach (var p in DeskBallParts) { string name = p[1]; c.Add(L(p[0], p[2], p[3])); c.Add((Action)(() => { dkGarment = name; DeskAskApp(); })); }
            Choices(c.ToArray());
            Ask(null, null);
        }

        void DeskAskOther()
        {
            Step(DeskAskOther);
            Bot(L("What garment is it, boss? ✏️ (type it)", "¿Qué prenda es, jefe? ✏️ (escríbela)", "เป็นเสื้อผ้าแบบไหนคะบอส? ✏️ (พิมพ์มาได้เลย)"));
            // The typed line, already trimmed by SendChatText, becomes the garment name as it
            // stands.
            Ask(t => { dkGarment = t; DeskAskApp(); });
        }

        void DeskAskApp()
        {
            Step(DeskAskApp);
            Bot(L("Which program do we design it in? 🖥", "¿En qué programa lo diseñamos? 🖥", "จะออกแบบในโปรแกรมไหนคะ? 🖥"));
            Choices("🟩 CorelDRAW (.cdr)", (Action)(() => { dkApp = "corel"; DeskAskMockup(); }),
                    "🟦 Photoshop (.psd)", (Action)(() => { dkApp = "photoshop"; DeskAskMockup(); }),
                    "🟧 Illustrator (.ai)", (Action)(() => { dkApp = "illustrator"; DeskAskMockup(); }));
            Ask(null, null);
        }

        // ------- the account, inside the chat

        // Sign in right here (DeskSend asks for it). Back at the order summary, the order goes
        // out as soon as the sign-in works.
        void DeskAskLogin()
        {
            Bot(L("Please sign in with your Design Grabber account first, boss 🔑 Designing uses its credits.",
                  "Primero inicia sesión con tu cuenta de Design Grabber, jefe 🔑 El diseño usa sus créditos.",
                  "กรุณาเข้าสู่ระบบด้วยบัญชี Design Grabber ก่อนนะคะบอส 🔑 การออกแบบใช้เครดิตของบัญชี"));
            var card = new StackPanel { Margin = new Thickness(42, 0, 0, 8), Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
            var email = new TextBox { Text = Account.Email ?? "", Margin = new Thickness(0, 2, 0, 6) };
            var pass = new PasswordBox { Margin = new Thickness(0, 2, 0, 8) };
            var go = Btn("🔑 " + L("Sign in", "Entrar", "เข้าสู่ระบบ"), true);
            go.Margin = new Thickness(0); go.HorizontalAlignment = HorizontalAlignment.Left;
            card.Children.Add(new TextBlock { Text = "E-mail", FontSize = 11, Foreground = Theme.B(Ui.Dim) });
            card.Children.Add(email);
            card.Children.Add(new TextBlock { Text = L("Password", "Contraseña", "รหัสผ่าน"), FontSize = 11, Foreground = Theme.B(Ui.Dim) });
            card.Children.Add(pass);
            card.Children.Add(go);
            go.Click += (s, e) =>
            {
                string em = email.Text.Trim(), pw = pass.Password;
                // An empty email or password does nothing and leaves the card enabled for another
                // try.
                if (em.Length == 0 || pw.Length == 0) return;
                // The card is disabled while the request runs, so the button cannot send twice.
                // SignIn runs on the thread pool, and its answer is handled back on the UI thread:
                // null means success, any other value is the error shown to the user.
                card.IsEnabled = false;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    string err = Account.SignIn(em, pw);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // On failure the card is enabled again so the user can retry.
                        if (err != null) { card.IsEnabled = true; Bot(L("Sorry, I could not sign you in: ", "Lo siento, no pude iniciar tu sesión: ", "ขอโทษค่ะ เข้าสู่ระบบไม่สำเร็จ: ") + err); return; }
                        ShowAccount();
                        SyncAccountOnUi();
                        Bot(L("Signed in ✅ ", "Sesión iniciada ✅ ", "เข้าสู่ระบบแล้ว ✅ ") + Account.Email);
                        // The delegate comparison matches only when the last recorded step's Ask
                        // is DeskSummary. With no steps, or at any other step, the user is simply
                        // left signed in.
                        if (dkSteps.Count > 0 && dkSteps[dkSteps.Count - 1].Ask == (Action)DeskSummary) DeskSend();
                    }));
                });
            };
            chatList.Children.Add(card);
            Ask(null, null);
        }

        // The account line under DESK ORDER: signed in it opens the account (Settings), signed
        // out it signs in here.
        void DeskAccountClick() { if (Account.SignedIn) ShowSettings(); else DeskAskLogin(); }

        // Ask the server for the balance again (a design just spent some); a token it no longer
        // takes signs out.
        void DeskSyncAccount()
        {
            // The line is redrawn at once from what is already known, then again after the server
            // answers.
            ShowAccount();
            if (!Account.SignedIn) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Sync blocks on the server, so it runs off the UI thread. Its false result is
                // acted on only after returning to the UI thread, where SignOut and the redraw are
                // safe to touch the window.
                bool alive = Account.Sync();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!alive) { Account.SignOut(); AddLog("The account session ended - sign in again under Settings."); }
                    ShowAccount();
                    Refresh();
                }));
            });
        }

        void ShowAccount()
        {
            if (accountLine == null) return;
            // A negative Credits hides the amount, so only the email shows. N0 groups thousands,
            // so 12345 shows as "12,345 CR" in an English culture.
            accountLine.Text = Account.SignedIn
                ? "👤 " + Account.Email + (Account.Credits >= 0 ? "  ·  " + Account.Credits.ToString("N0") + " CR" : "")
                : L("🔑 Not signed in - click to sign in", "🔑 Sin sesión - clic para entrar", "🔑 ยังไม่ได้เข้าสู่ระบบ - คลิกเพื่อเข้าสู่ระบบ");
        }
    }
}
