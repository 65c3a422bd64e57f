using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorelAiLayout;

namespace MiroZa
{
    internal partial class Designer
    {
        // A pattern may mark where its names, numbers and team name go with boxes named NAME, NUMBER
        // and TEAM (" zone" may follow): each becomes this pattern's zone - centre, height and width
        // relative to the FRONT or BACK piece it sits on - and is deleted from the job's copy so it
        // never prints. Without such boxes the standard TextSpots apply.
        void ReadZones(Job j, IHost h, List<Piece> pieces, Dictionary<string, Piece> map)
        {
            zones.Clear();
            foreach (var z in pieces.ToList())
            {
                var m = System.Text.RegularExpressions.Regex.Match(z.Name.Trim().ToLowerInvariant(), "^(name|number|team)( zone)?$");
                if (!m.Success || map.Values.Contains(z)) continue;
                double x = z.Left + z.WIn / 2, y = z.Top - z.HIn / 2;   // Top grows upward
                var on = new[] { "front", "back" }.Where(map.ContainsKey).Select(r => map[r])
                    .FirstOrDefault(p => x >= p.Left && x <= p.Left + p.WIn && y <= p.Top && y >= p.Top - p.HIn);
                if (on == null) continue;
                zones[m.Groups[1].Value] = new[] { (x - on.Left) / on.WIn, (on.Top - y) / on.HIn, z.HIn / on.HIn, z.WIn / on.WIn };
                try { h.Delete(z.Id); pieces.Remove(z); } catch (Exception e) { Agent.Log("  zone " + z.Name + ": " + e.Message); }
                Agent.Log("#" + j.Id + " pattern zone: " + m.Groups[1].Value);
            }
        }
        // The order's mode (Agent.NewDeskJob, web orders): "background" is the background alone -
        // no text, numbers or logos; "asis" copies the mockup exactly as it is.
        static bool BackgroundOnly(Job j) { return Json.Str(j.Order, "mode") == "background"; }
        static bool AsIs(Job j) { return Json.Str(j.Order, "mode") == "asis"; }

        // What the order says in words, for the engine's --notes: the texts to letter, the
        // instructions and the revisions asked for, "; " between them.
        static string Brief(Job j)
        {
            var said = new List<string>();
            if (AsIs(j)) said.Add("Copy the mockup exactly as it is");
            foreach (var f in new[] { new[] { "team_name", "Team name: " }, new[] { "player_name", "Player name: " }, new[] { "player_number", "Number: " },
                new[] { "instructions", "" }, new[] { "revisions", "Changes: " } })
            {
                object v = Json.Get(j.Order, f[0]);
                string s = (v is IList ? string.Join(", ", ((IList)v).Cast<object>()) : Json.Str(j.Order, f[0])).Trim();
                if (s.Length > 0) said.Add(f[1] + s);
            }
            return string.Join("; ", said);
        }

        // Every placed panel goes in at twice the engine's size: j.Files[role] becomes the 2x
        // picture (Engine.BaseFile gives the engine's own back). A failed upscale keeps the 1x file.
        void UpscalePanels(Job j, Dictionary<string, Piece> map)
        {
            foreach (var role in map.Keys)
            {
                if (!j.Files.ContainsKey(role)) continue;
                try { j.Files[role] = Upscaler.Run(j.Files[role]); }
                catch (Exception e) { Agent.Log("  upscale " + role + " failed (" + e.Message + ")"); }
            }
        }

        // The engine's name, number and team texts go to their spots (Spot: the pattern's zones,
        // else the standard ones): centre, cap height and widest width. Other texts stay where the
        // engine put them; as-is orders keep every text there, background-only orders carry none.
        void Standardize(Job j, Dictionary<string, object> texts)
        {
            if (BackgroundOnly(j)) { texts.Clear(); return; }
            if (AsIs(j)) return;
            foreach (var list in texts.Values)
                foreach (var t in Json.Arr(list).OfType<Dictionary<string, object>>())
                {
                    double[] b = Spot(Json.Str(t, "kind"));
                    if (b == null) continue;
                    t["cx"] = b[0]; t["cy"] = b[1]; t["h"] = b[2]; t["maxw"] = b[3];
                }
        }

