/*
 * Exports one shape as a transparent PNG of a given pixel size and resolution by selecting only it
 * and exporting the selection, raising HostError when no file appears.
 */
using System;
using System.IO;

namespace CorelAiLayout
{
    internal static partial class CorelSide
    {
        private static void ExportSelection(dynamic appObj, dynamic docObj, dynamic shapeObj,
                                            string file, int wPx, int hPx, double ppi)
        {
            dynamic app = appObj, doc = docObj, shape = shapeObj;
            // Deleting first lets the final existence check prove this export wrote the file.
            if (File.Exists(file)) File.Delete(file);
            doc.ClearSelection();
            // The export covers the selection, so the shape must be its only member.
            doc.AddToSelection(shape);

            dynamic p = app.CreateStructExportOptions();
            p.SizeX = wPx; p.SizeY = hPx;
            // Rounded and clamped to at least 1, so 0.3 gives 1 and 299.6 gives 300.
            p.ResolutionX = (int)Math.Max(1, Math.Round(ppi));
            p.ResolutionY = (int)Math.Max(1, Math.Round(ppi));
            p.ImageType = cdrRGB;       // cdrRGBColorImage
            p.AntiAliasingType = 1;     // cdrNormalAntiAliasing
            p.Transparent = true;
            try { p.Overwrite = true; } catch { }

            dynamic filter = doc.ExportEx(file, cdrPNG, cdrSelection, p, app.CreateStructPaletteOptions());
            // Errors from Finish are ignored, so the file check decides success.
            try { filter.Finish(); } catch { }
            if (!File.Exists(file)) throw new HostError("CorelDRAW did not write " + file);
        }
    }
}
