/*
 * Runs the layout engine executable built beside the tests, the way the designer does, by calling
 * Designer's RunEngine with a command line and a callback for its messages. One test cuts a
 * two-colour mockup into front and back panels, checks the files, texts and layers written, then
 * upscales the panels. The other test checks the errors for a missing sign-in and a missing
 * mockup. Both save the static Account.Token first and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CorelAiLayout;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>The layout engine as the designer runs it (Designer.RunEngine), here the stand-in
    /// of stubs/engine that the test build puts beside the tests.</summary>
    public class EngineTests
    {
        /// <summary>
        /// Points the engine setting at layout-engine.exe in the test assembly's folder, then
        /// returns the engine's events as a list. RunEngine's third argument is passed as null.
        /// </summary>
        static List<object> Run(List<string> args, Action<string> say)
        {
            Settings.Set("engine", Path.Combine(Path.GetDirectoryName(typeof(EngineTests).Assembly.Location), "layout-engine.exe"));
            return (List<object>)Priv.Call(typeof(Designer), "RunEngine", args, say, null);
        }

        /// <summary>
        /// Builds the fixed argument list for a rect-layout jersey run, and callers append further
        /// flags.
        /// </summary>
        static List<string> RunArgs(string mockup, string outDir, string shapes)
        {
            return new List<string> { "run", "--mockup", mockup, "--out", outDir, "--env", @"D:\DESIGN-GRABBER\designgrabber\.env", "--garment", "jersey",
                "--layout", "rect", "--shapes", shapes, "--no-verify", "--no-claude" };
        }

        [Fact]
        public void RunCutsTheMockupIntoThePiecesAndThePanelsAreUpscaled()
        {
            string before = Account.Token;
            Account.Token = "signed-in";   // no account stand-in in this branch yet
            try
            {
                var j = new Job { Dir = TestHome.NewDir("engine") };
                string mockup = Path.Combine(j.Dir, "mockup.png"), shapes = Path.Combine(j.Dir, "shapes.json");
                // The mockup is 200 by 120, with its left 100 columns navy and the rest white.
                using (var b = new Bitmap(200, 120))
                {
                    using (var g = Graphics.FromImage(b)) { g.Clear(Color.White); g.FillRectangle(Brushes.Navy, 0, 0, 100, 120); }
                    b.Save(mockup, ImageFormat.Png);
                }
                // Front and back are each 90 by 120.
                File.WriteAllText(shapes, "{\"front\":{\"w\":90,\"h\":120},\"back\":{\"w\":90,\"h\":120}}");
                var said = new List<string>();
                var args = RunArgs(mockup, j.LayoutDir, shapes);
                // The asserts below show the notes turning into back texts for name and number and
                // front art for the team name.
                args.AddRange(new[] { "--layered", "--notes", "Team name: EAGLES; Player name: CRUZ; Number: 7" });
                var events = Run(args, said.Add);

                Assert.Contains("Designing the front & back", said);
                // The last result event holds a files map from piece to path, which is copied into
                // the job.
                foreach (var kv in Json.Obj(Json.Get(Engine.LastEvent(events, "result"), "files"))) j.Files[kv.Key] = (string)kv.Value;
                using (var front = new Bitmap(j.Files["front"]))
                {
                    // The front is cut at the shape's 90 by 120, and its centre (45,60) falls in
                    // the navy half.
                    Assert.Equal(new Size(90, 120), front.Size);
                    Assert.Equal(Color.Navy.ToArgb(), front.GetPixel(45, 60).ToArgb());   // the mockup's left half
                }
                var texts = Json.Parse(File.ReadAllText(Path.Combine(j.LayoutDir, "texts.json")));
                Assert.Equal(new[] { "name:CRUZ", "number:7" }, Json.Arr(Json.Get(texts, "back")).Cast<object>().Select(t => Json.Str(t, "kind") + ":" + Json.Str(t, "text")));
                var art = Json.Arr(Json.Get(Json.Get(Json.Parse(File.ReadAllText(Path.Combine(j.LayoutDir, "layers.json"))), "front"), "art"));
                Assert.Equal("team name text", Json.Str(art[0], "name"));
                // A finished run leaves no unfinished.txt behind.
                Assert.False(File.Exists(Path.Combine(j.LayoutDir, "unfinished.txt")));

                var map = new Dictionary<string, Piece> { { "front", new Piece() }, { "back", new Piece() } };
                // UpscalePanels replaces each mapped piece's file with a doubled one: back goes
                // from 90 by 120 to 180 by 240. BaseFile still maps the new file to back.png in
                // the layout folder.
                Priv.Call(new Designer(), "UpscalePanels", j, map);
                using (var big = new Bitmap(j.Files["back"])) Assert.Equal(new Size(180, 240), big.Size);
                Assert.Equal(Path.Combine(j.LayoutDir, "back.png"), Engine.BaseFile(j.Files["back"]));
            }
            finally { Account.Token = before; }
        }

        [Fact]
        public void RunEngineStopsOnTheEnginesErrorAndWithoutSignIn()
        {
            string before = Account.Token;
            try
            {
                string dir = TestHome.NewDir("engine-error");
                var args = RunArgs(Path.Combine(dir, "missing.png"), dir, Path.Combine(dir, "shapes.json"));
                // An empty token is enough to fail with Not signed in. With a token the run
                // reaches the engine, and the engine's error names the missing mockup.
                Account.Token = "";
                Assert.Contains("Not signed in", Assert.ThrowsAny<Exception>(() => Run(args, null)).Message);
                Account.Token = "signed-in";
                Assert.Contains("missing.png", Assert.ThrowsAny<Exception>(() => Run(args, null)).Message);
            }
            finally { Account.Token = before; }
        }
    }
}
