using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CorelAiLayout;
using StandIns;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>Desk orders designed in Photoshop: PsHost runs jsx\obtano.jsx + jsx\agent.jsx in the
    /// Photoshop stand-in (stubs/photoshop), handed to it where COM would have.</summary>
    public class PhotoshopTests
    {
        static string Dir { get { return Path.GetDirectoryName(typeof(PhotoshopTests).Assembly.Location); } }

        static Bitmap Fill(int w, int h, Color c)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b)) g.Clear(c);
            return b;
        }

        static string Picture(string file, int w, int h, Action<Graphics> draw)
        {
            using (var b = new Bitmap(w, h)) { using (var g = Graphics.FromImage(b)) draw(g); b.Save(file, ImageFormat.Png); }
            return file;
        }

        /// <summary>A signed-in agent whose designer's Photoshop is a new stand-in; a desk order in
        /// Photoshop for the garment (its pattern: the .psd of that name), with the team EAGLES.</summary>
        static Job Order(string garment, List<string[]> logos, List<string> details, string layer)
        {
            TestHome.Restart();
            TestHome.SignIn();
            Settings.Set("engine", Path.Combine(Dir, "layout-engine.exe"));
            Priv.Set(Priv.Field(Priv.Field(typeof(Agent), "design"), "ps"), "app", new PhotoshopStandIn());
            // Job ids are MMdd-HHmmss: an order within the same second would take an earlier one's id.
            TestHome.WaitFor(() => !Agent.Jobs().Any(j => j.Id == DateTime.Now.ToString("MMdd-HHmmss")));
            string mockup = Picture(Path.Combine(TestHome.NewDir("ps-mockup"), "mockup.png"), 200, 120, g =>
                { g.Clear(Color.DarkRed); g.FillRectangle(Brushes.Navy, 0, 0, 100, 120); });
            var job = Agent.NewDeskJob("Ann", "photoshop", garment, "custom", mockup, "EAGLES", logos, details, null, layer);
            TestHome.WaitFor(() => (job.Status == "preview" || job.Status == "failed") && !Agent.Working, 120000);   // the designer done with it
            return job;
        }

        /// <summary>A 1000 x 700 template at 150 per inch in the pattern folder, white under its pieces.</summary>
        static void Template(string name, Action<PsDocument> pieces)
        {
            var d = new PsDocument(1000, 700, 150);
            d.Add("Background", Fill(1000, 700, Color.White), 0, 0, true);
            pieces(d);
            Directory.CreateDirectory(Path.Combine(Agent.Root, "patterns"));
            d.saveAs(new PsFile(Path.Combine(Agent.Root, "patterns", name)), null);
        }

        [Fact]
        public void ADeskOrderIsDesignedInThePsdTemplateAndPreviewed()
        {
            var front = Fill(400, 600, Color.LightGray);
            for (int x = 140; x < 260; x++) for (int y = 0; y < 80; y++) front.SetPixel(x, y, Color.Transparent);   // the neck
            Template("eagle-jersey.psd", d =>
            {
                d.Add("FRONT", front, 50, 50);
                d.Add("BACK", Fill(400, 600, Color.LightGray), 550, 50);
                d.Add("NUMBER", Fill(200, 150, Color.Gray), 650, 250);      // a zone box on BACK
            });
            string logo = Picture(Path.Combine(TestHome.NewDir("ps-logo"), "logo.png"), 80, 80, g => { g.Clear(Color.White); g.FillEllipse(Brushes.Gold, 10, 10, 60, 60); });

            var j = Order("Eagle Jersey", new List<string[]> { new[] { logo, "front-center" } }, new List<string> { "Player name: CRUZ", "Number: 7" }, "all");

            Assert.True(j.Status == "preview", j.Error);
            using (var p = new Bitmap(Path.Combine(j.Dir, "preview.png")))
            {
                Assert.Equal(new Size(900, 600), p.Size);                 // FRONT and BACK: 50..950 x 50..650
                Color f = p.GetPixel(60, 480), b = p.GetPixel(560, 480), neck = p.GetPixel(200, 40), gap = p.GetPixel(450, 300);
                Assert.True(f.B > 90 && f.R < 40, "front " + f);          // the mockup's navy half on FRONT
                Assert.True(b.R > 90 && b.B < 40, "back " + b);           // its red half on BACK
                Assert.True(neck.R > 240 && neck.B > 240, "neck " + neck);   // clipped to the piece: the template's white shows
                Assert.True(gap.R > 240 && gap.B > 240, "gap " + gap);
            }
            var doc = PsDocument.Read(j.Psd).All();
            var placed = doc.Where(l => l.name.StartsWith("OBTANO")).ToList();
            Assert.Equal(new[] { "OBTANO back", "OBTANO front", "OBTANO front art 1 - team name text", "OBTANO front logo 1", "OBTANO txt back name 1", "OBTANO txt back number 2" },
                placed.Select(l => l.name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.All(placed, l => Assert.True(l.grouped, l.name));
            Assert.DoesNotContain(doc, l => l.name == "NUMBER");             // the zone box never prints
            var number = placed.Single(l => l.name == "OBTANO txt back number 2");
            var n = number.bounds.Select(v => v.value).ToArray();
            Assert.Equal("7", number.textItem.contents);
            Assert.InRange((n[0] + n[2]) / 2, 740, 760);                     // in the NUMBER zone, centre 750, 325
            Assert.InRange((n[1] + n[3]) / 2, 315, 335);
        }

        [Fact]
        public void ATemplateWithoutFrontAndBackOrThatPhotoshopCannotOpenFailsTheOrder()
        {
            Template("plain-shorts.psd", d => d.Add("PANEL", Fill(400, 600, Color.LightGray), 50, 50));
            var j = Order("Plain Shorts", new List<string[]>(), new List<string>(), "none");
            Assert.Equal("failed", j.Status);
            Assert.StartsWith("The pattern needs two shapes named FRONT and BACK, or LEFT LEG and RIGHT LEG (found: \"PANEL\")", j.Error);

            File.WriteAllText(Path.Combine(Agent.Root, "patterns", "broken-kit.psd"), "not a document");
            j = Order("Broken Kit", new List<string[]>(), new List<string>(), "none");
            Assert.Equal("failed", j.Status);
            Assert.Equal("Photoshop: Could not open job.psd because it is not a Photoshop document.", j.Error);
        }
    }
}
