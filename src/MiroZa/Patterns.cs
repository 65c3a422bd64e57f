/*
 * Fills the pattern folder with the template pack when that folder has no usable files.
 * FolderReady looks for .cdr, .psd or .ai files at the top level of Agent.PatternDir. Ensure
 * returns at once when it finds some; otherwise it starts a background thread that downloads the
 * zip to a temp file, reports progress in steps of 10 percent, and extracts each entry into the
 * folder. Any entry that would land outside the folder is skipped. Errors are reported through
 * say, never thrown, and the temp zip is deleted whatever the outcome.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace MiroZa
{
    /// <summary>
    /// When PatternDir has nothing usable in it, download the pattern pack once,
    /// unpack it there, and say "Patterns ready".
    /// </summary>
    internal static class Patterns
    {
        /// <summary>The pattern pack's address: the registry value patternsUrl under the Agent's key, else the real one.</summary>
        static string Url { get { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\RushLayoutDesk\Agent")) return (k == null ? null : k.GetValue("patternsUrl") as string) ?? "https://downloads.example/downloads/autolayout/PATTERN.zip"; } }

        /// <summary>True when PatternDir holds something the scan will actually use - not just an empty folder.</summary>
        public static bool FolderReady()
        {
            try
            {
                string dir = Agent.PatternDir;
                if (!Directory.Exists(dir)) return false;
                // GetFiles with only a pattern searches the top directory, so templates that sit
                // only in subfolders do not make the folder count as ready.
                return Directory.GetFiles(dir, "*.cdr").Length > 0
                    || Directory.GetFiles(dir, "*.psd").Length > 0
                    || Directory.GetFiles(dir, "*.ai").Length > 0;
            }
            catch { return true; } // unreadable: leave it alone rather than clobber files
        }

        /// <summary>Download + unpack in a background thread; say what is happening. No-op when the folder is fine.</summary>
        public static void Ensure(System.Action<string> say)
        {
            // When the folder is ready, no thread is started and say is never called.
            if (FolderReady()) return;
            new Thread(delegate ()
            {
                // A fixed temp file name is used, so each attempt overwrites the zip left by the
                // one before.
                string zip = Path.Combine(Path.GetTempPath(), "autolayout-patterns.zip");
                try
                {
                    // The |= adds TLS 1.2 to the protocols already allowed instead of replacing
                    // them, and a failure here is ignored.
                    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                    catch { }
                    string dir = Agent.PatternDir;
                    Directory.CreateDirectory(dir);
                    say("Pattern folder is empty - getting the templates for you (one time, about 225 MB)…");

                    // DownloadFileAsync returns at once, so this thread blocks on the event until
                    // the completion handler sets it. The error is carried out through fail so it
                    // can be rethrown here and caught below.
                    var finished = new ManualResetEvent(false);
                    Exception fail = null;
                    // Starting at -10 lets the first progress event at 0% through (0 >= -10 + 10);
                    // after that, a message appears only once progress reaches the last shown
                    // value plus 10.
                    int lastShown = -10;
                    using (var wc = new WebClient())
                    {
                        wc.DownloadProgressChanged += delegate (object s, DownloadProgressChangedEventArgs e)
                        {
                            if (e.ProgressPercentage >= lastShown + 10)
                            {
                                lastShown = e.ProgressPercentage;
                                say("Downloading templates… " + e.ProgressPercentage + "%");
                            }
                        };
                        wc.DownloadFileCompleted += delegate (object s, AsyncCompletedEventArgs e)
                        {
                            fail = e.Error; finished.Set();
                        };
                        wc.DownloadFileAsync(new Uri(Url), zip);
                        finished.WaitOne();
                    }
                    if (fail != null) throw fail;

                    say("Extracting templates…");
                    // The trailing separator makes the StartsWith check exact, so a sibling folder
                    // such as "Patterns2" does not pass as being inside "Patterns".
                    string root = Path.GetFullPath(dir);
                    if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        root += Path.DirectorySeparatorChar;
                    using (var archive = ZipFile.OpenRead(zip))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // An entry with an empty Name is a directory entry; folders are
                            // created below from each file's own path instead.
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                            // An entry whose resolved path leaves the folder, for example through
                            // "../", is skipped silently instead of being written.
                            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Passing true overwrites files that are already there, so running
                            // this again replaces older copies.
                            entry.ExtractToFile(target, true);
                        }
                    }
                    say("Patterns ready ✅  (" + dir + ")");
                }
                catch (Exception ex)
                {
                    // No retry is scheduled: another attempt happens only the next time Ensure is
                    // called.
                    say("Could not get the patterns automatically (" + ex.Message + "). Put them in " + Agent.PatternDir + " by hand, or restart to try again.");
                }
                finally
                {
                    // The zip is deleted in finally, so it is removed after success, failure or a
                    // failed extraction; an error while deleting is ignored.
                    try { File.Delete(zip); } catch { }
                }
            }) { IsBackground = true, Name = "patterns" }.Start();
        }
    }
}
