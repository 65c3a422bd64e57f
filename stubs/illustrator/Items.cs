// The Illustrator stand-in for tests: the page items jsx\ai.jsx works with - paths (the template's
// pieces), placed pictures, clip groups and text frames - in points, y growing upward. Each item
// knows its bounds, how to be scaled and moved, drawn (Document.ExportFile) and written into the
// stand-in's .ai format.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;

namespace StandIns.Illustrator
{
    public abstract class PageItem
    {
        internal List<PageItem> Container;
        public abstract string Typename { get; }
        public string Name { get; set; } = "";
        /// <summary>The layer or group holding the item.</summary>
        public object Parent { get; internal set; }
        public Tags Tags { get; } = new Tags();

        /// <summary>left, top, right, bottom.</summary>
        public double[] GeometricBounds { get { return Bounds(); } }
        public double Width
        {
            get { var b = Bounds(); return b[2] - b[0]; }
            set { var b = Bounds(); double s = value / (b[2] - b[0]); Apply(s, 1, b[0] - b[0] * s, 0); }
        }
        public double Height
        {
            get { var b = Bounds(); return b[1] - b[3]; }
            set { var b = Bounds(); double s = value / (b[1] - b[3]); Apply(1, s, 0, b[1] - b[1] * s); }
        }
        /// <summary>The top-left corner.</summary>
        public double[] Position
        {
            get { var b = Bounds(); return new[] { b[0], b[1] }; }
            set { var b = Bounds(); Apply(1, 1, value[0] - b[0], value[1] - b[1]); }
        }

        public void Move(GroupItem into, ElementPlacement where) { Container.Remove(this); into.Add(this); }
        public PageItem Duplicate(GroupItem into, ElementPlacement where)
        {
            var pack = new Pack();
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            var copy = Read(js.DeserializeObject(js.Serialize(Write(pack))), pack);
            into.Add(copy);
            return copy;
        }
        public void Remove() { Container.Remove(this); }

        internal abstract double[] Bounds();
        /// <summary>Maps every point (x, y) to (x * sx + dx, y * sy + dy).</summary>
        internal abstract void Apply(double sx, double sy, double dx, double dy);
        internal abstract void Draw(Canvas c);

        internal virtual Dictionary<string, object> Write(Pack pack)
        {
            return new Dictionary<string, object> { { "type", Typename }, { "name", Name }, { "tags", Tags.List.Select(t => new[] { t.Name, t.Value }).ToList() } };
        }
        internal abstract void ReadOwn(Dictionary<string, object> o, Pack pack);

        internal static PageItem Read(object json, Pack pack)
        {
            var o = (Dictionary<string, object>)json;
            string type = (string)o["type"];
            PageItem it = type == "PathItem" ? new PathItem() : type == "PlacedItem" ? new PlacedItem() : type == "GroupItem" ? new GroupItem() : (PageItem)new TextFrame();
            it.Name = (string)o["name"];
            foreach (object[] t in (object[])o["tags"]) it.Tags.Add().Set((string)t[0], (string)t[1]);
            it.ReadOwn(o, pack);
            return it;
        }
    }

    public class PathItem : PageItem
    {
        List<double[]> points = new List<double[]>();
        internal Color Fill = Color.White;
        internal bool Stroked = true;
        public override string Typename { get { return "PathItem"; } }
        /// <summary>True for the path that masks its clip group.</summary>
        public bool Clipping { get; internal set; }

        /// <summary>The path's anchors, [x, y] each; the path is closed.</summary>
        public void SetEntirePath(double[][] anchors) { points = anchors.Select(p => new[] { p[0], p[1] }).ToList(); }

