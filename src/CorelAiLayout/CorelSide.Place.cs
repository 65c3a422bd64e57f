/*
 * Imports each item's background, optional vector and art files into the CorelDRAW document, sizes
 * and centres them on the item's target shape and clips them to it, then adds text blocks. Text
 * and art positions are fractions of the placed background size. All work runs in one command
 * group with units forced to inches. The finally block restores the units and closes the group
 * even when an import throws. Y grows upward from the shape's top edge, so downward offsets are
 * subtracted.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CorelAiLayout
{
    internal static partial class CorelSide
    {
        /// <summary>
        /// Places each item's layers into its target shape; returns the roles placed, in item
        /// order. Placement notes and font choices are appended to notes.
        /// </summary>
        public static List<string> Place(object appObj, List<PlaceItem> items, string mode, bool fontAi, List<string> notes)
        {
            dynamic app = appObj;
            dynamic doc = Doc(appObj);
            List<string> roles = new List<string>();
            // One command group lets the whole placement be undone as a single step.
            doc.BeginCommandGroup("CORELDRAW-AI-LAYOUT place panels");
            // The user's unit is saved so the finally block can put it back after inches are
            // forced.
            int unit = (int)doc.Unit;
            doc.Unit = cdrInch;

            try
            {
                foreach (var item in items)
                {
                    dynamic shape = FindById(doc, item.TargetId);
                    ClearOld(shape, item.Role);
                    double x = (double)shape.LeftX, y = (double)shape.TopY;
                    double w = (double)shape.SizeWidth, h = (double)shape.SizeHeight;

                    // Falls back to the item's own file when the layers carry no background entry.
                    string background = Json.Has(item.Layers, "background") ? Json.Str(item.Layers, "background") : item.File;
                    dynamic bg = Import(app, doc, background);
                    bg.Name = "OBTANO " + item.Role;
                    double tw = w, th = h;
                    // "cover" scales by the larger ratio so the image fills the shape and
                    // overflows, with clipping hiding the excess. For example, a 4x2 shape and a
                    // 2x2 image give sx=2, sy=1 and size 4x4, centred with one inch over each
                    // edge. Other modes stretch to exactly w by h.
                    if (mode == "cover")
                    {
                        double sx = w / (double)bg.SizeWidth, sy = h / (double)bg.SizeHeight;
                        double scale = Math.Max(sx, sy);
                        tw = (double)bg.SizeWidth * scale; th = (double)bg.SizeHeight * scale;
                    }
                    bg.SetSize(tw, th);
                    double nx = x + (w - tw) / 2.0, ny = y - (h - th) / 2.0;
                    bg.Move(nx - (double)bg.LeftX, ny - (double)bg.TopY);
                    Clip(bg, shape);

                    string vector = Json.Has(item.Layers, "vector") ? Json.Str(item.Layers, "vector") : "";
                    // A missing vector file is skipped silently. An import failure becomes a note
                    // instead of aborting the item.
                    if (vector.Length > 0 && File.Exists(vector))
                    {
                        try
                        {
                            dynamic av = Import(app, doc, vector); av.Name = "OBTANO " + item.Role + " vector";
                            av.SetSize(tw, th); av.Move(nx - (double)av.LeftX, ny - (double)av.TopY); Clip(av, shape);
                        }
                        catch (Exception e) { notes.Add("AI vector not placed on " + item.Role + ": " + e.Message); }
                    }

                    int artIndex = 0;
                    foreach (object asset in Json.Arr(Json.Get(item.Layers, "art")))
                    {
                        artIndex++;
                        dynamic art = Import(app, doc, Json.Str(asset, "file"));
                        string artName = Json.Str(asset, "name");
                        art.Name = "OBTANO " + item.Role + " art " + artIndex + (string.IsNullOrEmpty(artName) ? "" : " - " + artName);
                        // Art x, y, w and h are fractions of the placed size. For example, w=0.25
                        // with tw=4 gives 1 inch. The 0.001 floor keeps sizes above zero.
                        art.SetSize(Math.Max(0.001, Json.Dbl(asset, "w") * tw), Math.Max(0.001, Json.Dbl(asset, "h") * th));
                        art.Move(nx + Json.Dbl(asset, "x") * tw - (double)art.LeftX, ny - Json.Dbl(asset, "y") * th - (double)art.TopY);
                        Clip(art, shape);
                    }

                    int textIndex = 0;
                    foreach (object text in item.Texts ?? new object[0])
                    {
                        textIndex++;
                        string kind = Json.Str(text, "kind"); if (kind.Length == 0) kind = "text";
                        string fontName = PickFont(fontAi ? Json.Arr(Json.Get(text, "fonts")) : null);
                        double cx = Json.Dbl(text, "cx"); double centreX = nx + cx * tw;
                        // Snaps to the shape's centre for non-"text" kinds on the back role, or
                        // when cx is within 0.12 of 0.5. For example, cx=0.45 gives a difference
                        // of 0.05, so it snaps.
                        if ((item.Role == "back" && kind != "text") || Math.Abs(cx - 0.5) < 0.12) centreX = x + w / 2.0;
                        double centreY = ny - Json.Dbl(text, "cy") * th;
                        double cap = Math.Max(0.05, Json.Dbl(text, "h") * th);
                        // maxw is passed as 0 when absent or not positive.
                        double maxw = Json.Dbl(text, "maxw") > 0 ? Json.Dbl(text, "maxw") * tw : 0;
                        AddText(app, doc, shape, "OBTANO txt " + item.Role + " " + kind + " " + textIndex,
                            Json.Str(text, "text"), Json.Str(text, "color"), fontName, centreX, centreY, cap, maxw);
                        notes.Add(Json.Str(text, "text") + " = " + fontName);
                    }
                    roles.Add(item.Role);
                }
            }
            finally
            {
                doc.Unit = unit;
                doc.EndCommandGroup();
                // Cleanup failures are swallowed so they cannot replace an exception already
                // propagating.
                try { doc.ClearSelection(); } catch { }
                try { app.Refresh(); } catch { }
            }
            return roles;
        }
    }
}
