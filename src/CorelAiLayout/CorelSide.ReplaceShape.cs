using System.Collections;
using System.Text.RegularExpressions;

namespace CorelAiLayout
{
    internal static partial class CorelSide
    {
        /// 旧配置/旧 AI 配置遗留的无尾后缀对象名（JECD txt / JECD XXX），只用于页导入时清理旧槽位。
        private static readonly Regex OldName = new Regex(@"^JECD (txt )?([a-z_]+)( |$)");
        /// 放置槽控件元素名严格为 JECD xxx（小写）；主 AI 里的装饰素材另叫 JECD XXX（大写），不会匹配。
        private static readonly Regex PanelName = new Regex(@"^JECD ([a-z_]+)$");

        /// <summary>
        /// 就地替换：在原位置放入新物件，元素名沿用（供 UI 继续整体拖动换肤），原 PowerClip 容器沿用。
        /// 整步包成一条可撤销的命令组。这里用动态调用，兼容全部支持的 CorelDRAW 版本。
        /// </summary>
        public static void ReplaceShape(object appObj, int id, string file)
        {
            dynamic doc = Doc(appObj);
            doc.BeginCommandGroup("CORELDRAW-AI-LAYOUT edit");
            int oldUnit = (int)doc.Unit;
            // Read and write all coordinates in one fixed unit so old and new sizes match; the
            // caller's unit is restored in finally.
            doc.Unit = cdrInch;
            try
            {
                dynamic old = FindById(doc, id);
                double left = (double)old.LeftX, top = (double)old.TopY;
                double width = (double)old.SizeWidth, height = (double)old.SizeHeight;
                string name = NameOf(old);
                dynamic panel = null;
                // Reading PowerClipParent can throw on an unclipped shape; that counts as no
                // container.
                try { panel = old.PowerClipParent; } catch { panel = null; }

                dynamic f = Import(appObj, doc, file);
                f.SetSize(width, height);
                // Take the offset from f's own edges after SetSize, since resizing can shift its
                // bounding box; moving first would leave it off the old slot.
                f.Move(left - (double)f.LeftX, top - (double)f.TopY); // SetSize 后再算 Move，外边框控件的包围框靠这个
                if (name.Length > 0) f.Name = name;
                if (panel != null) Clip(f, panel);
                // Ordering must run before old is deleted, since old is the reference shape.
                try { f.OrderFrontOf(old); } catch { /* 容器跨层时忽略 */ }
                old.Delete();
                doc.ClearSelection();
                doc.AddToSelection(f);
            }
            finally
            {
                doc.Unit = oldUnit;
                // Ended in finally so a failed swap still closes the undo group.
                doc.EndCommandGroup();
            }
        }
        public class PlaceItem
        {
            public string Role;
            public string File;
            public int TargetId;
            public IList Texts;
            public object Layers;  // layer set from layers.json (background, vector, art); null = no layer set, File is the background
        }
    }
}
