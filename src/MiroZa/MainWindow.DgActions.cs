/*
 * Drives the picture action panel. The input picture comes from the clipboard, an existing file or
 * the picker. RunDgTool checks sign-in, the prompt and the user's confirmation before handing the
 * job to DgTools.Run on a thread-pool thread. Progress lines and the final outcome are sent back
 * to the UI thread with Dispatcher.BeginInvoke. There the buttons are re-enabled, the wait display
 * is cleared, and either the error is reported or the result is shown with its layer stack.
 * dgInFile and dgOutFile hold the paths behind the input and result previews.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MiroZa
{
    // The Design Grabber action tools: pick or paste a picture into the input box,
    // run a tool on it, and the result appears in the output box.
    internal partial class MainWindow : Window
    {
        // Paste a picture (or the first copied file) into the input box.
        private void PasteDgInput()
        {
            // Clipboard access and file writing can throw, so any failure is logged instead of
            // escaping the handler.
            try
            {
                // A copied file takes priority over image data, and only the first of several
                // copied files is used. If that file yields no image, SetDgInput leaves the empty
                // placeholder showing.
                if (Clipboard.ContainsFileDropList())
                {
                    StringCollection files = Clipboard.GetFileDropList();
                    if (files.Count > 0)
                    {
                        SetDgInput(files[0]);
                        return;
                    }
                }
                if (!Clipboard.ContainsImage())
                {
                    AddLog(T("Nothing to paste - copy a picture first."));
                    return;
                }
                BitmapSource image = Clipboard.GetImage();
                // A pasted bitmap is written as a PNG under desk-uploads so the tool has a real
                // file to send. The name carries month, day, hour, minute and second.
                string dir = Path.Combine(Agent.Root, "desk-uploads");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "paste-" + DateTime.Now.ToString("MMdd-HHmmss") + ".png");
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (FileStream stream = File.Create(file))
                {
                    encoder.Save(stream);
                }
                SetDgInput(file);
            }
            catch (Exception ex)
            {
                AddLog(T("Could not paste: ") + ex.Message);
            }
        }

        /// <summary>
        /// Records the input path and shows its preview through LoadChatImage with 700; results use
        /// 900. The placeholder is visible whenever that call returns null.
        /// </summary>
        private void SetDgInput(string file)
        {
            dgInFile = file;
            dgIn.Source = LoadChatImage(file, 700);
            dgInEmpty.Visibility = dgIn.Source == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetDgResult(string file)
        {
            dgOutFile = file;
            dgOut.Source = LoadChatImage(file, 900);
            dgOutEmpty.Visibility = dgOut.Source == null ? Visibility.Visible : Visibility.Collapsed;
        }

        // Run one action tool on the input picture (or on the given source file).
        // The Designer must be signed in: every tool except change-color spends account credit.
        private void RunDgTool(DgTools.Tool tool, string source = null)
        {
            // change-color is allowed without sign-in because it never reaches DgTools.Run; it
            // branches to ChangeColor once an input picture exists.
            if (!CorelAiLayout.Account.SignedIn && tool.Id != "change-color")
            {
                Note(tool.Label, T("Sign in with your Design Grabber account first (SETTINGS)."), false);
                return;
            }
            // Without an explicit source the current input is used, and a missing or deleted input
            // opens the picker first.
            if (source == null)
            {
                if (dgInFile.Length == 0 || !File.Exists(dgInFile))
                {
                    PickDgInput();
                    // If the picker is cancelled, there is still no picture and nothing runs.
                    if (!File.Exists(dgInFile)) return;
                }
                source = dgInFile;
            }
            if (tool.Id == "change-color")
            {
                ChangeColor();
                return;
            }

            // CUSTOM PROMPT sends exactly what you type.
            string prompt = tool.Custom ? (dgPrompt == null ? "" : dgPrompt.Text.Trim()) : tool.Prompt;
            // The text is trimmed, so a prompt of only spaces counts as empty and is refused; a
            // missing prompt box also gives an empty prompt.
            if (tool.Custom && prompt.Length == 0)
            {
                Note(tool.Label, T("Type what the AI should do in YOUR OWN PROMPT first."), false);
                return;
            }
            // Nothing is sent unless the user accepts the dialog, which shows the tool note, the
            // file name and the cost.
            if (!Confirm(tool.Label,
                         T(tool.Note) + "\n\n" + T("Picture:") + "  " + Path.GetFileName(source) + "\n" + T("Cost:") + "  " + tool.Cost,
                         T("Run it"), T("Cancel"), CorelAiLayout.Theme.Hex("#FFD60A")))
                return;

            // Buttons stay disabled while this run is active, so a second tool cannot start over
            // it. They are re-enabled in the final UI callback on both the success and the error
            // path.
            foreach (var b in dgButtons) b.IsEnabled = false;
            DgWait(true, tool.Label + "…");
            dgStatus.Text = "⏳ " + tool.Label + "…";
            Agent.Log(tool.Label + ": " + Path.GetFileName(source) + "  (" + tool.Cost + ")");
            Sfx.Start();

            // The network run happens on a pool thread so the window stays responsive. From here
            // on, controls are touched only through Dispatcher.BeginInvoke.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string outFile = null;
                string error = null;
                try
                {
                    // Each progress line is logged on the worker thread and queued for the UI.
                    // BeginInvoke does not wait, so polling carries on while the status text
                    // catches up.
                    outFile = DgTools.Run(tool, source, prompt, line =>
                    {
                        Agent.Log(line);
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            dgStatus.Text = "⏳ " + line;
                            DgWait(true, line);
                        }));
                    });
                }
                catch (Exception ex)
                {
                    // Only the message is kept; it is shown, logged and passed to FailedRun on the
                    // UI thread.
                    error = ex.Message;
                }

                // This is queued after every progress update of this run, so a late progress line
                // does not replace the final status.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var b in dgButtons) b.IsEnabled = true;
                    DgWait(false, "");
                    if (error != null)
                    {
                        dgStatus.Text = "✖ " + error;
                        Agent.Log(tool.Label + ": " + error);
                        Sfx.Alert();
                        FailedRun(tool.Label, error);
                        return;
                    }
                    dgStatus.Text = "✓ " + Path.GetFileName(outFile);
                    SetDgResult(outFile);

                    // The files the run produced: the tool's result plus any extra layers.
                    List<string> layers;
                    // The list is copied under the same lock that DgTools.Run uses when filling
                    // it. The layer stack therefore gets a stable snapshot even if a later run
                    // replaces the list.
                    lock (DgTools.LastFiles)
                    {
                        layers = new List<string>(DgTools.LastFiles);
                    }
                    ShowLayerStack(layers);
                    Sfx.Done();
                    Refresh();
                }));
            });
        }
    }
}
