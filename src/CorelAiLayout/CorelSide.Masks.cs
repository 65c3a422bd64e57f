/*
 * Exports a black silhouette PNG for each role's template shape and returns each role's size and
 * file path. The work runs inside one document command group, with the document unit temporarily
 * set to inches. For each role, the shape is duplicated and the copy has its PowerClip contents
 * removed, a black fill and no outline. The copy is exported, then deleted. The unit is restored
 * and the group closed even if a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfPoint = System.Windows.Point;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WF = System.Windows.Forms;

namespace CorelAiLayout {
// --------------------------------------------------------- CorelDRAW side ---

internal static partial class CorelSide {
    // roles: { key: template shape id }
    // returns { key: {"w","h","mask"} , ... } with aspect-preserving PNGs
    // capped at 1024 px / 300 DPI.
    public static Dictionary<string, object> Masks(object appObj,
                                                   IDictionary<string, int> roles,
                                                   string dir) {
        dynamic app = appObj, doc = Doc(appObj);
        Directory.CreateDirectory(dir);
        var result = new Dictionary<string, object>();
        doc.BeginCommandGroup("CORELDRAW-AI-LAYOUT read template shapes");
        int savedUnit = (int)doc.Unit;
        // Inches make SizeWidth and SizeHeight below inch values, which the ppi arithmetic depends
        // on.
        doc.Unit = cdrInch; // inches — internal ops only
        try {
            foreach (KeyValuePair<string, int> role in roles) {
                dynamic src = FindById(doc, role.Value);
                double w = (double)src.SizeWidth, h = (double)src.SizeHeight;
                dynamic dup = src.Duplicate();
                try {
                    // strip PowerClip contents so only the silhouette remains
                    try {
                        dynamic pc = dup.PowerClip;
                        if (pc != null) {
                            dynamic inner = pc.Shapes;
                            // Deletes from the last item down, so removing an item does not shift
                            // the positions still to be visited.
                            for (int k = (int)inner.Count; k >= 1; k--) inner.Item(k).Delete();
                        }
                    } catch { }
                    try { dup.Fill.ApplyUniformFill(app.CreateRGBColor(0, 0, 0)); } catch { }
                    try { dup.Outline.SetNoOutline(); } catch { }
                    // The longer side is capped at 1024 px and the resolution at 300 ppi. For
                    // example, 4×2 in gives ppi 256 and 1024×512 px, while 2×1 in gives ppi 300
                    // and 600×300 px.
                    double ppi = Math.Min(1024.0 / Math.Max(w, h), 300.0);
                    string mp = Path.Combine(dir, role.Key + ".png");
                    ExportSelection(appObj, doc, dup, mp,
                        (int)Math.Max(1.0, Math.Round(w * ppi)),
                        (int)Math.Max(1.0, Math.Round(h * ppi)), ppi);
                    // The reported w and h use Piece.PxPerIn, not the export ppi, so they can
                    // differ from the PNG's pixel size.
                    result[role.Key] = new Dictionary<string, object> {
                        { "w", (int)Math.Round(w * Piece.PxPerIn) },
                        { "h", (int)Math.Round(h * Piece.PxPerIn) },
                        { "mask", mp }
                    };
                } finally {
                    // The copy is removed even when the export fails, so no temporary shape is
                    // left behind.
                    try { dup.Delete(); } catch { }
                }
            }
        } finally {
            doc.Unit = savedUnit;
            doc.EndCommandGroup();
        }
        return result;
    }
}
}
