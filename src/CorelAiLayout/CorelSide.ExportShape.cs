using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Web.Script.Serialization;

namespace CorelAiLayout {
    static partial class CorelSide {
        public static void ExportShape(dynamic appObj, int id, string file, int maxEdge) {
            dynamic app = appObj;
            dynamic doc = Doc(appObj);
            // Units are switched only while measuring; the finally block always restores the saved
            // value, even if the export throws.
            int uu = (int)doc.Unit; doc.Unit = 1;
            try {
                dynamic s = FindById(doc, id);
                double w = (double)s.SizeWidth, h = (double)s.SizeHeight;
                // Scale fits the longer edge to maxEdge, capped at 600; e.g. a 2×1 shape with
                // maxEdge 800 gives 400 → 600 cap → 1200×600 pixels.
                double sc = Math.Min((double)maxEdge / Math.Max(w, h), 600.0);
                ExportSelection(app, doc, s, file,
                    (int)Math.Max(1, Math.Round(w * sc)), (int)Math.Max(1, Math.Round(h * sc)), sc);
                s.AddToSelection();
            }
            finally { doc.Unit = uu; }
        }
    }
}
