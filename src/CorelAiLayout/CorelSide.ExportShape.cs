/*
 * Exports the shape with the given id to an image whose longer side is about maxEdge pixels,
 * measuring in inches and restoring the document's unit afterwards.
 */
using System;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Web.Script.Serialization;

namespace CorelAiLayout {
    static partial class CorelSide {
        public static void ExportShape(dynamic appObj, int id, string file, int maxEdge) {
            dynamic doc = Doc(appObj);
            // Inches make sc pixels per inch.
            int savedUnit = (int)doc.Unit; doc.Unit = cdrInch;
            try {
                dynamic s = FindById(doc, id);
                double w = (double)s.SizeWidth, h = (double)s.SizeHeight;
                // Example: 2x4 inches with maxEdge 800 gives sc 200 and 400x800 pixels; sc never
                // exceeds 600.
                double sc = Math.Min(maxEdge / Math.Max(w, h), 600.0);
                // Each pixel size is rounded and at least 1.
                ExportSelection(appObj, doc, s, file,
                    (int)Math.Max(1, Math.Round(w * sc)), (int)Math.Max(1, Math.Round(h * sc)), sc);
                s.AddToSelection();
            }
            finally { doc.Unit = savedUnit; }
        }
    }
}
