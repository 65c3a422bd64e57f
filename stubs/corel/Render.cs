// STAND-IN for CorelDRAW's automation objects, for the tests: the PNG export (Document.ExportEx and
// its filter's Finish, see CorelStandIn.cs). The selected shapes are drawn with System.Drawing into
// SizeX x SizeY pixels covering the box around them: fills, then each container's PowerClip contents
// (pictures, text, rectangles, groups) clipped to the container, then outlines.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace StandIns
{
    public class ExportFilter
    {
        readonly string file;
        readonly List<Shape> shapes;
        readonly ExportOptions o;
        double left, top, kx, ky;

        internal ExportFilter(string file, List<Shape> shapes, ExportOptions options) { this.file = file; this.shapes = shapes; o = options; }

        public void Finish()
        {
            if (shapes.Count == 0) throw new InvalidOperationException("nothing is selected to export");
            var range = new ShapeRange(shapes);
            left = shapes.Min(s => s.Box().Left); top = shapes.Max(s => s.Box().Top);
            kx = o.SizeX / range.SizeWidth; ky = o.SizeY / range.SizeHeight;
            if (File.Exists(file) && !o.Overwrite) throw new IOException(file + " exists");
            // ResolutionX, ResolutionY and ImageType are never read, so the PNG gets no requested
            // resolution and is always 32-bit ARGB, whereas CorelDRAW writes the resolution and
            // colour mode asked for.
            using (var b = new Bitmap(o.SizeX, o.SizeY, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(o.Transparent ? Color.Transparent : Color.White);
                    g.SmoothingMode = o.AntiAliasingType > 0 ? SmoothingMode.AntiAlias : SmoothingMode.None;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    foreach (var s in shapes) Draw(g, s);
                }
                b.Save(file, ImageFormat.Png);
            }
        }

        RectangleF Px(Shape s)
        {
            var b = s.Box();
            return new RectangleF((float)((b.Left - left) * kx), (float)((top - b.Top) * ky), (float)(b.Width * kx), (float)(b.Height * ky));
        }

        void Draw(Graphics g, Shape s)
        {
            var r = Px(s);
            switch (s.type)
            {
                case Shape.Group: foreach (var k in s.kids) Draw(g, k); return;
                case Shape.Picture:
                    using (var img = new Bitmap(new MemoryStream(s.picture))) g.DrawImage(img, r);
                    break;
                case Shape.Text:
                    using (var path = s.TextPath(100))
                    using (var brush = new SolidBrush(s.fill ?? Color.Black))
                    {
                        var ink = path.GetBounds();
                        if (ink.Width > 0 && ink.Height > 0)
                        {
                            var m = new Matrix();
                            m.Translate(r.X, r.Y);
                            m.Scale(r.Width / ink.Width, r.Height / ink.Height);
                            m.Translate(-ink.X, -ink.Y);
                            path.Transform(m);
                            g.FillPath(brush, path);
                        }
                    }
                    break;
                default:
                    if (s.fill != null) using (var brush = new SolidBrush(s.fill.Value)) g.FillRectangle(brush, r);
                    break;
            }
            if (s.clip.Count > 0)
            {
                var state = g.Save();
                g.IntersectClip(r);
                foreach (var k in s.clip) Draw(g, k);
                g.Restore(state);
            }
            if (s.outlineColor != null && s.outlineWidth > 0)
                using (var pen = new Pen(s.outlineColor.Value, (float)Math.Max(1, s.outlineWidth * kx))) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }
    }
}
