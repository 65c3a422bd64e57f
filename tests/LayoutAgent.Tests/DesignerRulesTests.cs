/*
 * Checks the designer's rules on small hand-built inputs. The tests cover how shapes are matched
 * to garment pieces, how a pattern file's format version is read from its zipped root entry, where
 * name, number and team texts are moved, and which art item becomes the team name. Each test calls
 * Designer members by name through Priv.Call, then compares the returned values or the JSON
 * objects the call changed in place.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CorelAiLayout;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>The rules a design rests on: which shape is which piece, the pattern's CorelDRAW
    /// version, where the name/number/team texts and the team name art go.</summary>
    public class DesignerRulesTests
    {
        /// <summary>
        /// Shared by every test in the class. Each P call pre-increments it, so the first piece
        /// gets id 1 and later pieces count up from there.
        /// </summary>
        static int ids;
        /// <summary>
        /// Left is the horizontal position, and it only matters when the two biggest unnamed pieces
        /// must be told apart.
        /// </summary>
        static Piece P(string name, double w, double h, double left = 0) { return new Piece { Id = ++ids, Name = name, WIn = w, HIn = h, Left = left }; }
        /// <summary>
        /// Calls FindPieces on the pieces as a list and casts the result to a map from role key
        /// (front, back, left_sleeve and so on) to the chosen piece.
        /// </summary>
        static Dictionary<string, Piece> Find(params Piece[] pieces) { return (Dictionary<string, Piece>)Priv.Call(typeof(Designer), "FindPieces", pieces.ToList()); }
        /// <summary>
        /// The order holds only a mode (custom or asis here) and a team name, which is empty by
        /// default.
        /// </summary>
        static Job Order(string mode, string team = "") { return new Job { Order = new Dictionary<string, object> { { "mode", mode }, { "team_name", team } } }; }

        [Fact]
        public void FindPiecesNamesSleevesBySideLegsAsShortsElseTheTwoBiggest()
        {
            // Names decide first. FRONT and Back panel match whatever their case, and LEFT and R
            // pick the sleeve side. The small label matches no role, so only four entries come
            // back.
            var named = Find(P("FRONT", 20, 28), P("Back panel", 20, 28), P("LEFT SLEEVE", 8, 6), P("R sleeve", 8, 6), P("label", 2, 1));
            Assert.Equal("FRONT", named["front"].Name);
            Assert.Equal("Back panel", named["back"].Name);
            Assert.Equal("LEFT SLEEVE", named["left_sleeve"].Name);
            Assert.Equal("R sleeve", named["right_sleeve"].Name);
            Assert.Equal(4, named.Count);

            // The legs map to left_leg and right_leg. The waistband is the widest piece but gets
            // no key, and no front or back is chosen once legs are found.
            var shorts = Find(P("LEFT LEG", 12, 15), P("RIGHT LEG", 12, 15), P("waistband", 30, 3));
            Assert.Equal(new[] { "left_leg", "right_leg" }, shorts.Keys.OrderBy(k => k));

            // No name is recognised here, so the two largest by area become front and back: b and
            // c are both 20 by 28, while a at 10 by 10 is dropped. c sits at Left 2 and b at Left
            // 30.
            var plain = Find(P("a", 10, 10, 60), P("b", 20, 28, 30), P("c", 20, 28, 2));
            Assert.Equal("c", plain["front"].Name);   // the left one of the two biggest
            Assert.Equal("b", plain["back"].Name);
            Assert.Equal(2, plain.Count);
        }

        [Fact]
        public void CdrFileVersionReadsRootDatAndCountsUnknownLettersAsNewer()
        {
            // Each tag gets its own .cdr in a fresh directory: a zip whose content/root.dat entry
            // holds RIFF, four zero size bytes, the four-letter tag, then vrsn, all as ASCII.
            string dir = TestHome.NewDir("cdr");
            System.Func<string, string> cdr = tag =>
            {
                string f = Path.Combine(dir, tag + ".cdr");
                using (var zip = ZipFile.Open(f, ZipArchiveMode.Create))
                    using (var s = zip.CreateEntry("content/root.dat").Open()) { var b = Encoding.ASCII.GetBytes("RIFF\0\0\0\0" + tag + "vrsn"); s.Write(b, 0, b.Length); }
                return f;
            };
            // CdrFileVersion returns an int. A tag starting with CDR yields a version, and any
            // other tag yields 0.
            System.Func<string, int> version = f => (int)Priv.Call(typeof(Designer), "CdrFileVersion", f);
            Assert.Equal(25, version(cdr("CDRR")));
            Assert.Equal(27, version(cdr("CDRZ")));        // saved by a CorelDRAW newer than any known
            Assert.Equal(0, version(cdr("XYZT")));
            // A file that is not a zip archive also reads as 0 rather than throwing.
            File.WriteAllText(Path.Combine(dir, "flat.cdr"), "not a zip");
            Assert.Equal(0, version(Path.Combine(dir, "flat.cdr")));
            // CdrYear turns 25 into the year string 2024, while 27 has no year and falls back to
            // v27.
            Assert.Equal("2024", Priv.Call(typeof(Designer), "CdrYear", 25));
            Assert.Equal("v27", Priv.Call(typeof(Designer), "CdrYear", 27));
        }

        [Fact]
        public void StandardizeMovesNameNumberTeamToThePatternsZonesElseTheStandardSpots()
        {
            var d = new Designer();
            // Each call builds a fresh back list with one name and one plain text, so every case
            // starts from the same positions (name at cx 0.3, cy 0.5, h 0.1).
            System.Func<Dictionary<string, object>> texts = () => Json.Obj(Json.Parse(
                "{\"back\":[{\"kind\":\"name\",\"text\":\"CRUZ\",\"cx\":0.3,\"cy\":0.5,\"h\":0.1},{\"kind\":\"text\",\"text\":\"EST 1990\",\"cx\":0.3,\"cy\":0.9,\"h\":0.03}]}"));
            // Reads field k of the i-th text on the back.
            System.Func<Dictionary<string, object>, int, string, double> at = (t, i, k) => Json.Dbl(Json.Arr(t["back"])[i], k);

            var standard = texts();
            // In custom mode with no zones, the name moves to the standard spot: centre 0.5, 0.19,
            // height 0.06, plus an added maxw of 0.62.
            Priv.Call(d, "Standardize", Order("custom"), standard);
            Assert.Equal(new[] { .5, .19, .06, .62 }, new[] { at(standard, 0, "cx"), at(standard, 0, "cy"), at(standard, 0, "h"), at(standard, 0, "maxw") });
            Assert.Equal(.3, at(standard, 1, "cx"));       // plain text stays where the engine put it

            ((Dictionary<string, double[]>)Priv.Field(d, "zones"))["name"] = new[] { .5, .12, .05, .5 };
            // Once the designer's zones field has a name entry (cx .5, cy .12, h .05, maxw .5),
            // Standardize takes cy 0.12 from it instead of the standard 0.19.
            var zoned = texts();
            Priv.Call(d, "Standardize", Order("custom"), zoned);
            Assert.Equal(.12, at(zoned, 0, "cy"));
            Assert.Equal(new[] { .5, .4, .27, .6 }, (double[])Priv.Call(d, "Spot", "number"));   // no zone: the standard spot

            var asIs = texts();
            // Mode asis leaves the name where the engine put it, with cy still 0.5.
            Priv.Call(d, "Standardize", Order("asis"), asIs);
            Assert.Equal(.5, at(asIs, 0, "cy"));
        }

        [Fact]
        public void PlaceTeamNameMovesTheWidestChestTextToTheTeamSpot()
        {
            // Of the two chest texts, the wordmark at 0.5 wide beats the team name text at 0.4, so
            // the wordmark is moved. The array order is kept, which makes it art[2].
            var set = Json.Parse("{\"background\":\"bg.png\",\"art\":["
                + "{\"name\":\"mascot figure\",\"x\":0.05,\"y\":0.2,\"w\":0.9,\"h\":0.3},"      // wider, but a figure
                + "{\"name\":\"team name text\",\"x\":0.3,\"y\":0.25,\"w\":0.4,\"h\":0.1},"
                + "{\"name\":\"wordmark\",\"x\":0.25,\"y\":0.3,\"w\":0.5,\"h\":0.08},"
                + "{\"name\":\"bottom text\",\"x\":0.05,\"y\":0.8,\"w\":0.9,\"h\":0.1}]}");   // widest, but low
            // The call returns the set, and its art array is read back from it.
            var art = Json.Arr(Json.Get(Priv.Call(new Designer(), "PlaceTeamName", Order("custom", "EAGLES"), set), "art"));
            double w = Json.Dbl(art[2], "w");
            Assert.Equal(.72, w, 3);                         // scaled to the team spot's width
            // With w 0.72, a centre at 0.5 means x is 0.5 - 0.36 = 0.14.
            Assert.Equal(.5, Json.Dbl(art[2], "x") + w / 2, 3);
            // The vertical centre lands at 0.34. art[1] and art[3] keep their x, so only the
            // chosen item moves.
            Assert.Equal(.34, Json.Dbl(art[2], "y") + Json.Dbl(art[2], "h") / 2, 3);
            Assert.Equal(.3, Json.Dbl(art[1], "x"));
            Assert.Equal(.05, Json.Dbl(art[3], "x"));
        }
    }
}
