/*
 * Runs the picture tools, the cloud upscaler and the font generator end to end against a signed-in
 * test account. It checks the files each one writes and the credits each one spends. Every test
 * signs in through TestHome, adds credits, draws a small PNG, runs the tool, then syncs the
 * account again to read the balance left. A tool is described by a DgTools.Tool record, and
 * DgTools.LastFiles lists what the last run saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using CorelAiLayout;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>The Design Grabber picture tools, the cloud upscaler and the font generator, on the
    /// account server stand-in (its picture-tool APIs bill the signed-in user).</summary>
    public class DgToolsTests
    {
        // The tool exactly as the Remove Background page (MainWindow.ToolPages.cs) builds it.
        static readonly DgTools.Tool RemoveBg = new DgTools.Tool { Id = "remove-bg", Label = "Remove Background",
            ToolId = "remove-bg", Operation = "remove-background", Provider = "apiyi", Cost = "2 CR",
            Note = "The artwork on its own, with a transparent background." };

        // A white picture with a navy block (and a gold one) in the middle.
        static string Picture(string name, bool gold = false)
        {
            // Each call gets a new directory, so a test's output never lands beside another test's
            // files.
            string file = Path.Combine(TestHome.NewDir("dg"), name);
            // The picture is 40 by 30 with a navy block from (10,8) that is 20 wide and 14 high.
            // The gold fill covers that block's left 8 columns, which gives three colours.
            using (var b = new Bitmap(40, 30))
            {
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Navy, 10, 8, 20, 14);
                    if (gold) g.FillRectangle(Brushes.Gold, 10, 8, 8, 14);
                }
                b.Save(file, ImageFormat.Png);
            }
            return file;
        }

        /// <summary>
        /// Syncs from the server, checks that the signed-in email is unchanged and returns the
        /// credits left. A failed sync fails the test.
        /// </summary>
        static int Balance(string email) { Assert.True(Account.Sync()); Assert.Equal(email, Account.Email); return Account.Credits; }

        [Fact]
        public void RemoveBackgroundSavesATransparentCutOutBesideThePictureAndSpendsItsCredits()
        {
            string email = TestHome.SignIn();
            // Five credits cover the tool's 2 CR cost.
            TestHome.Accounts.AddCredits(email, 5);
            string file = Picture("logo.png");
            var said = new List<string>();
            // Run takes the tool, the picture, an empty third argument and a callback for progress
            // lines, and returns the saved file's path.
            string cut = DgTools.Run(RemoveBg, file, "", said.Add);
            // The result sits beside the source, named after it with the tool id appended, so
            // logo.png becomes logo-remove-bg.png.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(file), "logo-remove-bg.png"), cut);
            using (var b = new Bitmap(cut))
            {
                // Pixel (2,2) was white background and is now fully transparent, while (20,15)
                // inside the block keeps its exact navy.
                Assert.Equal(0, b.GetPixel(2, 2).A);
                Assert.Equal(Color.Navy.ToArgb(), b.GetPixel(20, 15).ToArgb());
            }
            Assert.Equal(new[] { cut }, DgTools.LastFiles);
            Assert.Contains(said, l => l.Contains("saved logo-remove-bg.png"));
            // 5 - 2 leaves 3 credits.
            Assert.Equal(3, Balance(email));
        }

        [Fact]
        public void ARunPastTheBalanceIsRefusedWithTheServersMessageAndSavesNothing()
        {
            // No credits are added, so the balance is 0, as the expected message states.
            TestHome.SignIn();
            string file = Picture("logo.png");
            // Run throws a plain Exception that carries the server's text unchanged.
            var e = Assert.Throws<Exception>(() => DgTools.Run(RemoveBg, file, "", _ => { }));
            Assert.Equal("Not enough credits: this needs 2 CR and the account has 0 CR.", e.Message);
            // Only the source picture is in its directory, so no cut-out was written.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
        }

        [Fact]
        public void ConvertToLayersSavesOneLayerPerColourAndChargesPerLayer()
        {
            string email = TestHome.SignIn();
            TestHome.Accounts.AddCredits(email, 60);
            string file = Picture("art.png", gold: true);
            // as the Design Grabber page builds it from Tiers
            var tool = new DgTools.Tool { Id = "ai-designer-layers", Label = "Convert to Layers", ToolId = "ai-designer-layers", Operation = "layers" };
            string all = DgTools.Run(tool, file, "", _ => { });
            Assert.Equal(4, DgTools.LastFiles.Count);                 // the whole picture, then white, navy, gold
            Assert.Equal(all, DgTools.LastFiles[0]);
            // Layer files are numbered from 1 after the whole picture, so gold, the third colour,
            // is layer-3.
            Assert.EndsWith("art-ai-designer-layers-layer-3.png", DgTools.LastFiles[3]);
            // Three layers at 3 credits each leave 60 - 9 = 51.
            Assert.Equal(60 - 3 * 3, Balance(email));
        }

        [Fact]
        public void TheCloudUpscalerDoublesThePicture()
        {
            string email = TestHome.SignIn();
            TestHome.Accounts.AddCredits(email, 3);
            string file = Picture("panel.png");
            // The returned path is the one Engine.File2x gives for the source.
            string big = Upscaler.RunCloudOnly(file);
            Assert.Equal(Engine.File2x(file), big);
            // 40 by 30 doubles to 80 by 60.
            using (var b = new Bitmap(big)) Assert.Equal(new Size(80, 60), b.Size);
            // One of the 3 credits is spent, leaving 2.
            Assert.Equal(2, Balance(email));
        }

        [Fact]
        public void TheFontGeneratorSavesAnInstallableFont()
        {
            string email = TestHome.SignIn();
            // Exactly the generator's standard price is added, so the balance should end at 0.
            TestHome.Accounts.AddCredits(email, MixFont.StandardCr);
            string dir = TestHome.NewDir("fonts");
            var font = MixFont.Run(Picture("letters.png"), false, dir, _ => { });
            // The font is written into the given directory as its name plus .ttf.
            Assert.Equal(Path.Combine(dir, font.Name + ".ttf"), font.File);
            using (var fonts = new PrivateFontCollection())
            {
                // Loading it into a private font collection shows that the file parses as a font
                // and that its family name matches the name Run reported.
                fonts.AddFontFile(font.File);
                Assert.Equal(font.Name, fonts.Families[0].Name);
            }
            Assert.Equal(0, Balance(email));
        }
    }
}
