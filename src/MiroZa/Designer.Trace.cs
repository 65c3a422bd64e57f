/*
 * Replaces bitmaps with traced shapes through late-bound dynamic calls: bitmaps inside a shape's
 * PowerClip are traced, put back into the clip and deleted, or else the shape itself is traced.
 * TraceBitmapShape does the tracing and IsBitmap picks candidates.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
namespace MiroZa {
internal partial class Designer {
    // Trace the bitmaps held in one shape's PowerClip, or the shape itself when
    // it is a bitmap. Returns the traced count (>0 on success, 0 on failure).
    private static int TraceOne(dynamic app, dynamic doc, dynamic shape) {
        int traced = 0;
        try {
            dynamic pc = shape.PowerClip;
            if (pc != null) {
                dynamic clipShapes = pc.Shapes;
                // Bitmaps are gathered first so the later adds and deletes do not shift the
                // 1-based indices the loop walks.
                var bitmaps = new List<dynamic>();
                for (int q = 1; q <= (int)clipShapes.Count; q++) {
                    dynamic m = clipShapes.Item(q);
                    if (IsBitmap(m)) bitmaps.Add(m);
                }
                foreach (dynamic bitmap in bitmaps) {
                    dynamic tracedShape = TraceBitmapShape(app, bitmap);
                    if (tracedShape != null) {
                        // A failed re-clip or delete is ignored and the bitmap still counts as
                        // traced.
                        try { tracedShape.AddToPowerClip(shape); } catch { }
                        try { bitmap.Delete(); } catch { }
                        traced++;
                    }
                }
                if (traced > 0) return traced;
            }
        } catch { }
        // Reached when the clip held no traceable bitmap or any clip step threw.
        if ((bool)IsBitmap(shape) && (bool)(TraceBitmapShape(app, shape) != null)) {
            try { shape.Delete(); } catch { }
            return 1;
        }
        return 0;
    }
    private static bool IsBitmap(dynamic s) {
        // Either test qualifies a shape, and any exception from the lookups yields false.
        try { return (int)s.Type == 6 || s.Bitmap != null; }
        catch { return false; }
    }
}
} // namespace
