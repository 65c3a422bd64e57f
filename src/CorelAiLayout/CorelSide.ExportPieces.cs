/*
 * Exports the shapes with the given ids to a PNG preview whose longer edge is about maxEdge
 * pixels, with resolution capped at 300 pixels per inch. The document unit is switched to inches
 * while sizes are read and the export runs, then restored in the finally block even if the export
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace CorelAiLayout {
    internal static partial class CorelSide {
        public static void ExportPieces(object appObj, IList<int> ids, string file, int maxEdge) {
            dynamic app = appObj;
            dynamic doc = Doc(appObj);
            int units = (int)doc.Unit;
            doc.Unit = cdrInch;
            try {
                doc.ClearSelection();
                foreach (int id in ids)
                    FindById(doc, id).AddToSelection();
                dynamic range = doc.SelectionRange;
                double pw = (double)range.SizeWidth, ph = (double)range.SizeHeight;
                // Scale is pixels per inch: a 4 x 2 inch selection with maxEdge 800 gives 200, so
                // an 800 x 400 image; small selections stop at 300.
                double scale = Math.Min(maxEdge / Math.Max(pw, ph), 300.0);
                // Removing an old file first lets the final existence check prove this export
                // wrote it.
                if (File.Exists(file)) File.Delete(file);
                dynamic opts = app.CreateStructExportOptions();
                opts.SizeX = (int)Math.Max(1.0, Math.Round(pw * scale));
                opts.SizeY = (int)Math.Max(1.0, Math.Round(ph * scale));
                opts.ResolutionX = (int)Math.Max(1.0, Math.Round(scale));
                opts.ResolutionY = (int)Math.Max(1.0, Math.Round(scale));
                opts.ImageType = cdrRGB;
                opts.AntiAliasingType = 1;
                opts.Transparent = false;
                // Errors from Overwrite and Finish are ignored, so success is judged only by
                // whether the file exists.
                try { opts.Overwrite = true; } catch { }
                dynamic f = doc.ExportEx(file, cdrPNG, cdrSelection, opts, app.CreateStructPaletteOptions());
                try { f.Finish(); } catch { }
                doc.ClearSelection();
                if (!File.Exists(file)) throw new HostError("CorelDRAW did not write the preview.");
            } finally {
                doc.Unit = units;
            }
        }
    }
}
