using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>The pattern an order is designed on, and the pattern pack an empty folder gets.</summary>
    public class PatternTests
    {
        /// <summary>
        /// The agent's registry key: the default pattern and patternsUrl live here and are put back
        /// afterwards.
        /// </summary>
        const string AgentKey = @"Software\RushLayoutDesk\Agent";

        [Fact]
        public void TheGarmentPicksItsPatternElseTheDefault()
        {
            string dir = TestHome.NewDir("garments"), oldDir = Agent.PatternDir;
            string oldDefault;
            // Kept so the user's own default pattern is restored in finally.
            using (var k = Registry.CurrentUser.CreateSubKey(AgentKey)) oldDefault = k.GetValue("pattern") as string;
            foreach (var f in new[] { "polo.cdr", "tshirt.cdr", "default.cdr" }) File.WriteAllText(Path.Combine(dir, f), "pattern");
            try
            {
                Agent.PatternDir = dir;
                Agent.SetPattern(Path.Combine(dir, "default.cdr"));
                Func<string, string> pick = garment => (string)Priv.Call(typeof(Agent), "PatternFor",
                    new Job { Order = new Dictionary<string, object> { { "garment", garment }, { "app", "corel" } } }, false);
                // "Polo" finds polo.cdr; "Kimono" has no file, so the default is used.
                Assert.Equal(Path.Combine(dir, "polo.cdr"), pick("Polo"));
                Assert.Equal(Path.Combine(dir, "default.cdr"), pick("Kimono"));
            }
            finally
            {
                Agent.PatternDir = oldDir;
                using (var k = Registry.CurrentUser.CreateSubKey(AgentKey))
                    if (oldDefault == null) k.DeleteValue("pattern", false); else k.SetValue("pattern", oldDefault);
            }
        }

        [Fact]
        public void AnEmptyPatternFolderGetsThePackAndAFullOneIsLeftAlone()
        {
            // Every start of the agent tries the real address for the tests' empty folder; those
            // tries share the download's temp file, so they end first.
            string log = Path.Combine(Agent.Root, "agent.log");
            TestHome.WaitFor(() =>
            {
                var l = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                return l.Count(s => s.Contains("Pattern folder is empty")) == l.Count(s => s.Contains("Patterns ready") || s.Contains("Could not get the patterns"));
            });
            // A unique name, so a file left by an earlier run cannot pass the check that the "../"
            // entry was not written outside the folder.
            string escaped = "escaped-" + Guid.NewGuid().ToString("N") + ".cdr";
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable once the archive has written its directory
            // on dispose.
            using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var name in new[] { "polo.cdr", "kids/tshirt.cdr", "../" + escaped })
                    using (var w = new StreamWriter(a.CreateEntry(name).Open())) w.Write("pattern " + name);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 gets a free port from the system; it is released for HttpListener to take.
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            int asked = 0;
            new Thread(() =>
            {
                try
                {
                    while (http.IsListening)
                    {
                        // GetContext throws once http is stopped, which ends the thread through
                        // the empty catch.
                        var c = http.GetContext();
                        Interlocked.Increment(ref asked);
                        c.Response.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();

            string dir = TestHome.NewDir("pack"), oldDir = Agent.PatternDir;
            var said = new List<string>();
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(AgentKey)) k.SetValue("patternsUrl", "http://127.0.0.1:" + port + "/PATTERN.zip");
                Agent.PatternDir = dir;
                Patterns.Ensure(s => { lock (said) said.Add(s); });
                // Waits for either end message, so a failed download shows in the assert below
                // instead of a timeout.
                TestHome.WaitFor(() => { lock (said) return said.Any(s => s.StartsWith("Patterns ready") || s.StartsWith("Could not")); });
                Assert.Contains(said, s => s.StartsWith("Patterns ready"));
                Assert.Equal("pattern polo.cdr", File.ReadAllText(Path.Combine(dir, "polo.cdr")));
                Assert.True(File.Exists(Path.Combine(dir, "kids", "tshirt.cdr")));
                // The "../" entry must not land beside the pattern folder.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), escaped)));

                said.Clear();
                Patterns.Ensure(s => { lock (said) said.Add(s); });   // the folder holds a pattern now
                // Gives any wrongful download time to show; asked staying 1 proves no second
                // request was made.
                Thread.Sleep(300);
                Assert.Empty(said);
                Assert.Equal(1, asked);
            }
            finally
            {
                http.Stop();
                Agent.PatternDir = oldDir;
                // Removed so later agent starts go back to their own address.
                using (var k = Registry.CurrentUser.CreateSubKey(AgentKey)) k.DeleteValue("patternsUrl", false);
            }
        }
    }
}
