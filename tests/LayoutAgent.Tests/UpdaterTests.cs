/*
 * Tests the update check and the update-apply run against a feed served over HTTP on a loopback
 * port inside the test process. The constructor starts an HttpListener on a free port and a
 * background thread that answers each request from the files dictionary, records every requested
 * path in asked, and returns 404 for any path not served. It then writes that listener's
 * latest.json address into the updateUrl registry value. Tests fill in the served bodies with
 * Serve and Manifest before calling Updater.Fetch or Updater.ApplyUpdate, and Dispose closes the
 * listener and removes updateUrl.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>The update feed (Help > Check for updates, the background check) and the
    /// --apply-update run, against a feed the test serves on 127.0.0.1 (the setting updateUrl).</summary>
    public class UpdaterTests : IDisposable
    {
        const string AgentKey = @"Software\RushLayoutDesk\Agent";
        readonly HttpListener http = new HttpListener();
        /// <summary>
        /// Both collections are touched by the serving thread and by the test thread, so every
        /// access goes through lock (files).
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();   // path -> body
        readonly List<string> asked = new List<string>();
        readonly string root;

        public UpdaterTests()
        {
            int port = FreePort();
            root = "http://127.0.0.1:" + port + "/";
            http.Prefixes.Add(root);
            http.Start();
            new Thread(() =>
            {
                try
                {
                    while (http.IsListening)
                    {
                        // GetContext blocks until a request arrives; once Dispose closes the
                        // listener it throws, and the empty catch lets the thread end.
                        var c = http.GetContext();
                        byte[] body;
                        lock (files) { asked.Add(c.Request.Url.AbsolutePath); files.TryGetValue(c.Request.Url.AbsolutePath, out body); }
                        // A path with no served body answers 404, while asked still records the
                        // request.
                        if (body == null) c.Response.StatusCode = 404; else c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            // Each test starts pointed at its own listener's latest.json, which answers 404 until
            // Manifest or Serve fills it.
            SetFeed(root + "latest.json");
        }

        public void Dispose()
        {
            http.Close();
            // DeleteValue with false does not throw when the value is already gone, for example
            // after a test that changed nothing.
            using (var k = Registry.CurrentUser.CreateSubKey(AgentKey)) k.DeleteValue("updateUrl", false);
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused loopback port; stopping the listener at
        /// once frees that number for the HttpListener, or leaves an address with nothing
        /// listening, as the unreachable-feed test needs.
        /// </summary>
        static int FreePort() { var p = new TcpListener(IPAddress.Loopback, 0); p.Start(); int n = ((IPEndPoint)p.LocalEndpoint).Port; p.Stop(); return n; }
        static void SetFeed(string url) { using (var k = Registry.CurrentUser.CreateSubKey(AgentKey)) k.SetValue("updateUrl", url); }
        void Serve(string path, byte[] body) { lock (files) files[path] = body; }
        /// <summary>
        /// The notes value holds escaped quotes and a non-ASCII character sent as UTF-8, so Fetch
        /// must decode both the JSON escapes and the encoding to match the expected text.
        /// </summary>
        void Manifest(string version) { Serve("/latest.json", Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"" + root + "setup.exe\",\"notes\":\"Faster \\\"fix\\\" ✨\"}")); }

        [Fact]
        public void OnlyANewerVersionIsAnUpdate()
        {
            Manifest("2.0.10");                      // newer by number, older as text
            var got = Updater.Fetch();
            Assert.Equal("2.0.10", got.Version);
            Assert.Equal(root + "setup.exe", got.Url);
            Assert.Equal("Faster \"fix\" ✨", got.Notes);
            Assert.Same(got, Updater.Latest);       // the header's update button opens it
            // The test expects both a same-or-older 2.0.3 and 1.9.9 to give null.
            foreach (var v in new[] { "2.0.3", "1.9.9" }) { Manifest(v); Assert.Null(Updater.Fetch()); }
        }

        [Fact]
        public void AFeedThatCannotBeReadThrowsWithAMessage()
        {
            Serve("/latest.json", Encoding.UTF8.GetBytes("<html>not here</html>"));
            // A body that is not JSON must fail with a message naming it as not an update feed; an
            // address with nothing listening must fail with some non-empty message.
            Assert.Contains("not an update feed", Assert.ThrowsAny<Exception>(() => Updater.Fetch()).Message);
            SetFeed("http://127.0.0.1:" + FreePort() + "/latest.json");
            Assert.NotEmpty(Assert.ThrowsAny<Exception>(() => Updater.Fetch()).Message);
        }

        [Fact]
        public void ApplyRunsTheNewInstallerSilentlyAndGivesItsExitCode()
        {
            // The installer: a tiny program that notes its arguments and exits with 3.
            string dir = TestHome.NewDir("setup"), exe = Path.Combine(dir, "setup.exe"), said = Path.Combine(dir, "args.txt");
            // Compiles a small executable at run time that writes its arguments to args.txt and
            // exits with 3, so the exit code and arguments can be checked after ApplyUpdate runs
            // it.
            var built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static int Main(string[] a) { System.IO.File.WriteAllText(@\"" + said + "\", string.Join(\" \", a)); return 3; } }");
            Assert.False(built.Errors.HasErrors);
            Serve("/setup.exe", File.ReadAllBytes(exe));

            Manifest("2.0.3");
            Assert.Equal(0, Updater.ApplyUpdate());          // nothing newer: nothing downloaded
            // asked shows the installer was never requested when the feed offers nothing newer.
            Assert.DoesNotContain("/setup.exe", asked);
            Manifest("2.1.0");
            // ApplyUpdate returns the installer's own exit code, and the recorded arguments must
            // include /VERYSILENT.
            Assert.Equal(3, Updater.ApplyUpdate());
            Assert.Contains("/VERYSILENT", File.ReadAllText(said));
        }
    }
}
