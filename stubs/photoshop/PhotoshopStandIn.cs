// STAND-IN for Photoshop's scripting (Photoshop.Application over COM), for the tests: it is not
// Photoshop. It has what PsHost calls on the application object (Documents.Count, Visible,
// DoJavaScript(script)) and runs the script with Jint against a small model of the scripting
// DOM - exactly the members jsx\obtano.jsx and jsx\agent.jsx use (PsDocument.cs holds documents and
// layers). Lower-case members are the DOM the scripts see; tests hand an instance to PsHost's
// cached COM handle, since there is no COM under Mono.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using Jint;
using Jint.Runtime.Interop;

namespace StandIns
{
    public class PhotoshopStandIn
    {
        readonly Engine js;
        readonly PsApp app = new PsApp();

        // The enumerations the scripts name, as Photoshop prints them.
        const string Enums = "var Units = { PIXELS: 'Units.PIXELS' }, TypeUnits = { POINTS: 'TypeUnits.POINTS' }, DialogModes = { NO: 'DialogModes.NO' },"
            + " SaveOptions = { DONOTSAVECHANGES: 'SaveOptions.DONOTSAVECHANGES' }, LayerKind = { NORMAL: 'LayerKind.NORMAL', TEXT: 'LayerKind.TEXT' },"
            + " ElementPlacement = { PLACEATBEGINNING: 'ElementPlacement.PLACEATBEGINNING', PLACEBEFORE: 'ElementPlacement.PLACEBEFORE' },"
            + " AnchorPosition = { TOPLEFT: 'AnchorPosition.TOPLEFT', MIDDLECENTER: 'AnchorPosition.MIDDLECENTER' }, Justification = { CENTER: 'Justification.CENTER' };";

        public PhotoshopStandIn()
        {
            js = new Engine(o => o.CatchClrExceptions());
            js.SetValue("app", app);
            js.SetValue("File", TypeReference.CreateTypeReference<PsFile>(js));
            js.SetValue("SolidColor", TypeReference.CreateTypeReference<SolidColor>(js));
            js.SetValue("PNGSaveOptions", TypeReference.CreateTypeReference<PNGSaveOptions>(js));
            js.Execute(Enums);
        }

        public PsList<PsDocument> Documents { get { return app.documents; } }
        public bool Visible { get; set; }

        /// <summary>Runs the script in this application's one script engine (documents stay open
        /// between calls) and answers the value of its last statement; a script error throws.</summary>
        public object DoJavaScript(string script)
        {
            var v = js.Evaluate(script);
            return v.IsUndefined() ? "" : v.ToString();
        }
    }

    public class PsApp
    {
        internal PsDocument active;
        public PsList<PsDocument> documents = new PsList<PsDocument>();
        public PsPreferences preferences = new PsPreferences();
        public string displayDialogs = "DialogModes.ALL";
        public PsList<PsFont> fonts = PsFont.Installed();

        public PsDocument activeDocument
        {
            get { if (active == null) throw new Exception("There is no open document."); return active; }
            set { active = value; }
        }

        public PsDocument open(PsFile file)
        {
            var d = PsDocument.Open(file.fsName);
            Add(d);
            return d;
        }

        internal void Add(PsDocument d)
        {
            d.app = this;
            documents.items.Add(d);
            active = d;
        }
    }

    /// <summary>A DOM collection: length and [i]; Count too for PsHost's Documents.Count.</summary>
    public class PsList<T>
    {
        internal readonly List<T> items = new List<T>();
        public int length { get { return items.Count; } }
        public int Count { get { return items.Count; } }
        public T this[int i] { get { return items[i]; } }
    }

    public class PsPreferences
    {
        public string rulerUnits = "Units.INCHES", typeUnits = "TypeUnits.POINTS";
    }

    public class PsFont
    {
        public string name, postScriptName;

        internal static PsList<PsFont> Installed()
        {
            var l = new PsList<PsFont>();
            using (var ifc = new InstalledFontCollection())
                foreach (var f in ifc.Families) l.items.Add(new PsFont { name = f.Name, postScriptName = f.Name.Replace(" ", "") });
            return l;
        }

        internal static FontFamily Family(string postScriptName)
        {
            using (var ifc = new InstalledFontCollection())
                foreach (var f in ifc.Families)
                    if (f.Name.Replace(" ", "") == postScriptName) return f;
            return FontFamily.GenericSansSerif;
        }
    }

    public class PsFile
    {
        public readonly string fsName;
        public PsFile(string path) { fsName = Path.GetFullPath(path); }
        public bool exists { get { return File.Exists(fsName); } }
    }

    /// <summary>A length; this model knows pixels only.</summary>
    public class UnitValue
    {
        public readonly double value;
        public UnitValue(double v) { value = v; }
        public double @as(string unit) { return value; }
    }

    public class SolidColor { public RGBColor rgb = new RGBColor(); }
    public class RGBColor { public string hexValue { get; set; } = "000000"; }
    public class PNGSaveOptions { }
}
