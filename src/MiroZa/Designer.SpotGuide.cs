/*
 * Turns a pattern document into a blank spot guide. The pattern is copied into a work folder, the
 * copy is opened, its front and back pieces are emptied and restyled, and those two pieces are
 * exported to a PNG. That PNG and the two piece records then go to DrawGuide. The copy is closed
 * even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MiroZa
{
    internal partial class Designer
    {
        public void MakeSpotGuide(string pattern, string outFile)
        {
            string work = Path.Combine(Path.GetDirectoryName(outFile), "guide-work");
            Directory.CreateDirectory(work);
            string file = Path.Combine(work, "pattern-copy.cdr");
            string blank = Path.Combine(work, "blank.png");
            // Overwriting lets a later run reuse the same work folder.
            File.Copy(pattern, file, true);
            dynamic app = App();
            dynamic doc = app.OpenDocument(file);
            var m = new Dictionary<string, CorelAiLayout.Piece>();
            try
            {
                doc.Activate();
                dynamic byRole = FindPieces(CorelAiLayout.CorelSide.Scan(app));
                // Both roles are required because the export and DrawGuide read the front and back
                // entries directly.
                if (!byRole.ContainsKey("front") || !byRole.ContainsKey("back"))
                    throw new Exception("the pattern has no FRONT and BACK");
                int unit = (int)doc.Unit;
                // The 0.04 outline width below is read in the unit set here.
                doc.Unit = 1;
                foreach (var p in byRole)
                {
                    m[p.Key] = p.Value;
                    // Only top-level page shapes are checked, and each is matched to a piece by
                    // StaticID.
                    foreach (var shape in doc.ActivePage.Shapes)
                    {
                        if ((int)shape.StaticID == p.Value.Id)
                        {
                            try
                            {
                                var clip = shape.PowerClip;
                                if (clip != null)
                                {
                                    var hs = clip.Shapes;
                                    // Deleting runs from the last index down to 1, so removing an
                                    // item never shifts one that has not been visited yet.
                                    for (int q = (int)hs.Count; q >= 1; q--) hs.Item(q).Delete();
                                }
                            }
                            catch { }
                            // Each styling step is tried separately, so one failure leaves the
                            // other steps in place.
                            try
                            {
                                shape.Fill.ApplyUniformFill(app.CreateRGBColor(255, 255, 255));
                            }
                            catch { }
                            try
                            {
                                shape.Outline.SetProperties(0.04, Type.Missing,
                                                         app.CreateRGBColor(60, 60, 60));
                            }
                            catch
                            {
                                try { shape.Outline.Width = 0.04; } catch { }
                            }
                        }
                    }
                }
                doc.Unit = unit;
                CorelAiLayout.CorelSide.ExportPieces(app,
                             new List<int>
                             {
                                 byRole["front"].Id,
                                 byRole["back"].Id,
                             }, blank, 1400);
            }
            finally
            {
                try
                {
                    // The copy is marked unchanged before closing, so the edits survive only in
                    // the exported PNG.
                    doc.Dirty = false;
                    doc.Close();
                }
                catch { }
            }
            // An earlier exception passes through finally, so this line is never reached on
            // failure.
            DrawGuide(blank, outFile, m["front"], m["back"]);
            Agent.Log("Spot guide made: " + outFile);
        }
    }
}
