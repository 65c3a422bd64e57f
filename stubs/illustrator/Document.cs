// The Illustrator stand-in for tests: a document - one layer of page items (Items.cs), one artboard,
// the collections jsx\ai.jsx adds to, PNG export (drawn with System.Drawing, clip groups clipped) and
// the stand-in's own .ai format: a zip of document.json (the item tree) and pictures/ (each placed
// picture's bytes, so a saved document reopens with its pictures).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace StandIns.Illustrator
{
    public class Document
    {
        readonly Application app;
        string path;
        internal readonly Layer Layer = new Layer();

        internal Document(Application app, double[] artboard)
        {
            this.app = app;
            Artboards = new Artboards(artboard);
        }

        public AiFile FullName
        {
            get
            {
                if (path == null) throw new Exception("The document has not been saved yet.");
                return new AiFile(path);
            }
        }
        public Artboards Artboards { get; }

        /// <summary>Every page item, groups' members included, top first.</summary>
        public Items<PageItem> PageItems { get { return new Items<PageItem>(Layer.All()); } }
        public GroupItems GroupItems { get { return new GroupItems(this); } }
        public NewItems<PlacedItem> PlacedItems { get { return new NewItems<PlacedItem>(this); } }
        public NewItems<TextFrame> TextFrames { get { return new NewItems<TextFrame>(this); } }
        public NewItems<PathItem> PathItems { get { return new NewItems<PathItem>(this); } }

        public void Activate() { app.ActiveDocument = this; }
        /// <summary>
        /// Closing removes the document from the list but keeps it recorded as the active one, so
        /// ActiveDocument throws afterwards even while other documents are still open; Illustrator
        /// instead makes another open document the active one.
        /// </summary>
        public void Close(SaveOptions how) { app.Documents.List.Remove(this); }

        public void SaveAs(AiFile file) { path = file.FsName; Save(); }

        public void Save()
        {
            var pack = new Pack();
            var o = new Dictionary<string, object> { { "artboard", Artboards[0].ArtboardRect }, { "items", Layer.Children.Select(i => i.Write(pack)).ToList() } };
            string tmp = FullName.FsName + ".saving";
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("document.json").Open())) w.Write(new JavaScriptSerializer().Serialize(o));
                foreach (var kv in pack.Pictures)
                    using (var s = zip.CreateEntry(kv.Key).Open()) s.Write(kv.Value, 0, kv.Value.Length);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        internal static Document Load(Application app, string path)
        {
            var pack = new Pack();
            object json = null;
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                    foreach (var e in zip.Entries)
                        using (var s = e.Open())
                        using (var m = new MemoryStream())
                        {
                            s.CopyTo(m);
                            if (e.FullName == "document.json") json = new JavaScriptSerializer().DeserializeObject(System.Text.Encoding.UTF8.GetString(m.ToArray()));
                            else pack.Pictures[e.FullName] = m.ToArray();
                        }
            }
            catch (InvalidDataException) { }
            var o = json as Dictionary<string, object>;
            if (o == null) throw new Exception("Can't open the file \"" + Path.GetFileName(path) + "\": it is damaged or is no Illustrator document.");
            var d = new Document(app, Pack.Numbers(o["artboard"])) { path = path };
            foreach (var i in (object[])o["items"]) d.Layer.Add(PageItem.Read(i, pack), false);
            return d;
        }

        public void ExportFile(AiFile file, ExportType type, ExportOptionsPNG24 o)
        {
            double[] r = o.ArtBoardClipping ? Artboards[0].ArtboardRect : GroupItem.Union(Layer.Children);
            var c = new Canvas { Left = r[0], Top = r[1], Sx = o.HorizontalScale / 100, Sy = o.VerticalScale / 100 };
            int w = Math.Max(1, (int)Math.Round((r[2] - r[0]) * c.Sx)), h = Math.Max(1, (int)Math.Round((r[1] - r[3]) * c.Sy));
            using (var b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (c.G = Graphics.FromImage(b))
                {
                    if (!o.Transparency) c.G.Clear(Color.White);
                    c.G.SmoothingMode = o.AntiAliasing ? SmoothingMode.AntiAlias : SmoothingMode.None;
                    for (int i = Layer.Children.Count - 1; i >= 0; i--) Layer.Children[i].Draw(c);
                }
                b.Save(file.FsName, ImageFormat.Png);
            }
        }
    }

    public class Layer
    {
        internal readonly List<PageItem> Children = new List<PageItem>();
        public string Typename { get { return "Layer"; } }
        public string Name { get; set; } = "Layer 1";

        internal void Add(PageItem it, bool top)
        {
            if (top) Children.Insert(0, it); else Children.Add(it);
            it.Container = Children;
            it.Parent = this;
        }

        internal IEnumerable<PageItem> All() { return GroupItem.Flatten(Children); }
    }

    public class Artboards : Items<Artboard>
    {
        internal Artboards(double[] rect) : base(new[] { new Artboard { ArtboardRect = rect } }) { }
        /// <summary>
        /// Always 0, because this stub gives each document exactly one artboard; Illustrator
        /// documents can hold several, and this call returns whichever one is active.
        /// </summary>
        public int GetActiveArtboardIndex() { return 0; }
    }

    public class Artboard
    {
        /// <summary>left, top, right, bottom in points.</summary>
        public double[] ArtboardRect { get; set; }
    }

    /// <summary>A collection that makes new items on top of the layer.</summary>
    public class NewItems<T> : Items<T> where T : PageItem, new()
    {
        readonly Document doc;
        /// <summary>
        /// The list is a snapshot taken when the collection property is read, so an Add made
        /// through it leaves its Length and indexes unchanged; Illustrator's collections also show
        /// items added later.
        /// </summary>
        internal NewItems(Document doc) : base(doc.Layer.All().OfType<T>()) { this.doc = doc; }
        public T Add()
        {
            var it = new T();
            doc.Layer.Add(it, true);
            return it;
        }
    }

    public class GroupItems : NewItems<GroupItem>
    {
        internal GroupItems(Document doc) : base(doc) { }

        /// <summary>A group of the vector file's shapes; here an SVG of rect elements, one point a pixel.</summary>
        public GroupItem CreateFromFile(AiFile file)
        {
            string svg = File.ReadAllText(file.FsName);
            Func<string, string, double> num = (tag, name) =>
            {
                var m = Regex.Match(tag, "\\s" + name + "=\"([-0-9.]+)\"");
                return m.Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
            };
            var g = Add();
            foreach (Match m in Regex.Matches(svg, "<rect\\b[^>]*>"))
            {
                double x = num(m.Value, "x"), y = num(m.Value, "y"), w = num(m.Value, "width"), h = num(m.Value, "height");
                var fill = Regex.Match(m.Value, "fill=\"(#[0-9a-fA-F]{6})\"");
                var p = new PathItem { Fill = fill.Success ? ColorTranslator.FromHtml(fill.Groups[1].Value) : Color.Black, Stroked = false };
                p.SetEntirePath(new[] { new[] { x, -y }, new[] { x + w, -y }, new[] { x + w, -y - h }, new[] { x, -y - h } });
                g.Add(p);
            }
            if (g.Children.Count == 0) { g.Remove(); throw new Exception("No shapes in " + Path.GetFileName(file.FsName) + "."); }
            return g;
        }
    }

    /// <summary>The pictures of a saved document, by their name in the zip.</summary>
    class Pack
    {
        internal readonly Dictionary<string, byte[]> Pictures = new Dictionary<string, byte[]>();
        internal static double[] Numbers(object o) { return ((object[])o).Select(Convert.ToDouble).ToArray(); }
    }

    /// <summary>Where a document is drawn: points (left, top of the export) to pixels.</summary>
    class Canvas
    {
        internal Graphics G;
        internal double Left, Top, Sx, Sy;
        internal PointF P(double x, double y) { return new PointF((float)((x - Left) * Sx), (float)((Top - y) * Sy)); }
    }
}
