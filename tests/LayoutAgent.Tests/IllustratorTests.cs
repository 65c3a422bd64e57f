using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CorelAiLayout;
using StandIns.Illustrator;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>Desk orders designed in Illustrator: AiHost runs jsx\ai.jsx in the Illustrator stand-in
    /// (stubs/illustrator), which is handed to the AiHost of the agent's designer as COM would.</summary>
    public class IllustratorTests
    {
        readonly string dir = TestHome.NewDir("illustrator");
        readonly StandIns.Illustrator.Application illustrator = new StandIns.Illustrator.Application();

        public IllustratorTests()
        {
            TestHome.SignIn();
            TestHome.Restart();
            Settings.Set("engine", Path.Combine(Path.GetDirectoryName(typeof(IllustratorTests).Assembly.Location), "layout-engine.exe"));
            // No COM here: the stand-in goes where AiHost keeps the Illustrator it reached.
            Priv.Set(Priv.Field(Priv.Field(typeof(Agent), "design"), "ai"), "app", illustrator);
        }

        // The pattern folder TestHome.Restart set.
        static string Pattern(string file) { return Path.Combine(Agent.Root, "patterns", file); }

        static void Shape(Document doc, string name, params double[] xy)
        {
            var p = doc.PathItems.Add();
            p.Name = name;
            p.SetEntirePath(Enumerable.Range(0, xy.Length / 2).Select(i => new[] { xy[2 * i], xy[2 * i + 1] }).ToArray());
        }

        string Picture(string name, Color ground, Color mark, Rectangle where)
        {
            string file = Path.Combine(dir, name);
            using (var b = new Bitmap(40, 40))
            {
                using (var g = Graphics.FromImage(b)) { g.Clear(ground); using (var r = new SolidBrush(mark)) g.FillRectangle(r, where); }
                b.Save(file, ImageFormat.Png);
            }
            return file;
        }

        string Mockup() { return Picture("mockup.png", Color.Red, Color.Navy, new Rectangle(20, 0, 20, 40)); }

        static Job Design(string garment, string mockup, List<string[]> logos)
        {
            var job = Agent.NewDeskJob("Ann Lee", "illustrator", garment, "custom", mockup, "Tigers", logos, new List<string>(), null);
            TestHome.WaitFor(() => job.Status == "preview" || job.Status == "failed", 90000);
            return job;
        }

        [Fact]
        public void AnIllustratorOrderIsPlacedIntoThePiecesAndPreviewed()
        {
            // The template: a FRONT with a V neck, a BACK, and a TEAM box on the front (2 x 3 inch pieces).
            var doc = illustrator.Documents.Add();
            Shape(doc, "FRONT", 0, 216, 54, 216, 72, 190, 90, 216, 144, 216, 144, 0, 0, 0);
            Shape(doc, "BACK", 216, 216, 360, 216, 360, 0, 216, 0);
            Shape(doc, "TEAM", 30, 60, 114, 60, 114, 40, 30, 40);
            doc.SaveAs(new AiFile(Pattern("jersey.ai")));
            doc.Close(SaveOptions.DONOTSAVECHANGES);

            var job = Design("Jersey", Mockup(), new List<string[]> { new[] { Picture("crest.png", Color.White, Color.Yellow, new Rectangle(10, 10, 20, 20)), "back-center" } });

            Assert.True(job.Status == "preview", job.Error);
            Assert.Equal("illustrator", job.App);
            // preview.png: the pieces' bounds at 1500 x 900 (1600 at most, 300 per inch at most)
            using (var p = new Bitmap(Path.Combine(job.Dir, "preview.png")))
            {
                Func<double, double, int> at = (x, y) => p.GetPixel((int)(x * 1500 / 360), (int)((216 - y) * 900 / 216)).ToArgb();
                Assert.Equal(new Size(1500, 900), p.Size);
                Assert.Equal(Color.Red.ToArgb(), at(72, 150));          // the mockup's left half in FRONT
                Assert.Equal(Color.White.ToArgb(), at(72, 210));        // the V neck is clipped out
                Assert.Equal(Color.Navy.ToArgb(), at(250, 180));        // the right half in BACK
                Assert.Equal(Color.White.ToArgb(), at(180, 100));       // nothing between the pieces
                Assert.Equal(Color.Yellow.ToArgb(), at(288, 73));       // the logo at the back's centre
            }

            var saved = illustrator.Open(new AiFile(job.Ai));
            var items = Enumerable.Range(0, saved.PageItems.Length).Select(i => saved.PageItems[i]).ToList();
            Assert.DoesNotContain(items, i => i.Name == "TEAM");       // the zone box is deleted once read
            var front = items.OfType<PlacedItem>().Single(i => i.Name == "OBTANO front background");
            Assert.Equal(job.Files["front"], front.File.FsName);
            Assert.Equal("0 216 144 0", string.Join(" ", front.GeometricBounds.Select(v => Math.Round(v, 3))));
            Assert.Contains(items, i => i.Name == "OBTANO back background" && i is PlacedItem);
            Assert.Contains(items, i => i.Name == "OBTANO back logo 1" && ((GroupItem)i).Clipped);
            // The team name is lettered in the TEAM box's place: centred on it.
            var team = items.OfType<TextFrame>().Single();
            Assert.Equal("Tigers", team.Contents);
            Assert.Equal(50, (team.GeometricBounds[1] + team.GeometricBounds[3]) / 2, 0);
        }

        [Fact]
        public void WhatIllustratorRefusesBecomesTheJobsError()
        {
            File.WriteAllText(Pattern("hockey.ai"), "not a document");
            var job = Design("Hockey", Mockup(), new List<string[]>());
            Assert.Equal("failed", job.Status);
            Assert.Equal("Illustrator: Can't open the file \"job.ai\": it is damaged or is no Illustrator document.", job.Error);
        }
    }
}
