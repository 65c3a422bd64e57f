// STAND-IN for Photoshop's documents and layers, for the tests (see PhotoshopStandIn.cs): pixel
// layers (a picture and its place), text layers drawn from their text item, layer sets, clipping
// (a "grouped" layer shows only where the layer under it has pixels). Its .psd is its own format:
// a zip of document.json and one PNG per pixel layer. PNG export draws the layers with
// System.Drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace StandIns
{
    public class PsDocument
    {
        internal PsApp app;
        internal string file;
        internal int W, H, nextId = 1;
        public double resolution { get; private set; }
        public readonly PsLayers layers;

        public PsDocument(int width, int height, double resolution)
        {
            W = width; H = height; this.resolution = resolution;
            layers = new PsLayers(this, this);
        }

        /// <summary>For tests: a pixel layer on top.</summary>
        public PsLayer Add(string name, Bitmap pixels, int x, int y, bool background = false)
        {
            var l = new PsLayer(this, this) { id = nextId++, name = name, pixels = new Bitmap(pixels), x = x, y = y, isBackgroundLayer = background };
            layers.items.Insert(0, l);
            return l;
        }

        /// <summary>Every layer, sets' layers included, top first.</summary>
        public List<PsLayer> All() { var l = new List<PsLayer>(); Flatten(layers, l); return l; }
        static void Flatten(PsLayers container, List<PsLayer> into)
        {
            foreach (var l in container.items) { into.Add(l); if (l.layers != null) Flatten(l.layers, into); }
        }

        public string name { get { return file == null ? "Untitled-1" : Path.GetFileName(file); } }
        public PsFile fullName { get { if (file == null) throw new Exception("The document has not yet been saved."); return new PsFile(file); } }
        /// <summary>
        /// Width and height always come back in pixels here, whatever preferences.rulerUnits says;
        /// Photoshop reports them in the current ruler units.
        /// </summary>
        public UnitValue width { get { return new UnitValue(W); } }
        public UnitValue height { get { return new UnitValue(H); } }
        /// <summary>
        /// This is the same list as layers, layer sets included; Photoshop's artLayers holds art
        /// layers only.
        /// </summary>
        public PsLayers artLayers { get { return layers; } }

        public PsDocument duplicate()
        {
            var m = new MemoryStream();
            Write(m);
            m.Position = 0;
            var d = Read(m);
            app.Add(d);
            return d;
        }

        /// <summary>
        /// Only the bounds are taken; Photoshop's crop also accepts an angle, width and height.
        /// </summary>
        public void crop(object bounds)
        {
            var b = ((IEnumerable)bounds).Cast<object>().Select(Convert.ToDouble).ToArray();
            foreach (var l in All()) l.Move(-b[0], -b[1]);
            W = (int)Math.Round(b[2] - b[0]); H = (int)Math.Round(b[3] - b[1]);
        }

        /// <summary>
        /// Only a width and height in pixels are taken; Photoshop's resizeImage also takes a
        /// resolution and a resample method.
        /// </summary>
        public void resizeImage(double width, double height)
        {
            double sx = width / W, sy = height / H;
            foreach (var l in All().Where(l => l.layers == null)) l.Scale(sx, sy, 0, 0);
            W = (int)Math.Round(width); H = (int)Math.Round(height);
        }

        /// <summary>
        /// Any options other than PNGSaveOptions, null included, give the zip format above;
        /// Photoshop writes the format the options name.
        /// </summary>
        public void saveAs(PsFile to, object options, bool asCopy = false)
        {
            if (options is PNGSaveOptions) using (var b = Render()) b.Save(to.fsName, ImageFormat.Png);
            else using (var f = File.Create(to.fsName)) Write(f);
            if (!asCopy) file = to.fsName;
        }

        public void save() { using (var f = File.Create(fullName.fsName)) Write(f); }

        /// <summary>
        /// The saving argument is ignored and nothing is ever written, so every close acts like
        /// SaveOptions.DONOTSAVECHANGES.
        /// </summary>
        public void close(string saving)
        {
            app.documents.items.Remove(this);
            if (app.active == this) app.active = app.documents.items.LastOrDefault();
        }

        // ------------------------------------------------------------------ files
        internal static PsDocument Open(string path)
        {
            if (Path.GetExtension(path).ToLowerInvariant() == ".psd")
                try { using (var f = File.OpenRead(path)) { var d = Read(f); d.file = path; return d; } }
                catch (InvalidDataException) { throw new Exception("Could not open " + Path.GetFileName(path) + " because it is not a Photoshop document."); }
            Bitmap pic;
            try { pic = new Bitmap(new MemoryStream(File.ReadAllBytes(path))); }
            catch (ArgumentException) { throw new Exception("Could not open " + Path.GetFileName(path) + " because it is not the right kind of document."); }
            using (pic)
            {
                // The resolution is always 72 here, while Photoshop takes it from the file when
                // the file records one.
                var doc = new PsDocument(pic.Width, pic.Height, 72) { file = path };
                doc.Add("Layer 0", pic, 0, 0);
                return doc;
            }
        }

        public static PsDocument Read(string file) { using (var f = File.OpenRead(file)) { var d = Read(f); d.file = file; return d; } }

        static PsDocument Read(Stream s)
        {
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read, true))
            {
                Func<string, Stream> entry = n => zip.GetEntry(n).Open();
                Dictionary<string, object> j;
                using (var r = new StreamReader(entry("document.json"))) j = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(r.ReadToEnd());
                var d = new PsDocument(Convert.ToInt32(j["width"]), Convert.ToInt32(j["height"]), Convert.ToDouble(j["resolution"])) { nextId = Convert.ToInt32(j["nextId"]) };
                ReadLayers(d, d, d.layers, (object[])j["layers"], entry);
                return d;
            }
        }

        static void ReadLayers(PsDocument d, object owner, PsLayers into, object[] list, Func<string, Stream> entry)
        {
            foreach (Dictionary<string, object> o in list)
            {
                var l = new PsLayer(d, owner) { id = Convert.ToInt32(o["id"]), name = (string)o["name"], isBackgroundLayer = (bool)o["background"],
                    grouped = (bool)o["grouped"], x = Convert.ToDouble(o["x"]), y = Convert.ToDouble(o["y"]) };
                if (o.ContainsKey("png")) using (var s = entry((string)o["png"])) using (var m = new MemoryStream()) { s.CopyTo(m); using (var b = new Bitmap(m)) l.pixels = new Bitmap(b); }
                if (o.ContainsKey("text")) l.text = PsTextItem.From((Dictionary<string, object>)o["text"]);
                if (o.ContainsKey("layers")) { l.layers = new PsLayers(d, l); ReadLayers(d, l, l.layers, (object[])o["layers"], entry); }
                into.items.Add(l);
            }
        }

        void Write(Stream s)
        {
            using (var zip = new ZipArchive(s, ZipArchiveMode.Create, true))
            {
                var j = new Dictionary<string, object> { { "width", W }, { "height", H }, { "resolution", resolution }, { "nextId", nextId }, { "layers", WriteLayers(layers, zip) } };
                using (var w = new StreamWriter(zip.CreateEntry("document.json").Open())) w.Write(new JavaScriptSerializer().Serialize(j));
            }
        }

        static List<object> WriteLayers(PsLayers container, ZipArchive zip)
        {
            var list = new List<object>();
            foreach (var l in container.items)
            {
                var o = new Dictionary<string, object> { { "id", l.id }, { "name", l.name }, { "background", l.isBackgroundLayer }, { "grouped", l.grouped }, { "x", l.x }, { "y", l.y } };
                if (l.pixels != null)
                {
                    o["png"] = "layer" + l.id + ".png";
                    using (var m = new MemoryStream()) { l.pixels.Save(m, ImageFormat.Png); using (var e = zip.CreateEntry((string)o["png"]).Open()) m.WriteTo(e); }
                }
                if (l.text != null) o["text"] = l.text.ToJson();
                if (l.layers != null) o["layers"] = WriteLayers(l.layers, zip);
                list.Add(o);
            }
            return list;
        }

        // ------------------------------------------------------------------ drawing
        /// <summary>The document as one picture: layers bottom to top, each clipped layer shown only
        /// where the base layer under it has pixels.</summary>
        public Bitmap Render()
        {
            var canvas = new int[W * H];
            int[] group = null, baseAlpha = null;
            foreach (var l in All().Where(l => l.layers == null).Reverse())
            {
                var px = Raster(l);
                if (px == null) continue;
                if (l.grouped && group != null)
                {
                    for (int i = 0; i < px.Length; i++) px[i] = (px[i] & 0xFFFFFF) | (((int)((uint)px[i] >> 24) * baseAlpha[i] / 255) << 24);
                    Over(group, px);
                    continue;
                }
                if (group != null) Over(canvas, group);
                group = px;
                baseAlpha = px.Select(c => (int)((uint)c >> 24)).ToArray();
            }
            if (group != null) Over(canvas, group);
            var b = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            var d = b.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(canvas, 0, d.Scan0, canvas.Length);
            b.UnlockBits(d);
            return b;
        }

        // One layer's pixels on the whole canvas (ARGB), or null when it has none.
        int[] Raster(PsLayer l)
        {
            int x, y;
            using (var ink = l.Ink(out x, out y))
            {
                if (ink == null) return null;
                using (var b = new Bitmap(W, H, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(b)) g.DrawImage(ink, new Rectangle(x, y, ink.Width, ink.Height));
                    return Pixels(b);
                }
            }
        }

        internal static int[] Pixels(Bitmap b)
        {
            var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new int[b.Width * b.Height];
            Marshal.Copy(d.Scan0, px, 0, px.Length);
            b.UnlockBits(d);
            return px;
        }

        static void Over(int[] dst, int[] src)
        {
            for (int i = 0; i < dst.Length; i++)
            {
                uint s = (uint)src[i], t = (uint)dst[i];
                int sa = (int)(s >> 24), ta = (int)(t >> 24) * (255 - sa) / 255, oa = sa + ta;
                if (sa == 0) continue;
                if (sa == 255) { dst[i] = src[i]; continue; }
                int c = oa << 24;
                for (int k = 0; k < 24; k += 8) c |= (((int)(s >> k & 255) * sa + (int)(t >> k & 255) * ta) / oa) << k;
                dst[i] = c;
            }
        }
    }

    public class PsLayers : PsList<PsLayer>
    {
        readonly PsDocument doc;
        readonly object owner;
        internal PsLayers(PsDocument doc, object owner) { this.doc = doc; this.owner = owner; }

        /// <summary>A new empty pixel layer on top.</summary>
        public PsLayer add()
        {
            var l = new PsLayer(doc, owner) { id = doc.nextId++ };
            l.name = "Layer " + l.id;
            items.Insert(0, l);
            return l;
        }
    }

    public class PsLayer
    {
        internal PsDocument doc;
        internal object owner;                 // the document or layer set holding it
        internal Bitmap pixels;                // a pixel layer's picture, its top-left at x, y
        internal double x, y;
        internal PsTextItem text;
        public PsLayers layers;                // a layer set's layers (null for other layers)

        internal PsLayer(PsDocument doc, object owner) { this.doc = doc; this.owner = owner; }

        public int id { get; internal set; }
        public string name { get; set; }
        public bool grouped { get; set; }
        public bool isBackgroundLayer { get; internal set; }
        public object parent { get { return owner; } }
        public string typename { get { return layers != null ? "LayerSet" : "ArtLayer"; } }

        public string kind
        {
            get { return text != null ? "LayerKind.TEXT" : "LayerKind.NORMAL"; }
            set { if (value == "LayerKind.TEXT" && text == null) { text = new PsTextItem(); pixels = null; } }
        }

        public PsTextItem textItem { get { if (text == null) throw new Exception("The layer is not a text layer."); return text; } }

        PsLayers Siblings { get { return owner is PsDocument ? ((PsDocument)owner).layers : ((PsLayer)owner).layers; } }

        /// <summary>[left, top, right, bottom] of its visible pixels.</summary>
        public UnitValue[] bounds
        {
            get
            {
                var b = Box();
                return new[] { new UnitValue(b[0]), new UnitValue(b[1]), new UnitValue(b[2]), new UnitValue(b[3]) };
            }
        }

        double[] Box()
        {
            int ox, oy;
            using (var ink = Ink(out ox, out oy))
            {
                if (ink == null) return new double[4];
                var px = PsDocument.Pixels(ink);
                int l = ink.Width, t = ink.Height, r = -1, btm = -1;
                for (int i = 0; i < px.Length; i++)
                    if ((uint)px[i] >> 24 != 0)
                    {
                        int cx = i % ink.Width, cy = i / ink.Width;
                        l = Math.Min(l, cx); t = Math.Min(t, cy); r = Math.Max(r, cx); btm = Math.Max(btm, cy);
                    }
                return r < 0 ? new double[4] : new double[] { ox + l, oy + t, ox + r + 1, oy + btm + 1 };
            }
        }

        /// <summary>Its pixels (a copy) and their top-left corner; null when it has none.</summary>
        internal Bitmap Ink(out int ox, out int oy)
        {
            ox = (int)Math.Round(x); oy = (int)Math.Round(y);
            if (pixels != null) return new Bitmap(pixels);
            return text == null || text.contents.Length == 0 ? null : text.Draw(doc.resolution, out ox, out oy);
        }

        /// <summary>
        /// relativeObject must be a document, and a layer fails the cast, though Photoshop accepts
        /// one; insertionLocation is ignored, so the copy always goes on top.
        /// </summary>
        public PsLayer duplicate(object relativeObject, string insertionLocation)
        {
            var to = (PsDocument)relativeObject;
            int ox, oy;
            var c = new PsLayer(to, to) { id = to.nextId++, name = name, x = x, y = y, text = text == null ? null : PsTextItem.From(text.ToJson()) };
            if (pixels != null) c.pixels = Ink(out ox, out oy);
            to.layers.items.Insert(0, c);
            return c;
        }

        /// <summary>Just above the given layer (ElementPlacement.PLACEBEFORE).</summary>
        public void move(PsLayer relativeObject, string insertionLocation)
        {
            Siblings.items.Remove(this);
            var list = relativeObject.Siblings.items;
            list.Insert(list.IndexOf(relativeObject), this);
            owner = relativeObject.owner;
        }

        /// <summary>
        /// Any anchor other than TOPLEFT is treated as MIDDLECENTER; Photoshop honours all nine
        /// anchor positions.
        /// </summary>
        public void resize(double horizontal, double vertical, string anchor = "AnchorPosition.MIDDLECENTER")
        {
            var b = Box();
            bool tl = anchor == "AnchorPosition.TOPLEFT";
            Scale(horizontal / 100, vertical / 100, tl ? b[0] : (b[0] + b[2]) / 2, tl ? b[1] : (b[1] + b[3]) / 2);
        }

        // Scales about (ax, ay): a picture stretches, a text grows with its height.
        internal void Scale(double sx, double sy, double ax, double ay)
        {
            if (text != null)
            {
                text.size *= sy;
                text.x = ax + (text.x - ax) * sx; text.y = ay + (text.y - ay) * sy;
                return;
            }
            if (pixels == null) return;
            var b = Box();
            if (b[2] <= b[0]) return;
            int w = Math.Max(1, (int)Math.Round((b[2] - b[0]) * sx)), h = Math.Max(1, (int)Math.Round((b[3] - b[1]) * sy));
            var n = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(n))
            using (var wrap = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                wrap.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(pixels, new Rectangle(0, 0, w, h), (float)(b[0] - x), (float)(b[1] - y), (float)(b[2] - b[0]), (float)(b[3] - b[1]), GraphicsUnit.Pixel, wrap);
            }
            pixels.Dispose();
            pixels = n;
            x = ax + (b[0] - ax) * sx; y = ay + (b[1] - ay) * sy;
        }

        public void translate(double dx, double dy) { Move(dx, dy); }

        internal void Move(double dx, double dy)
        {
            x += dx; y += dy;
            if (text != null) { text.x += dx; text.y += dy; }
        }

        public void remove() { Siblings.items.Remove(this); }
    }

    /// <summary>A text layer's text: one line, its baseline through position.</summary>
    public class PsTextItem
    {
        internal double x, y;
        public string contents { get; set; } = "";
        public string font { get; set; } = "ArialMT";
        public double size { get; set; } = 12;            // points
        public string justification { get; set; } = "Justification.LEFT";
        public SolidColor color { get; set; } = new SolidColor();

        public object position
        {
            get { return new object[] { new UnitValue(x), new UnitValue(y) }; }
            set { var p = ((IEnumerable)value).Cast<object>().Select(Convert.ToDouble).ToArray(); x = p[0]; y = p[1]; }
        }

        internal Bitmap Draw(double resolution, out int ox, out int oy)
        {
            var family = PsFont.Family(font);
            float px = (float)Math.Max(1, size * resolution / 72);
            using (var f = new Font(family, px, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                SizeF sz;
                using (var probe = new Bitmap(1, 1)) using (var g = Graphics.FromImage(probe)) sz = g.MeasureString(contents, f);
                var b = new Bitmap(Math.Max(1, (int)Math.Ceiling(sz.Width)), Math.Max(1, (int)Math.Ceiling(sz.Height)), PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(b))
                using (var brush = new SolidBrush(ColorTranslator.FromHtml("#" + color.rgb.hexValue)))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    g.DrawString(contents, f, brush, 0, 0);
                }
                double ascent = px * family.GetCellAscent(FontStyle.Regular) / family.GetEmHeight(FontStyle.Regular);
                // Only CENTER shifts the text; RIGHT and every other justification draw as
                // left-aligned, unlike Photoshop.
                ox = (int)Math.Round(justification == "Justification.CENTER" ? x - b.Width / 2.0 : x);
                oy = (int)Math.Round(y - ascent);
                return b;
            }
        }

        internal Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object> { { "contents", contents }, { "font", font }, { "size", size }, { "justification", justification },
                { "color", color.rgb.hexValue }, { "x", x }, { "y", y } };
        }

        internal static PsTextItem From(Dictionary<string, object> j)
        {
            var t = new PsTextItem { contents = (string)j["contents"], font = (string)j["font"], size = Convert.ToDouble(j["size"]),
                justification = (string)j["justification"], x = Convert.ToDouble(j["x"]), y = Convert.ToDouble(j["y"]) };
            t.color.rgb.hexValue = (string)j["color"];
            return t;
        }
    }
}