        // Art layers big on the piece (a quarter of its width or height and more) print big: one
        // with fewer pixels than the 2x panel gives it there is upscaled like the panel.
        object UpscaleArt(string role, object set, Piece piece)
        {
            var art = new List<object>();
            int n = 0;
            foreach (object a in Json.Arr(Json.Get(set, "art")))
            {
                var d = new Dictionary<string, object>(Json.Obj(a));
                art.Add(d);
                double w = Json.Dbl(a, "w"), h = Json.Dbl(a, "h");
                if (w < 0.25 && h < 0.25 || !File.Exists(Json.Str(a, "file"))) continue;
                try
                {
                    int px;
                    using (var img = System.Drawing.Image.FromFile(Json.Str(a, "file"))) px = img.Width;
                    if (px >= w * piece.W * 2) continue;   // already sharp enough
                    d["file"] = Upscaler.Run(Json.Str(a, "file")); n++;
                }
                catch (Exception e) { Agent.Log("  upscale " + role + " art failed (" + e.Message + ")"); }
            }
            if (n == 0) return set;
            var outSet = new Dictionary<string, object>(Json.Obj(set));
            outSet["art"] = art;
            return outSet;
        }

        // Where a name, number or team text goes: the pattern's own zone, else the standard spot;
        // null for any other kind.
        double[] Spot(string key)
        {
            double[] b;
            return zones.TryGetValue(key, out b) || TextSpots.TryGetValue(key, out b) ? b : null;
        }
        // The spot guide: on the exported blank FRONT and BACK (the picture spans the box around both
        // pieces), each of the 7 LogoSpots gets its frame, its number in a red disc and its label.
        void DrawGuide(string blankPng, string outFile, Piece front, Piece back)
        {
            double left = Math.Min(front.Left, back.Left), top = Math.Max(front.Top, back.Top);
            double right = Math.Max(front.Left + front.WIn, back.Left + back.WIn), bottom = Math.Min(front.Top - front.HIn, back.Top - back.HIn);
            using (var img = new System.Drawing.Bitmap(new MemoryStream(File.ReadAllBytes(blankPng))))
            using (var g = System.Drawing.Graphics.FromImage(img))
            using (var red = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(220, 40, 40)))
            using (var frame = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 40, 40), 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, Math.Max(9f, img.Width / 80f), System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                double kx = img.Width / (right - left), ky = img.Height / (top - bottom);
                var mid = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                for (int i = 0; i < SpotOrder.Length; i++)
                {
                    Piece p = SpotOrder[i].StartsWith("back") ? back : front;
                    double[] b = LogoSpots[SpotOrder[i]];
                    float cx = (float)((p.Left + b[0] * p.WIn - left) * kx), cy = (float)((top - (p.Top - b[1] * p.HIn)) * ky);
                    float w = (float)(b[2] * p.WIn * kx), h = (float)(b[3] * p.HIn * ky), r = font.Size;
                    g.DrawRectangle(frame, cx - w / 2, cy - h / 2, w, h);
                    g.FillEllipse(red, cx - r, cy - r, 2 * r, 2 * r);
                    g.DrawString((i + 1).ToString(), font, System.Drawing.Brushes.White, cx, cy, mid);
                    g.DrawString(SpotLabels[i], font, red, cx, cy + h / 2 + r, mid);
                }
                img.Save(outFile, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // The page's shapes as they are now: tracing adds and deletes shapes while the caller walks them.
        static IEnumerable Shapes(object page)
        {
            dynamic all = ((dynamic)page).Shapes;
            var list = new List<object>();
            for (int i = 1; i <= (int)all.Count; i++) list.Add(all.Item(i));
            return list;
        }

        // CorelDRAW's own bitmap trace (high quality image) of a bitmap shape: the shapes it made, or
        // null when it made none or failed.
        static object TraceBitmapShape(object app, object shape)
        {
            try
            {
                dynamic made = ((dynamic)shape).Bitmap.Trace(cdrTraceHighQualityImage).Finish();
                return made != null && (int)made.Count > 0 ? made : null;
            }
            catch { return null; }
        }
    }
}
