/*
 * Collects a Piece record for each shape that Walk reports on the document's active page, with its
 * path, static ID, size and left/top position. Helper, text and bitmap shapes are skipped, as are
 * shapes whose properties can't be read or that have no positive size.
 */
using System.Collections.Generic;

namespace CorelAiLayout {
    static partial class CorelSide {
        // shape tree -> metadata records
        public static List<Piece> Scan(object appObj) {
            object doc = Doc(appObj);
            var pieces = new List<Piece>();
            InInches<int>(doc, delegate {
                Walk((object)((dynamic)doc).ActivePage.Shapes, "", false, 0, delegate(object s, string p) {
                    string name = NameOf(s); int t = TypeOf(s);
                    // Helper shapes carry the "JECD " name prefix; text and bitmap shapes are
                    // dropped as well.
                    if (name.StartsWith("JECD ") || t == cdrText || t == cdrBitmap) return;
                    Piece pc = new Piece {Name = name, Path = p};
                    // If reading any of these properties throws, only that shape is dropped and
                    // the scan goes on.
                    try {
                        dynamic d = s; pc.Id = (int)d.StaticID;
                        pc.WIn = (double)d.SizeWidth;
                        pc.HIn = (double)d.SizeHeight;
                        pc.Left = (double)d.LeftX;
                        pc.Top = (double)d.TopY;
                    } catch { return; }
                    if (pc.WIn > 0 && pc.HIn > 0) pieces.Add(pc);
                });
                // InInches<int> needs an int result, but Scan ignores it.
                return 0;
            });
            return pieces;
        }
    }
}