        internal override double[] Bounds()
        {
            return new[] { points.Min(p => p[0]), points.Max(p => p[1]), points.Max(p => p[0]), points.Min(p => p[1]) };
        }
        internal override void Apply(double sx, double sy, double dx, double dy)
        {
            foreach (var p in points) { p[0] = p[0] * sx + dx; p[1] = p[1] * sy + dy; }
        }
        internal PointF[] Polygon(Canvas c) { return points.Select(p => c.P(p[0], p[1])).ToArray(); }
        internal override void Draw(Canvas c)
        {
            if (Clipping || points.Count < 2) return;
            using (var b = new SolidBrush(Fill)) c.G.FillPolygon(b, Polygon(c));
            // The outline is always a thin black pen and the fill a single colour; Illustrator
            // draws a path with its own stroke colour and stroke width.
            if (Stroked) c.G.DrawPolygon(Pens.Black, Polygon(c));
        }
        internal override Dictionary<string, object> Write(Pack pack)
        {
            var o = base.Write(pack);
            o["points"] = points; o["fill"] = ColorTranslator.ToHtml(Fill); o["stroked"] = Stroked; o["clipping"] = Clipping;
            return o;
        }
        internal override void ReadOwn(Dictionary<string, object> o, Pack pack)
        {
            points = ((object[])o["points"]).Select(Pack.Numbers).ToList();
            Fill = ColorTranslator.FromHtml((string)o["fill"]); Stroked = (bool)o["stroked"]; Clipping = (bool)o["clipping"];
        }
    }

    public class PlacedItem : PageItem
    {
        byte[] picture;
        string source = "";
        double[] box = { 0, 0, 0, 0 };
        public override string Typename { get { return "PlacedItem"; } }

        /// <summary>The picture's file; setting it places the picture at one point a pixel.</summary>
        public AiFile File
        {
            get { return new AiFile(source); }
            set
            {
                picture = System.IO.File.ReadAllBytes(value.FsName);
                source = value.FsName;
                // The box is always one point per pixel, whatever resolution the picture file
                // records; Illustrator sizes a placed picture by its resolution, so only 72 ppi
                // pictures come out at the same size in both.
                using (var b = Picture()) box = new double[] { 0, b.Height, b.Width, 0 };
            }
        }

        Bitmap Picture() { return new Bitmap(new MemoryStream(picture)); }
        internal override double[] Bounds() { return (double[])box.Clone(); }
        internal override void Apply(double sx, double sy, double dx, double dy)
        {
            box = new[] { box[0] * sx + dx, box[1] * sy + dy, box[2] * sx + dx, box[3] * sy + dy };
        }
        internal override void Draw(Canvas c)
        {
            PointF a = c.P(box[0], box[1]), z = c.P(box[2], box[3]);
            using (var b = Picture())
            {
                c.G.InterpolationMode = InterpolationMode.HighQualityBicubic;
                c.G.DrawImage(b, new RectangleF(a.X, a.Y, z.X - a.X, z.Y - a.Y));
            }
        }
        internal override Dictionary<string, object> Write(Pack pack)
        {
            var o = base.Write(pack);
            string entry = "pictures/" + (pack.Pictures.Count + 1) + Path.GetExtension(source);
            pack.Pictures[entry] = picture;
            o["file"] = source; o["picture"] = entry; o["box"] = box;
            return o;
        }
        internal override void ReadOwn(Dictionary<string, object> o, Pack pack)
        {
            source = (string)o["file"]; picture = pack.Pictures[(string)o["picture"]]; box = Pack.Numbers(o["box"]);
        }
    }

    public class GroupItem : PageItem
    {
        internal readonly List<PageItem> Children = new List<PageItem>();
        bool clipped;
        public override string Typename { get { return "GroupItem"; } }

        /// <summary>Setting it makes the group's top item, a path, its clipping mask.</summary>
        public bool Clipped
        {
            get { return clipped; }
            set
            {
                var mask = Children.FirstOrDefault() as PathItem;
                if (value && mask == null) throw new Exception("A clipping mask needs a path on top of the group.");
                if (value) mask.Clipping = true;
                clipped = value;
            }
        }

        internal void Add(PageItem it)
        {
            Children.Insert(0, it);
            it.Container = Children;
            it.Parent = this;
        }

        internal static IEnumerable<PageItem> Flatten(List<PageItem> items)
        {
            foreach (var it in items)
            {
                yield return it;
                var g = it as GroupItem;
                if (g != null) foreach (var inner in Flatten(g.Children)) yield return inner;
            }
        }

        internal static double[] Union(List<PageItem> items)
        {
            if (items.Count == 0) return new double[4];
            var all = items.Select(i => i.Bounds()).ToList();
            return new[] { all.Min(b => b[0]), all.Max(b => b[1]), all.Max(b => b[2]), all.Min(b => b[3]) };
        }

