// The Illustrator stand-in for tests: what AiHost reaches over COM (Documents.Count, DoJavaScript) and
// the scripting globals jsx\ai.jsx uses (app, File, RGBColor, ExportOptionsPNG24, ElementPlacement,
// SaveOptions, ExportType). DoJavaScript runs the script in Jint against the model of Document.cs and
// Items.cs; member names are matched without regard to case, so app.documents is Documents.
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using Jint;
using Jint.Runtime.Interop;

namespace StandIns.Illustrator
{
    public enum ElementPlacement { PLACEATBEGINNING }
    public enum SaveOptions { DONOTSAVECHANGES }
    public enum ExportType { PNG24 }

    public class Application
    {
        Document active;
        Items<TextFont> fonts;

        public Documents Documents { get; }

        public Application() { Documents = new Documents(this); }

        public Document ActiveDocument
        {
            get
            {
                if (active == null || !Documents.List.Contains(active)) throw new Exception("There is no document.");
                return active;
            }
            internal set { active = value; }
        }

        public Document Open(AiFile file)
        {
            var d = Document.Load(this, file.FsName);
            Documents.List.Add(d);
            return active = d;
        }

        /// <summary>The fonts installed on this machine.</summary>
        public Items<TextFont> TextFonts
        {
            get
            {
                if (fonts == null)
                    using (var ifc = new InstalledFontCollection())
                        fonts = new Items<TextFont>(ifc.Families.Select(f => new TextFont(f.Name)));
                return fonts;
            }
        }

        /// <summary>Runs the script; answers its last value as text ("" when undefined).</summary>
        public string DoJavaScript(string code)
        {
            var e = new Engine(o => { o.CatchClrExceptions(); o.SetTypeResolver(new TypeResolver { MemberNameComparer = StringComparer.OrdinalIgnoreCase }); });
            e.SetValue("app", this);
            foreach (var t in new[] { typeof(AiFile), typeof(RGBColor), typeof(ExportOptionsPNG24), typeof(ElementPlacement), typeof(SaveOptions), typeof(ExportType) })
                e.SetValue(t == typeof(AiFile) ? "File" : t.Name, TypeReference.CreateTypeReference(e, t));
            var r = e.Evaluate(code);
            return r.IsUndefined() ? "" : r.ToString();
        }
    }

    public class Documents : Items<Document>
    {
        readonly Application app;
        internal Documents(Application app) : base(new Document[0]) { this.app = app; }
        /// <summary>For COM callers (AiHost's liveness probe).</summary>
        public int Count { get { return List.Count; } }
        /// <summary>A new empty document (letter size), made the active one.</summary>
        public Document Add()
        {
            var d = new Document(app, new[] { 0.0, 792, 612, 0 });
            List.Add(d);
            return app.ActiveDocument = d;
        }
    }

    /// <summary>ExtendScript's File: a path on disk.</summary>
    public class AiFile
    {
        public AiFile(string path) { FsName = path; }
        public string FsName { get; }
        public bool Exists { get { return File.Exists(FsName); } }
        public bool Remove() { File.Delete(FsName); return true; }
    }

    public class RGBColor
    {
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        internal System.Drawing.Color Color { get { return System.Drawing.Color.FromArgb((int)Red, (int)Green, (int)Blue); } }
    }

    public class ExportOptionsPNG24
    {
        public bool ArtBoardClipping { get; set; }
        public bool AntiAliasing { get; set; } = true;
        public bool Transparency { get; set; } = true;
        public double HorizontalScale { get; set; } = 100;
        public double VerticalScale { get; set; } = 100;
    }

    public class TextFont
    {
        internal TextFont(string family) { Family = family; }
        /// <summary>The PostScript-style name: the family without spaces.</summary>
        public string Name { get { return Family.Replace(" ", ""); } }
        public string Family { get; }
    }

    /// <summary>A scripting collection: length and [i].</summary>
    public class Items<T>
    {
        internal readonly List<T> List;
        internal Items(IEnumerable<T> items) { List = items.ToList(); }
        public int Length { get { return List.Count; } }
        public T this[int i] { get { return List[i]; } }
    }
}
