/*
 * Places coloured text into a CorelDRAW document, picks an installed font, and deletes shapes by
 * id. AddText creates the text, colours it, scales it to a target height and an optional maximum
 * width, centres it on a point, then passes it to Clip. PickFont fills the shared fonts set on its
 * first call and reuses it afterwards.
 */
using System;

namespace CorelAiLayout
{
    /// CorelDRAW text: placing text in a shape, choosing an installed font, and deleting a shape by id.
    static partial class CorelSide
    {
        static void AddText(object appObj, object docObj, object targetObj, string name, string text,
                            string color, string font, double cx, double cy, double hIn, double maxW = 0)
        {
            if (string.IsNullOrEmpty(text)) return;
            dynamic app = appObj, doc = docObj;
            dynamic t = doc.ActiveLayer.CreateArtisticText(cx, cy, text, 1033, 1, font, 72);
            t.Name = name;
            // 填色
            string hex = System.Text.RegularExpressions.Regex.Replace(color ?? "", "[^0-9a-fA-F]", "");
            // Non-hex characters are stripped first, so "#FF8800" becomes FF8800 and gives RGB
            // 255, 136, 0; anything that is not exactly six digits falls back to black.
            if (hex.Length != 6) hex = "000000";
            int v = int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            try { t.Fill.ApplyUniformFill(app.CreateRGBColor((v >> 16) & 255, (v >> 8) & 255, v & 255)); } catch { }
            // 按文字盒子高度缩放到目标字高
            double boxH = (double)t.SizeHeight;
            // Width is scaled by the same ratio, so a 2 by 1 box with hIn 0.5 becomes 1 by 0.5.
            if (boxH > 0) t.SetSize((double)t.SizeWidth * hIn / boxH, hIn);
            // 椭圆内最大宽度：放不下就再整体收一收，同时等比缩放（否则宽收窄高会变形）
            double boxW = (double)t.SizeWidth;
            if (maxW > 0 && boxW > maxW) t.SetSize(maxW, (double)t.SizeHeight * maxW / boxW);
            // 直接把盒子中心放到椭圆中心 —— 这样缩放不会把位置带偏
            t.Move(cx - ((double)t.LeftX + (double)t.SizeWidth / 2), cy - ((double)t.TopY - (double)t.SizeHeight / 2));
            Clip(t, targetObj);
        }

        /// 挑第一个本机「已安装」的字体名（候选列表 + 兜底），全不装就回落 Arial。
        /// 解决：模型写的字体不在你机器上时，不再静默落到难看的备选。
        public static string PickFont(System.Collections.IList candidates)
        {
            if (fonts == null)
            {
                fonts = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var ifc = new System.Drawing.Text.InstalledFontCollection())
                        foreach (var f in ifc.Families) fonts.Add(f.Name);
                }
                catch { /* 极端情况下读不到字体列表就只靠兜底 */ }
            }
            var list = new System.Collections.Generic.List<string>();
            // Convert.ToString turns a null entry into an empty string, which the length check
            // below skips.
            if (candidates != null) foreach (var c in candidates) list.Add(Convert.ToString(c));
            list.Add("Basketball");
            list.Add("Arial Black");
            foreach (var name in list)
                if (name.Length > 0 && fonts.Contains(name)) return name;
            // This is also the result when reading the font list failed and the set stayed empty.
            return "Arial";
        }

        public static void DeleteById(object appObj, int id)
        {
            dynamic doc = Doc(appObj);
            // A missing id or a failed delete is ignored without notice.
            try { FindById(doc, id).Delete(); } catch { }
        }
    }
}