        internal override double[] Bounds() { return clipped ? Children[0].Bounds() : Union(Children); }
        internal override void Apply(double sx, double sy, double dx, double dy) { foreach (var c in Children) c.Apply(sx, sy, dx, dy); }
        internal override void Draw(Canvas c)
        {
            var state = c.G.Save();
            if (clipped)
                using (var path = new GraphicsPath())
                {
                    path.AddPolygon(((PathItem)Children[0]).Polygon(c));
                    c.G.SetClip(path, CombineMode.Intersect);
                }
            for (int i = Children.Count - 1; i >= 0; i--) Children[i].Draw(c);
            c.G.Restore(state);
        }
        internal override Dictionary<string, object> Write(Pack pack)
        {
            var o = base.Write(pack);
            o["clipped"] = clipped; o["items"] = Children.Select(i => i.Write(pack)).ToList();
            return o;
        }
        internal override void ReadOwn(Dictionary<string, object> o, Pack pack)
        {
            foreach (var i in Enumerable.Reverse((object[])o["items"])) Add(Read(i, pack));
            clipped = (bool)o["clipped"];
        }
    }

    /// <summary>Point text: one line, its top-left corner at (left, top).</summary>
    public class TextFrame : PageItem
    {
        internal string Family = FontFamily.GenericSansSerif.Name;
        internal double Size = 12;
        internal Color Color = Color.Black;
        double left, top;
        public override string Typename { get { return "TextFrame"; } }
        public string Contents { get; set; } = "";
        public TextRange TextRange { get { return new TextRange(this); } }

        Font MakeFont(double px) { return new Font(Family, (float)Math.Max(0.1, px), GraphicsUnit.Pixel); }
        internal override double[] Bounds()
        {
            SizeF s;
            using (var b = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(b))
            using (var f = MakeFont(Size))
                s = g.MeasureString(Contents, f, PointF.Empty, StringFormat.GenericTypographic);
            return new[] { left, top, left + s.Width, top - s.Height };
        }
        internal override void Apply(double sx, double sy, double dx, double dy)
        {
            left = left * sx + dx; top = top * sy + dy; Size *= Math.Abs(sy);
        }
        internal override void Draw(Canvas c)
        {
            using (var f = MakeFont(Size * c.Sy))
            using (var b = new SolidBrush(Color))
                c.G.DrawString(Contents, f, b, c.P(left, top), StringFormat.GenericTypographic);
        }
        internal override Dictionary<string, object> Write(Pack pack)
        {
            var o = base.Write(pack);
            o["contents"] = Contents; o["font"] = Family; o["size"] = Size; o["color"] = ColorTranslator.ToHtml(Color); o["left"] = left; o["top"] = top;
            return o;
        }
        internal override void ReadOwn(Dictionary<string, object> o, Pack pack)
        {
            Contents = (string)o["contents"]; Family = (string)o["font"]; Size = Convert.ToDouble(o["size"]);
            Color = ColorTranslator.FromHtml((string)o["color"]); left = Convert.ToDouble(o["left"]); top = Convert.ToDouble(o["top"]);
        }
    }

    public class TextRange
    {
        internal TextRange(TextFrame f) { CharacterAttributes = new CharacterAttributes(f); }
        public CharacterAttributes CharacterAttributes { get; }
    }

    public class CharacterAttributes
    {
        readonly TextFrame f;
        internal CharacterAttributes(TextFrame f) { this.f = f; }
        public TextFont TextFont { get { return new TextFont(f.Family); } set { f.Family = value.Family; } }
        public RGBColor FillColor
        {
            get { return new RGBColor { Red = f.Color.R, Green = f.Color.G, Blue = f.Color.B }; }
            set { f.Color = value.Color; }
        }
        public double Size { get { return f.Size; } set { f.Size = value; } }
    }

    public class Tags : Items<Tag>
    {
        internal Tags() : base(new Tag[0]) { }
        public Tag Add() { var t = new Tag(); List.Add(t); return t; }
    }

    public class Tag
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        internal void Set(string name, string value) { Name = name; Value = value; }
    }
}
