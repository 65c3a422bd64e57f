// STAND-IN for CorelDRAW's automation objects, for the tests: under Mono there is no COM, so a test
// hands a CorelStandIn to CorelHost's cached `app` field. It is a plain document model holding the
// members CorelHost, CorelSide*.cs and Designer*.cs call through `dynamic` (collections 1-based
// `Item(i)`, `Count`, enumerable; lengths in inches, Y growing upward), plus what a test needs to
// make a pattern (CreateDocument, a rectangle, a name, SaveAs). Documents are saved to and opened
// from its own file: a zip whose content/root.dat carries "CDR" and the version letter at offset 8-11
// (the bytes Designer.CdrFileVersion reads), the shapes as JSON and the pictures as entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace StandIns
{
    /// <summary>The application object.</summary>
    public class CorelStandIn
    {
        const string Letters = "HJKLMNOPRT";   // the file version letters of versions 17..26
        internal readonly List<Document> docs = new List<Document>();
        internal Document active;

        public CorelStandIn(int versionMajor = 25) { VersionMajor = versionMajor; }

        public int VersionMajor { get; }
        /// <summary>
        /// Visible is only stored, since there is no window; in CorelDRAW it shows or hides the
        /// application window.
        /// </summary>
        public bool Visible { get; set; }
        public Items<Document> Documents { get { return new Items<Document>(() => docs); } }
        public Document ActiveDocument { get { return active; } }

        public Document CreateDocument()
        {
            var d = new Document(this, VersionMajor);
            d.pages.Add(new Page(d, "Page 1"));
            docs.Add(d); active = d;
            return d;
        }

        public RgbColor CreateRGBColor(int r, int g, int b) { return new RgbColor(Color.FromArgb(r, g, b)); }
        public ExportOptions CreateStructExportOptions() { return new ExportOptions(); }
        /// <summary>
        /// Both give a bare object with no properties, unlike CorelDRAW's StructPaletteOptions and
        /// StructImportOptions, so a caller that sets a property on one through dynamic gets a
        /// binder exception here.
        /// </summary>
        public object CreateStructPaletteOptions() { return new object(); }
        public object CreateStructImportOptions() { return new object(); }
        public SaveAsOptions CreateStructSaveAsOptions() { return new SaveAsOptions { Version = VersionMajor }; }
        /// <summary>Repaints the windows: there are none here.</summary>
        public void Refresh() { }

        internal static char Letter(int version)
        {
            if (version < 17 || version > 26) throw new ArgumentException("no CorelDRAW file version " + version);
            return Letters[version - 17];
        }

        public Document OpenDocument(string file)
        {
            var d = new Document(this, 0) { FullFileName = Path.GetFullPath(file) };
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            using (var zip = ZipFile.OpenRead(file))
            {
                var root = new byte[12];
                using (var s = zip.GetEntry("content/root.dat").Open()) s.Read(root, 0, 12);
                string tag = Encoding.ASCII.GetString(root, 8, 4);
                if (!tag.StartsWith("CDR") || Letters.IndexOf(tag[3]) < 0) throw new IOException(file + " is not a CorelDRAW document");
                d.version = 17 + Letters.IndexOf(tag[3]);
                if (d.version > VersionMajor) throw new IOException(Path.GetFileName(file) + " was saved by a newer version (" + d.version + ")");
                Dictionary<string, object> model;
                using (var r = new StreamReader(zip.GetEntry("content/document.json").Open())) model = (Dictionary<string, object>)js.DeserializeObject(r.ReadToEnd());
                d.nextId = (int)model["next"];
                Func<string, byte[]> picture = name => { using (var s = zip.GetEntry(name).Open()) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } };
                foreach (Dictionary<string, object> p in (object[])model["pages"])
                {
                    var page = new Page(d, (string)p["name"]);
                    page.layers.Clear();
                    foreach (Dictionary<string, object> l in (object[])p["layers"])
                    {
                        var layer = new Layer(page, (string)l["name"]);
                        foreach (Dictionary<string, object> s in (object[])l["shapes"]) layer.shapes.Add(Shape.Read(d, s, layer.shapes, picture));
                        page.layers.Add(layer);
                    }
                    d.pages.Add(page);
                }
            }
            docs.Add(d); active = d;
            return d;
        }
    }

    /// <summary>A 1-based collection that also enumerates; it shows its owner's list as it is now.</summary>
    public class Items<T> : IEnumerable
    {
        readonly Func<IList<T>> list;
        internal Items(Func<IList<T>> list) { this.list = list; }
        public int Count { get { return list().Count; } }
        public T Item(int i)
        {
            if (i < 1 || i > Count) throw new IndexOutOfRangeException("no item " + i + " of " + Count);
            return list()[i - 1];
        }
        public IEnumerator GetEnumerator() { return list().ToList().GetEnumerator(); }
    }

    public class RgbColor { internal readonly Color C; internal RgbColor(Color c) { C = c; } }
    public class SaveAsOptions { public int Version { get; set; } }

    public class ExportOptions
    {
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public int ImageType { get; set; }
        public int AntiAliasingType { get; set; }
        public bool Transparent { get; set; }
        public bool Overwrite { get; set; }
    }

    public class Document
    {
        const int cdrInch = 1, cdrPNG = 802, cdrSelection = 2;
        readonly CorelStandIn app;
        internal readonly List<Page> pages = new List<Page>();
        internal readonly List<Shape> selection = new List<Shape>();
        internal int version, nextId, commandGroups;
        internal Page activePage;

        internal Document(CorelStandIn app, int version) { this.app = app; this.version = version; }

        public string FullFileName { get; internal set; } = "";
        public bool Dirty { get; set; }
        public Items<Page> Pages { get { return new Items<Page>(() => pages); } }
        public Page ActivePage { get { return activePage ?? pages[0]; } }
        public Layer ActiveLayer { get { return ActivePage.ActiveLayer; } }
        public Shape ActiveShape { get; internal set; }

        /// <summary>Every length this stand-in reads and writes is in inches (cdrInch), the unit the callers switch to.</summary>
        public int Unit
        {
            get { return cdrInch; }
            // Any unit other than inches throws here, whereas CorelDRAW accepts its other units
            // too and converts every length it reads and writes to the unit set.
            set { if (value != cdrInch) throw new NotSupportedException("the stand-in measures in inches only (cdrInch = 1)"); }
        }

        public void Activate() { app.active = this; }

        public void Close()
        {
            app.docs.Remove(this);
            if (app.active == this) app.active = app.docs.LastOrDefault();
        }

        /// <summary>
        /// Only a nesting count is kept and the name is unused, so nothing is grouped for undo,
        /// whereas in CorelDRAW the commands between BeginCommandGroup and EndCommandGroup become
        /// one undo step.
        /// </summary>
        public void BeginCommandGroup(string name) { commandGroups++; }
        public void EndCommandGroup()
        {
            if (commandGroups == 0) throw new InvalidOperationException("EndCommandGroup without BeginCommandGroup");
            commandGroups--;
        }

        public void ClearSelection() { selection.Clear(); }
        public ShapeRange SelectionRange { get { return new ShapeRange(selection.ToList()); } }

        /// <summary>The page at index, copied with new shape ids, inserted after it and made active.</summary>
        public void DuplicatePage(int index)
        {
            var src = Pages.Item(index);
            var copy = new Page(this, src.Name + " copy");
            copy.layers.Clear();
            foreach (var l in src.layers)
            {
                var nl = new Layer(copy, l.Name);
                foreach (var s in l.shapes) nl.shapes.Add(s.Copy(nl.shapes));
                copy.layers.Add(nl);
            }
            pages.Insert(index, copy);
            activePage = copy;
            Dirty = true;
        }

        /// <summary>Only PNG of the selection, written when the filter finishes.</summary>
        public ExportFilter ExportEx(string file, int filter, int range, ExportOptions options, object palette)
        {
            if (filter != cdrPNG || range != cdrSelection) throw new NotSupportedException("the stand-in exports the selection as PNG only");
            return new ExportFilter(file, selection.ToList(), options);
        }

        public void Save() { Write(FullFileName, version); }

        public void SaveAs(string file, SaveAsOptions options = null)
        {
            Write(file, options != null ? options.Version : version);
            FullFileName = Path.GetFullPath(file);
        }

        void Write(string file, int asVersion)
        {
            if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("the document has no file yet: use SaveAs");
            char letter = CorelStandIn.Letter(asVersion);
            string tmp = file + ".saving";
            File.Delete(tmp);
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                using (var s = zip.CreateEntry("content/root.dat").Open()) { var b = Encoding.ASCII.GetBytes("RIFF\0\0\0\0CDR" + letter + "vrsn"); s.Write(b, 0, b.Length); }
                Action<string, byte[]> picture = (name, bytes) => { using (var s = zip.CreateEntry(name).Open()) s.Write(bytes, 0, bytes.Length); };
                var model = new Dictionary<string, object> { { "next", nextId }, { "pages", pages.Select(p => new Dictionary<string, object> {
                    { "name", p.Name }, { "layers", p.layers.Select(l => new Dictionary<string, object> {
                        { "name", l.Name }, { "shapes", l.shapes.Select(s => s.Write(picture)).ToList() } }).ToList() } }).ToList() } };
                using (var w = new StreamWriter(zip.CreateEntry("content/document.json").Open())) w.Write(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(model));
            }
            File.Copy(tmp, file, true);
            File.Delete(tmp);
            version = asVersion;
            Dirty = false;
        }
    }

    public class Page
    {
        readonly Document doc;
        internal readonly List<Layer> layers = new List<Layer>();
        internal Page(Document doc, string name) { this.doc = doc; Name = name; layers.Add(new Layer(this, "Layer 1")); }

        internal Document Doc { get { return doc; } }
        public string Name { get; set; }
        public int Index { get { return doc.pages.IndexOf(this) + 1; } }
        internal Layer ActiveLayer { get { return layers[layers.Count - 1]; } }
        /// <summary>The shapes of every layer of the page, bottom layer first.</summary>
        public Items<Shape> Shapes { get { return new Items<Shape>(() => layers.SelectMany(l => l.shapes).ToList()); } }
        public void Activate() { doc.activePage = this; }
    }
}
