using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using CorelAiLayout;
using Microsoft.Win32;
using StandIns;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>Orders designed in CorelDRAW as the agent runs them (Agent.NewDeskJob -> QueueBuild ->
    /// Designer.Build): the CorelDRAW stand-in of stubs/corel in the designer's CorelHost, the layout
    /// engine stand-in, patterns made through the CorelDRAW stand-in in the pattern folder.</summary>
    public class DesignJobTests
    {
        const string Token = "4343:corel-stand-in";
        static TelegramStandIn tg;
        /// <summary>
        /// The instance the designer is given; Pattern and Reopen make their own instances to write
        /// and read files.
        /// </summary>
        static readonly CorelStandIn corel = new CorelStandIn();
        /// <summary>
        /// Chat ids start at a random multiple of 100 above 7000000, and each test takes the next
        /// one, so no two tests or runs share an owner chat.
        /// </summary>
        static long nextChat = 7000000 + new Random().Next(100000) * 100;
        readonly long owner;

        // Every test: the agent started with a Telegram owner linked, signed in, the engine stand-in
        // as the engine and the CorelDRAW stand-in as the running CorelDRAW.
        public DesignJobTests()
        {
            if (tg == null) tg = new TelegramStandIn(Token);
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\RushLayoutDesk\\Agent")) k.SetValue("tgApi", tg.Url);
            if (Agent.TelegramToken != Token) Agent.TelegramToken = Token;
            // Counting polls before the restart and waiting for a higher count shows the new agent
            // is polling before the owner message is sent.
            int polls = tg.Polls;
            TestHome.Restart();
            TestHome.WaitFor(() => tg.Polls > polls);
            owner = ++nextChat;
            // Only messages after the first n count, so an older reply to this chat cannot end the
            // wait.
            int n = tg.Sent(owner).Count;
            // Sends /owner with the agent's current pair code from the new chat; the wait ends on
            // the agent's owner confirmation.
            tg.Text(owner, "Olivia", "/owner " + Agent.TelegramPairCode);
            TestHome.WaitFor(() => tg.Sent(owner).Skip(n).Any(s => s.Text.Contains("You are now the owner")));
            UseStandIns();
        }

        /// <summary>Signed in, the engine stand-in as the engine, the CorelDRAW stand-in as the started agent's CorelDRAW.</summary>
        internal static void UseStandIns()
        {
            TestHome.SignIn();
            // The engine executable sits in the same folder as the test assembly.
            Settings.Set("engine", Path.Combine(Path.GetDirectoryName(typeof(DesignJobTests).Assembly.Location), "layout-engine.exe"));
            var host = Priv.Field(Priv.Field(typeof(Agent), "design"), "corel");
            host.GetType().GetField("app", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, corel);
        }

        /// <summary>
        /// A random suffix gives each test its own garment and thus its own pattern file.
        /// </summary>
        internal static string Garment() { return "jersey " + Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>A pattern named after its garment in the pattern folder, made through the stand-in: boxes of name, left, top, width, height (inches).</summary>
        internal static string Pattern(string garment, params (string Name, double L, double T, double W, double H)[] boxes)
        {
            var d = new CorelStandIn().CreateDocument();
            // CreateRectangle takes left, top, right and bottom, so bottom is top minus height:
            // ("FRONT", 1, 6, 4, 5) spans x 1 to 5 and y 6 down to 1.
            foreach (var b in boxes) d.ActiveLayer.CreateRectangle(b.L, b.T, b.L + b.W, b.T - b.H).Name = b.Name;
            // Spaces become dashes: garment "jersey 1a2b3c4d" is saved as jersey-1a2b3c4d.cdr.
            string file = Path.Combine(Agent.PatternDir, garment.Replace(' ', '-') + ".cdr");
            d.SaveAs(file);
            d.Close();
            return file;
        }

        static string Png(string name, int w, int h, Action<Graphics> draw)
        {
            string f = Path.Combine(TestHome.NewDir("design"), name);
            using (var b = new Bitmap(w, h))
            {
                // A white background comes first, then the caller's drawing.
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.White); draw(g); }
                b.Save(f, ImageFormat.Png);
            }
            return f;
        }

        /// <summary>Left half navy, right half dark red: the engine cuts the left into FRONT, the right into BACK.</summary>
        internal static string Mockup()
        {
            return Png("mockup.png", 200, 100, g => { g.FillRectangle(Brushes.Navy, 0, 0, 100, 100); using (var red = new SolidBrush(Color.FromArgb(160, 0, 0))) g.FillRectangle(red, 100, 0, 100, 100); });
        }

        static Job Order(string garment, string mode, List<string[]> logos = null, string team = "", List<string> details = null, string vector = null)
        {
            // Job ids are MMdd-HHmmss: a second order within the same second would take the first one's id.
            TestHome.WaitFor(() => !Agent.Jobs().Any(j => j.Id == DateTime.Now.ToString("MMdd-HHmmss")));
            // Logos are image and placement pairs. Missing logo and detail lists become empty
            // ones, and the three null arguments are passed as they stand.
            var job = Agent.NewDeskJob("Ana", "corel", garment, mode, Mockup(), team, logos ?? new List<string[]>(), details ?? new List<string>(), null, null, null, vector);
            // Waits up to 120 s for either end state; a failed job is still returned so tests can
            // check its error.
            TestHome.WaitFor(() => job.Status == "preview" || job.Status == "failed", 120000);
            // The status is set before the designer lets go of the job, so this wait keeps the
            // next decision from finding it busy.
            Done(job);
            return job;
        }

        static Document Reopen(Job j) { return new CorelStandIn().OpenDocument(j.Cdr); }

        /// <summary>
        /// Walks depth-first into each PowerClip's contents, so shapes clipped inside pieces are
        /// found as well as top-level ones.
        /// </summary>
        static IEnumerable<Shape> All(IEnumerable shapes)
        {
            foreach (Shape s in shapes)
            {
                yield return s;
                if (s.PowerClip != null) foreach (var k in All(s.PowerClip.Shapes)) yield return k;
            }
        }

        /// <summary>
        /// Only top-level shapes are searched, and exactly one must carry the name.
        /// </summary>
        static Shape Piece(Document d, string name) { return d.ActivePage.Shapes.Cast<Shape>().Single(s => s.Name == name); }
        /// <summary>
        /// Names of the shapes clipped inside the piece, in the PowerClip's order.
        /// </summary>
        static List<string> Clipped(Shape piece) { return piece.PowerClip.Shapes.Cast<Shape>().Select(s => s.Name).ToList(); }

        [Fact]
        public void ADeskOrderIsDesignedIntoThePatternAndTheOwnerGetsThePreview()
        {
            string garment = Garment();
            // 4 x 5 in pieces side by side; the TEAM box marks where the team name goes (centre 0.2 down the front).
            Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5), ("TEAM", 1.8, 5.2, 2.4, 0.4));
            // Green and gold 20-pixel squares centred on white 60x60 images, so a logo's placement
            // shows as one coloured spot in the preview.
            string green = Png("chest.png", 60, 60, g => g.FillRectangle(Brushes.Green, 20, 20, 20, 20));
            string yellow = Png("back.png", 60, 60, g => g.FillRectangle(Brushes.Gold, 20, 20, 20, 20));
            var seen = new List<string>();
            // On every log line, records this order's status when it differs from the last one
            // recorded. The list ends up as the sequence of statuses the order went through.
            Action<string> watch = line =>
            {
                var j = Agent.Jobs().FirstOrDefault(x => Json.Str(x.Order, "garment") == garment);
                if (j != null) lock (seen) if (seen.LastOrDefault() != j.Status) seen.Add(j.Status);
            };
            Agent.LogLine += watch;
            Job job;
            try
            {
                // The green logo goes on the front left chest, the gold on the back centre, and
                // EAGLES is the team name.
                job = Order(garment, "custom", new List<string[]> { new[] { green, "front-left-chest" }, new[] { yellow, "back-center" } }, "EAGLES");
                TestHome.WaitFor(() => { lock (seen) return seen.Contains(job.Status); });   // the log line after it is in
            }
            finally { Agent.LogLine -= watch; }

            Assert.True(job.Status == "preview", job.Error);
            // Exactly queued, designing, preview, in that order, with no other status logged
            // between them.
            lock (seen) Assert.Equal(new[] { "queued", "designing", "preview" }, seen);
            string preview = Path.Combine(job.Dir, "preview.png");
            using (var p = new Bitmap(preview))
            {
                Assert.Equal(new Size(1600, 889), p.Size);            // the box around FRONT and BACK, 9 x 5 in
                // Maps pattern inches to preview pixels: 1600 px over 9 in is about 177.8 px an
                // inch, measured from x 1 rightward and from y 6 downward. For example, (3.64,
                // 4.775) lands on pixel (469, 217).
                Func<double, double, Color> at = (x, y) => p.GetPixel((int)((x - 1) * 1600 / 9), (int)((6 - y) * 1600 / 9));
                // Samples inside FRONT and BACK, in the white gap at x 5.5 between them, on the
                // left-chest spot and on the back centre.
                Color front = at(2, 2), back = at(6.5, 1.5), gap = at(5.5, 3), chest = at(3.64, 4.775), center = at(8, 2.7);
                Assert.True(front.B > 90 && front.R < 40, "front " + front);
                Assert.True(back.R > 120 && back.B < 40, "back " + back);
                Assert.Equal(Color.White.ToArgb(), gap.ToArgb());
                Assert.True(chest.G > 90 && chest.R < 40 && chest.B < 40, "front logo " + chest);
                Assert.True(center.R > 180 && center.G > 150 && center.B < 60, "back logo " + center);
            }

            var doc = Reopen(job);
            // The saved file's version is read through Designer's private CdrFileVersion.
            Assert.Equal(20, (int)Priv.Call(typeof(Designer), "CdrFileVersion", job.Cdr));   // saved as Agent.CdrVersion
            // Each piece clips its cut of the mockup first, then texts and logos; the team text
            // goes only on the front.
            Assert.Equal(new[] { "OBTANO front", "OBTANO txt front team 1", "OBTANO front logo 1" }, Clipped(Piece(doc, "FRONT")));
            Assert.Equal(new[] { "OBTANO back", "OBTANO back logo 1" }, Clipped(Piece(doc, "BACK")));
            Assert.DoesNotContain(All(doc.ActivePage.Shapes), s => s.Name == "TEAM");   // the zone box never prints
            var team = All(doc.ActivePage.Shapes).Single(s => s.Name == "OBTANO txt front team 1");
            // (3.0, 5.0) is the TEAM box's centre: left 1.8 plus half of 2.4, and top 5.2 minus
            // half of 0.4.
            Assert.Equal(3.0, team.LeftX + team.SizeWidth / 2, 3);     // in the TEAM zone, 0.4 in high
            Assert.Equal(5.0, team.TopY - team.SizeHeight / 2, 3);
            Assert.Equal(0.4, team.SizeHeight, 3);

            TelegramStandIn.Said photo = null;
            // The owner's photo is captioned with the job id, and its bytes must match
            // preview.png.
            TestHome.WaitFor(() => (photo = tg.Sent(owner).SingleOrDefault(s => s.Text.StartsWith("🖼 Preview #" + job.Id))) != null);
            Assert.Equal(File.ReadAllBytes(preview), File.ReadAllBytes(photo.Photo));
        }

        [Fact]
        public void UnnamedPiecesAreTheTwoBiggestLeftFirstAndOneShapeFailsTheJob()
        {
            string garment = Garment();
            // Both pieces are named Rectangle and the right one is listed first; the 1x1 tag is
            // smaller, so it never becomes a piece.
            Pattern(garment, ("Rectangle", 6, 6, 4, 5), ("Rectangle", 1, 6, 4, 5), ("tag", 10.5, 6, 1, 1));
            var job = Order(garment, "custom");
            Assert.True(job.Status == "preview", job.Error);
            var pieces = Reopen(job).ActivePage.Shapes.Cast<Shape>().ToList();
            // The piece at x 1 becomes the front and the one at x 6 the back, whatever their order
            // in the file.
            Assert.Equal(new[] { "OBTANO front" }, Clipped(pieces.Single(s => s.LeftX == 1)));
            Assert.Equal(new[] { "OBTANO back" }, Clipped(pieces.Single(s => s.LeftX == 6)));
            Assert.Null(pieces.Single(s => s.Name == "tag").PowerClip);

            garment = Garment();
            Pattern(garment, ("FRONT", 1, 6, 4, 5));
            job = Order(garment, "custom");
            // A single named shape is too few: the job fails, and the error lists the shape names
            // it found.
            Assert.Equal("failed", job.Status);
            Assert.Equal("The pattern needs two shapes named FRONT and BACK, or LEFT LEG and RIGHT LEG (found: \"FRONT\").", job.Error);
            // The failed status is saved to job.json as well as held in memory.
            Assert.Equal("failed", Job.Load(job.Dir).Status);
        }

        [Fact]
        public void BackgroundOrdersGetNoTextsAndAsIsOrdersKeepTheEnginesTexts()
        {
            var teamSaid = new List<string> { "Team name: EAGLES" };   // the engine letters a team name the notes give
            string garment = Garment();
            Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5));
            // Background mode with vector "default": the engine is asked for no texts, and a
            // vector shape is clipped into FRONT after the mockup cut.
            var background = Order(garment, "background", details: teamSaid, vector: "default");
            Assert.True(background.Status == "preview", background.Error);
            Assert.Equal("{}", File.ReadAllText(Path.Combine(background.LayoutDir, "texts.json")));   // the engine ran --blank
            var doc = Reopen(background);
            Assert.Equal(new[] { "OBTANO front", "OBTANO front vector" }, Clipped(Piece(doc, "FRONT")));
            Assert.Equal(7, All(doc.ActivePage.Shapes).Single(s => s.Name == "OBTANO front vector").Type);   // the SVG came in as a group

            var asIs = Order(garment, "asis", details: teamSaid);
            Assert.True(asIs.Status == "preview", asIs.Error);
            var team = All(Reopen(asIs).ActivePage.Shapes).Single(s => s.Name == "OBTANO txt front team 1");
            // As-is keeps the engine's own team text. Its centre sits 0.3 of the 5 in piece down
            // from the top at 6, at y 4.5, and it is 0.07 x 5 = 0.35 in high.
            Assert.Equal(6 - .3 * 5, team.TopY - team.SizeHeight / 2, 3);   // where the engine put it, not the team spot (0.34)
            Assert.Equal(.07 * 5, team.SizeHeight, 3);
        }

        [Fact]
        public void SettingAPatternMakesTheSpotGuideOnACopy()
        {
            string pattern = Pattern(Garment(), ("FRONT", 1, 6, 4, 5), ("BACK", 7, 6, 4, 5));
            byte[] before = File.ReadAllBytes(pattern);
            string old;
            // The current pattern registry value is kept, so the finally block can restore it, or
            // delete the value if there was none.
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\RushLayoutDesk\\Agent")) old = k.GetValue("pattern") as string;
            var lines = new List<string>();
            Action<string> add = l => { lock (lines) lines.Add(l); };
            Agent.LogLine += add;
            try
            {
                // SetPattern makes the guide in the background; the test waits up to 60 s for the
                // log line naming the guide file.
                Agent.SetPattern(pattern);
                TestHome.WaitFor(() => { lock (lines) return lines.Any(l => l.Contains("Spot guide made: " + Agent.GuideFile)); }, 60000);
                using (var guide = new Bitmap(Agent.GuideFile))
                {
                    Assert.Equal(new Size(1400, 700), guide.Size);           // FRONT and BACK, 10 x 5 in
                    // 140 px an inch; each spot's red disc is 17.5 px around its centre, its number in white.
                    Func<double, double, Color> at = (x, y) => guide.GetPixel((int)((x - 1) * 140 - 12), (int)((6 - y) * 140));
                    // Left chest is 0.66 across and 0.245 down the front, at (3.64, 4.775); centre
                    // back is 0.5 across and 0.66 down the back, at (9, 2.7).
                    Color chest = at(1 + .66 * 4, 6 - .245 * 5), back = at(7 + .5 * 4, 6 - .66 * 5), blank = at(2, 2);
                    Assert.True(chest.R > 180 && chest.G < 100, "left chest " + chest);
                    Assert.True(back.R > 180 && back.G < 100, "center back " + back);
                    Assert.Equal(Color.White.ToArgb(), blank.ToArgb());
                }
                // The guide is made on a copy, so the pattern file's bytes stay as they were.
                Assert.Equal(before, File.ReadAllBytes(pattern));
            }
            finally
            {
                Agent.LogLine -= add;
                using (var k = Registry.CurrentUser.CreateSubKey("Software\\RushLayoutDesk\\Agent"))
                    if (old == null) k.DeleteValue("pattern", false); else k.SetValue("pattern", old);
            }
        }

        [Fact]
        public void VectorizeTracesThePanelsOntoANewVectorPage()
        {
            string garment = Garment();
            Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5));
            var job = Order(garment, "background");
            Assert.True(job.Status == "preview", job.Error);
            // The log line counts the traced panels: 2, for FRONT and BACK.
            Assert.Contains(Vectorize(job), l => l.Contains("#" + job.Id + " Traced 2 panel(s) with CorelDRAW onto a new VECTOR page."));

            var doc = Reopen(job);
            // Vectorizing adds a second page instead of replacing the design page.
            Assert.Equal(2, doc.Pages.Count);
            var first = Piece(doc, "FRONT").PowerClip.Shapes.Cast<Shape>().ToList();
            Assert.Equal(5, first.Single().Type);                          // the design page keeps its picture
            // Page items count from 1, so Item(2) is the added page.
            doc.Pages.Item(2).Activate();
            Assert.Equal("VECTOR", doc.ActivePage.Name);
            var traced = Piece(doc, "FRONT").PowerClip.Shapes.Cast<Shape>().ToList();
            Assert.NotEmpty(traced);
            Assert.All(traced, s => Assert.Equal(1, s.Type));               // filled shapes, no picture left
        }

        [Fact]
        public void VectorizingAFileHeldOpenElsewhereSaysItFailed()
        {
            string garment = Garment();
            Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5));
            var job = Order(garment, "background");
            Assert.True(job.Status == "preview", job.Error);
            // job.cdr held open by another program: nothing can be saved, and the run says so.
            List<string> lines;
            // Opened with FileShare.Read, so nothing can open job.cdr for writing until the stream
            // is disposed.
            using (new FileStream(job.Cdr, FileMode.Open, FileAccess.Read, FileShare.Read)) lines = Vectorize(job);
            Assert.Contains(lines, l => l.Contains("#" + job.Id + " vectorize failed: "));
        }

        /// <summary>Asks to vectorize the order and waits until the run ends; the log lines written meanwhile.</summary>
        static List<string> Vectorize(Job job)
        {
            var lines = new List<string>();
            Action<string> add = s => { lock (lines) lines.Add(s); };
            Agent.LogLine += add;
            try
            {
                string said = null;
                // While the job is busy Decide answers with the busy text; the wait retries until
                // it answers something else, which must be the start message.
                TestHome.WaitFor(() => (said = Agent.Decide(job.Id, "vectorize")) != "Already working on it - wait");
                Assert.Equal("Vectorizing all panels…", said);
                // The run ends with either this job's Traced line or its vectorize failed line,
                // within 60 s.
                TestHome.WaitFor(() => { lock (lines) return lines.Any(l => l.Contains("#" + job.Id + " Traced ") || l.Contains("#" + job.Id + " vectorize failed")); }, 60000);
                // Returns a copy taken under the lock, since the handler could still add lines
                // later.
                lock (lines) return lines.ToList();
            }
            finally { Agent.LogLine -= add; }
        }

        /// <summary>Runs an owner decision on the order and waits until its new preview reaches the owner.</summary>
        string DecideAndWait(Job job, string action, string text, string title)
        {
            // Only messages sent after this count are looked at.
            int n = tg.Sent(owner).Count;
            string said = Agent.Decide(job.Id, action, text);
            // Ends on the titled preview or on this job's failure notice; the status check after
            // it then shows the error if the job failed.
            TestHome.WaitFor(() => tg.Sent(owner).Skip(n).Any(s => s.Text.StartsWith(title + job.Id) || s.Text.Contains("#" + job.Id + " failed")), 60000);
            Assert.True(job.Status == "preview", job.Error);
            Done(job);
            return said;
        }

        /// <summary>Waits until the designer has let go of the order (it sets the status before it is done).</summary>
        static void Done(Job job)
        {
            // Busy is private on Agent and is read by reflection.
            TestHome.WaitFor(() => !(bool)Priv.Call(typeof(Agent), "Busy", job));
        }

        [Fact]
        public void FixNeedsAWordAndAFrontFixEditsOnlyTheFront()
        {
            string garment = Garment();
            Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5));
            var job = Order(garment, "custom");
            // Text that is only whitespace is refused before any work starts.
            Assert.Equal("Type what to fix first", Agent.Decide(job.Id, "fix", "  "));
            string front = Path.Combine(job.LayoutDir, "front.png"), back = Path.Combine(job.LayoutDir, "back.png");
            // job.Files["front"] is the front image placed in the design; its bytes should come
            // back as front_before_fix.png.
            byte[] frontBefore = File.ReadAllBytes(front), placed = File.ReadAllBytes(job.Files["front"]), backBefore = File.ReadAllBytes(back);

            // A fix that starts with "front:" changes front.png and keeps the placed image as
            // front_before_fix.png. It leaves back.png unchanged and makes no back backup.
            Assert.Equal("Fixing", DecideAndWait(job, "fix", "front: make it lighter", "🖼 Fixed preview #"));
            Assert.NotEqual(frontBefore, File.ReadAllBytes(front));                // the engine's edit of the placed front
            Assert.Equal(placed, File.ReadAllBytes(Path.Combine(job.LayoutDir, "front_before_fix.png")));
            Assert.Equal(backBefore, File.ReadAllBytes(back));
            Assert.False(File.Exists(Path.Combine(job.LayoutDir, "back_before_fix.png")));
        }

        [Fact]
        public void RedoKeepingTheBodyBacksUpTheDesignAndIsRefusedWhileDesigning()
        {
            string garment = Garment();
            Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5));
            var job = Order(garment, "custom");
            byte[] preview = File.ReadAllBytes(Path.Combine(job.Dir, "preview.png"));
            var lines = new List<string>();
            Action<string> add = s => { lock (lines) lines.Add(s); };
            Agent.LogLine += add;
            try
            {
                int n = tg.Sent(owner).Count;
                // keep:front_back| asks to keep the body, and the agent's answer names it that
                // way.
                Assert.Equal("Redoing (keeping: body)", Agent.Decide(job.Id, "redo", "keep:front_back|"));
                // A second redo asked at once, while the first is still designing, is refused.
                Assert.Equal("Already working on it - wait for the preview", Agent.Decide(job.Id, "redo"));
                TestHome.WaitFor(() => tg.Sent(owner).Skip(n).Any(s => s.Text.StartsWith("🖼 Preview #" + job.Id)), 60000);
                lock (lines) Assert.Contains(lines, l => l.Contains("engine: kept the front & back design of the last run"));
            }
            finally { Agent.LogLine -= add; }
            // The redo backed up the earlier run first: a single set holding the old preview and
            // its run1_front_back.png.
            string backup = Directory.GetDirectories(Path.Combine(job.Dir, "backups")).Single();
            Assert.Equal(preview, File.ReadAllBytes(Path.Combine(backup, "preview.png")));
            Assert.True(File.Exists(Path.Combine(backup, "layout", "run1_front_back.png")));
        }

        [Fact]
        public void LayerizeDesignsAnAskedOrderLayeredOnce()
        {
            string garment = Garment();
            Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5));
            var job = Order(garment, "custom", team: "EAGLES");
            // A fresh order waits to be layered on request: layer is "ask" and no layers.json
            // exists yet.
            Assert.Equal("ask", Json.Str(job.Order, "layer"));
            Assert.False(File.Exists(Path.Combine(job.LayoutDir, "layers.json")));

            Assert.Equal("Layerizing", DecideAndWait(job, "layerize", null, "🖼 Preview #"));
            Assert.Equal("done", Json.Str(job.Order, "layer"));
            // The "done" mark is saved, so reloading job.json shows it too.
            Assert.Equal("done", Json.Str(Job.Load(job.Dir).Order, "layer"));
            var layers = Json.Obj(Json.Parse(File.ReadAllText(Path.Combine(job.LayoutDir, "layers.json"))));
            // layers.json holds one entry for each side.
            Assert.Equal(new[] { "back", "front" }, layers.Keys.OrderBy(k => k));   // the body came back in layers
            // Once layered, a second layerize is refused.
            Assert.Equal("Already layered", Agent.Decide(job.Id, "layerize"));
        }
    }
}
