// STAND-IN for CorelDRAW's automation objects, for the tests: layers, shapes (rectangles, pictures,
// artistic text, groups), PowerClip containers, fills, outlines and the bitmap trace, as CorelHost,
// CorelSide*.cs and Designer*.cs call them (see CorelStandIn.cs). Lengths are inches, Y grows upward:
// a shape is its left edge, top edge, width and height.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace StandIns
{
    public class Layer
    {
        readonly Page page;
        internal readonly List<Shape> shapes = new List<Shape>();
        internal readonly string Name;
        internal Layer(Page page, string name) { this.page = page; Name = name; }

        Document Doc { get { return page.Doc; } }

        Shape Add(Shape s) { shapes.Add(s); Doc.ActiveShape = s; Doc.Dirty = true; return s; }

        public Shape CreateRectangle(double left, double top, double right, double bottom)
        {
            return Add(new Shape(Doc, shapes, Shape.Rectangle) { left = Math.Min(left, right), top = Math.Max(top, bottom), w = Math.Abs(right - left), h = Math.Abs(top - bottom),
                outlineWidth = 0.003, outlineColor = Color.Black });
        }

        /// <summary>A line of text whose baseline-left is (left, bottom), at size points (72 points an inch); its box is the ink of the letters.</summary>
        public Shape CreateArtisticText(double left, double bottom, string text, int language, int charSet, string font, double size)
        {
            // The language and charSet arguments are not read here, whereas CorelDRAW uses them to
            // set the text's language and character set.
            var s = new Shape(Doc, shapes, Shape.Text) { text = text, font = font, fill = Color.Black };
            var ink = s.TextPath(100).GetBounds();
            s.w = ink.Width / 100 * size / 72; s.h = ink.Height / 100 * size / 72;
            s.left = left; s.top = bottom + s.h;
            return Add(s);
        }

        /// <summary>PNG and JPEG come in as one picture at its own resolution, SVG as a group of its rectangles (96 px an inch).</summary>
        public void Import(string file, int filter, object options)
        {
            // The filter and options arguments are ignored and the format is picked from the
            // file's extension alone, whereas CorelDRAW's Import uses the filter argument to
            // choose its import filter.
            if (Path.GetExtension(file).Equals(".svg", StringComparison.OrdinalIgnoreCase)) { Add(Svg(file)); return; }
            byte[] bytes = File.ReadAllBytes(file);
            var s = new Shape(Doc, shapes, Shape.Picture) { picture = bytes };
            using (var img = new Bitmap(new MemoryStream(bytes)))
            {
                float dpi = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96;
                s.w = img.Width / dpi; s.h = img.Height / dpi;
            }
            s.top = s.h;
            Add(s);
        }

        Shape Svg(string file)
        {
            var xml = new XmlDocument();
            xml.Load(file);
            Func<XmlElement, string, double> num = (e, a) =>
            {
                double v;
                return double.TryParse(e.GetAttribute(a).Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v / 96 : 0;
            };
            double height = num(xml.DocumentElement, "height");
            var group = new Shape(Doc, shapes, Shape.Group);
            foreach (XmlElement r in xml.GetElementsByTagName("rect"))
            {
                var s = new Shape(Doc, group.kids, Shape.Rectangle) { left = num(r, "x"), top = height - num(r, "y"), w = num(r, "width"), h = num(r, "height") };
                string fill = r.GetAttribute("fill");
                if (fill.StartsWith("#")) s.fill = ColorTranslator.FromHtml(fill);
                group.kids.Add(s);
            }
            if (group.kids.Count == 0) throw new IOException("nothing to import in " + file);
            return group;
        }
    }

    public class Shape
    {
        internal const int Rectangle = 1, Picture = 5, Text = 6, Group = 7;
        readonly Document doc;
        internal List<Shape> owner;
        internal readonly int type;
        internal double left, top, w, h, outlineWidth;
        internal Color? fill, outlineColor;
        internal byte[] picture;
        internal string text, font;
        internal readonly List<Shape> kids = new List<Shape>(), clip = new List<Shape>();

        internal Shape(Document doc, List<Shape> owner, int type, int id = 0)
        {
            this.doc = doc; this.owner = owner; this.type = type;
            StaticID = id > 0 ? id : ++doc.nextId;
        }

        public int StaticID { get; }
        public string Name { get; set; } = "";
        public int Type { get { return type; } }
        public double LeftX { get { return Box().Left; } }
        public double TopY { get { return Box().Top; } }
        public double SizeWidth { get { return Box().Width; } }
        public double SizeHeight { get { return Box().Height; } }
        public Fill Fill { get { return new Fill(this); } }
        public Outline Outline { get { return new Outline(this); } }
        public Items<Shape> Shapes { get { return type == Group ? new Items<Shape>(() => kids) : null; } }
        public PowerClip PowerClip { get { return clip.Count > 0 ? new PowerClip(this) : null; } }
        public Picture Bitmap { get { return type == Picture ? new Picture(this) : null; } }

        /// <summary>Left, top, width, height; a group's is the box around its members.</summary>
        internal Box Box()
        {
            if (type != Group) return new Box(left, top, w, h);
            double l = kids.Min(k => k.Box().Left), t = kids.Max(k => k.Box().Top);
            return new Box(l, t, kids.Max(k => k.Box().Left + k.Box().Width) - l, t - kids.Min(k => k.Box().Top - k.Box().Height));
        }

        /// <summary>Moves and scales the shape, its members and its PowerClip contents: x' = ox + (x - ox) * sx, y likewise.</summary>
        void Transform(double ox, double oy, double sx, double sy)
        {
            left = ox + (left - ox) * sx; top = oy + (top - oy) * sy; w *= sx; h *= sy;
            foreach (var s in kids.Concat(clip)) s.Transform(ox, oy, sx, sy);
            doc.Dirty = true;
        }

        public void SetSize(double width, double height)
        {
            var b = Box();
            Transform(b.Left, b.Top, b.Width > 0 ? width / b.Width : 1, b.Height > 0 ? height / b.Height : 1);
        }

        public void Move(double dx, double dy) { Shift(dx, dy); doc.Dirty = true; }

        void Shift(double dx, double dy)
        {
            left += dx; top += dy;
            foreach (var s in kids.Concat(clip)) s.Shift(dx, dy);
        }

        public void Delete()
        {
            if (!owner.Remove(this)) throw new InvalidOperationException("shape " + StaticID + " is already deleted");
            doc.selection.Remove(this);
            doc.Dirty = true;
        }

        public void AddToSelection() { if (!doc.selection.Contains(this)) doc.selection.Add(this); }

        /// <summary>Puts this shape inside the container's PowerClip, where it stays in place and is seen only within the container.</summary>
        public void AddToPowerClip(Shape container)
        {
            if (container == this || container.type == Group) throw new InvalidOperationException("a PowerClip needs a closed shape as its container");
            owner.Remove(this);
            owner = container.clip;
            container.clip.Add(this);
            doc.Dirty = true;
        }

        internal GraphicsPath TextPath(float em)
        {
            var path = new GraphicsPath();
            FontFamily family;
            try { family = new FontFamily(font); } catch { family = FontFamily.GenericSansSerif; }
            path.AddString(text ?? "", family, (int)FontStyle.Regular, em, new PointF(0, 0), StringFormat.GenericTypographic);
            return path;
        }

        internal Shape Copy(List<Shape> into)
        {
            var s = new Shape(doc, into, type) { Name = Name, left = left, top = top, w = w, h = h, fill = fill, outlineWidth = outlineWidth, outlineColor = outlineColor,
                picture = picture, text = text, font = font };
            foreach (var k in kids) s.kids.Add(k.Copy(s.kids));
            foreach (var k in clip) s.clip.Add(k.Copy(s.clip));
            return s;
        }

        internal Dictionary<string, object> Write(Action<string, byte[]> picture)
        {
            Func<Color?, string> hex = c => c == null ? null : ColorTranslator.ToHtml(c.Value);
            var d = new Dictionary<string, object> { { "id", StaticID }, { "type", type }, { "name", Name }, { "l", left }, { "t", top }, { "w", w }, { "h", h },
                { "fill", hex(fill) }, { "ow", outlineWidth }, { "oc", hex(outlineColor) }, { "text", text }, { "font", font },
                { "kids", kids.Select(k => k.Write(picture)).ToList() }, { "clip", clip.Select(k => k.Write(picture)).ToList() } };
            if (this.picture != null) { d["pic"] = "content/bitmaps/" + StaticID + ".bin"; picture((string)d["pic"], this.picture); }
            return d;
        }

        internal static Shape Read(Document doc, Dictionary<string, object> d, List<Shape> owner, Func<string, byte[]> picture)
        {
            Func<string, double> n = k => Convert.ToDouble(d[k], CultureInfo.InvariantCulture);
            Func<string, Color?> color = k => d[k] == null ? (Color?)null : ColorTranslator.FromHtml((string)d[k]);
            var s = new Shape(doc, owner, (int)d["type"], (int)d["id"]) { Name = (string)d["name"], left = n("l"), top = n("t"), w = n("w"), h = n("h"),
                fill = color("fill"), outlineWidth = n("ow"), outlineColor = color("oc"), text = (string)d["text"], font = (string)d["font"] };
            if (d.ContainsKey("pic")) s.picture = picture((string)d["pic"]);
            foreach (Dictionary<string, object> k in (object[])d["kids"]) s.kids.Add(Read(doc, k, s.kids, picture));
            foreach (Dictionary<string, object> k in (object[])d["clip"]) s.clip.Add(Read(doc, k, s.clip, picture));
            return s;
        }

        internal Document Doc { get { return doc; } }
    }

    internal struct Box
    {
        public readonly double Left, Top, Width, Height;
        public Box(double l, double t, double w, double h) { Left = l; Top = t; Width = w; Height = h; }
    }

    /// <summary>Shapes taken together: the selection, or what a trace made.</summary>
    public class ShapeRange
    {
        readonly List<Shape> shapes;
        internal ShapeRange(List<Shape> shapes) { this.shapes = shapes; }

        public int Count { get { return shapes.Count; } }
        public double SizeWidth { get { return shapes.Count == 0 ? 0 : shapes.Max(s => s.Box().Left + s.Box().Width) - shapes.Min(s => s.Box().Left); } }
        public double SizeHeight { get { return shapes.Count == 0 ? 0 : shapes.Max(s => s.Box().Top) - shapes.Min(s => s.Box().Top - s.Box().Height); } }
        public void AddToPowerClip(Shape container) { foreach (var s in shapes) s.AddToPowerClip(container); }
    }

    /// <summary>What a container shape holds, each content in place and seen only within the container.</summary>
    public class PowerClip
    {
        readonly Shape container;
        internal PowerClip(Shape container) { this.container = container; }
        public Items<Shape> Shapes { get { return new Items<Shape>(() => container.clip); } }
    }

    public class Fill
    {
        readonly Shape s;
        internal Fill(Shape s) { this.s = s; }
        public void ApplyUniformFill(RgbColor color) { s.fill = color.C; s.Doc.Dirty = true; }
    }

    public class Outline
    {
        readonly Shape s;
        internal Outline(Shape s) { this.s = s; }
        public double Width { get { return s.outlineWidth; } set { s.outlineWidth = value; } }
        /// <summary>Width in inches; the style is not drawn by the stand-in.</summary>
        public void SetProperties(double width, object style, RgbColor color) { s.outlineWidth = width; s.outlineColor = color.C; s.Doc.Dirty = true; }
    }

    /// <summary>A picture shape's bitmap.</summary>
    public class Picture
    {
        readonly Shape s;
        internal Picture(Shape s) { this.s = s; }
        /// <summary>
        /// traceType is ignored, so every trace type gives the same colour grid, whereas in
        /// CorelDRAW it selects the tracing method.
        /// </summary>
        public TraceSettings Trace(int traceType) { return new TraceSettings(s); }
    }

    /// <summary>The trace of one picture, made when it finishes: the picture's colours on a coarse grid
    /// (at most 48 cells its longer side, 6 levels a channel), one filled rectangle per run of a colour
    /// along a row, on the active layer; transparent cells stay empty.</summary>
    public class TraceSettings
    {
        readonly Shape s;
        internal TraceSettings(Shape s) { this.s = s; }

        public ShapeRange Finish()
        {
            var layer = s.Doc.ActiveLayer;
            var made = new List<Shape>();
            using (var img = new Bitmap(new MemoryStream(s.picture)))
            {
                double k = Math.Min(1.0, 48.0 / Math.Max(img.Width, img.Height));
                int gw = Math.Max(1, (int)Math.Round(img.Width * k)), gh = Math.Max(1, (int)Math.Round(img.Height * k));
                using (var small = new Bitmap(img, gw, gh))
                {
                    Func<int, int, Color?> at = (x, y) =>
                    {
                        var c = small.GetPixel(x, y);
                        Func<int, int> q = v => (int)Math.Round(v * 5 / 255.0) * 51;
                        return c.A < 128 ? (Color?)null : Color.FromArgb(q(c.R), q(c.G), q(c.B));
                    };
                    var b = s.Box();
                    double cw = b.Width / gw, ch = b.Height / gh;
                    for (int y = 0; y < gh; y++)
                        for (int x = 0, run; x < gw; x += run)
                        {
                            var c = at(x, y);
                            for (run = 1; x + run < gw && at(x + run, y) == c; run++) { }
                            if (c == null) continue;
                            var r = layer.CreateRectangle(b.Left + x * cw, b.Top - y * ch, b.Left + (x + run) * cw, b.Top - (y + 1) * ch);
                            r.fill = c; r.outlineWidth = 0; r.outlineColor = null;
                            made.Add(r);
                        }
                }
            }
            return new ShapeRange(made);
        }
    }
}
