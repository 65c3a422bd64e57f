/*
 * Holds one job's record and saves it to, or loads it from, job.json inside the job's folder. Dir
 * is the anchor: the layout folder and the three per-app document paths are built from it, and Doc
 * picks one of them by App. Save writes the persisted fields and then calls Agent.NotifyChanged.
 * Load reads those fields back, filling zeros and defaults for anything missing. Source and
 * ClientKey classify where a job came from and group jobs from the same client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CorelAiLayout;

namespace MiroZa
{
    class Job
    {
        public string Id = "", Status = "", Dir = "", Mockup = "", Details = "";
        public string ClientName = "", Error = "";
        /// <summary>
        /// These two fields are not written by Save, so they come back empty after Load.
        /// </summary>
        public string RedoKeepDesign = "", RedoKeepLayers = "";       // คำสั่ง Redo: คงดีไซน์เดิม / คงเลเยอร์เดิม
        public Dictionary<string, string> Files = new Dictionary<string, string>();
        /// <summary>
        /// Holds whatever value job.json stores under "order". If that key is missing, it is an
        /// empty dictionary.
        /// </summary>
        public object Order = new Dictionary<string, object>();
        public List<object> Logos = new List<object>();
        public string LayoutDir { get { return Path.Combine(Dir, "layout"); } }
        public string Cdr { get { return Path.Combine(Dir, "job.cdr"); } }
        public string Psd { get { return Path.Combine(Dir, "job.psd"); } }
        public string Ai { get { return Path.Combine(Dir, "job.ai"); } }
        /// <summary>แอปที่ใช้จัดงาน: corel / photoshop / illustrator</summary>
        public string App = "corel";
        /// <summary>
        /// Any App value other than the two named ones is treated as the default app, both here and
        /// in Doc.
        /// </summary>
        public bool InPhotoshop { get { return App == "photoshop"; } }
        public bool InIllustrator { get { return App == "illustrator"; } }
        /// <summary>ชื่อแอปสำหรับแสดงในข้อความ</summary>
        public string AppName { get { return InPhotoshop ? "Photoshop" : (InIllustrator ? "Illustrator" : "CorelDRAW"); } }
        /// <summary>งานที่สร้างในร้านเอง ไม่ได้มาจากเว็บหรือแชทลูกค้า</summary>
        public bool Desk { get { return !Web && ClientChat == 0; } }
        /// <summary>
        /// Web is checked before the chat id in Source and ClientKey, so a web job is grouped by
        /// name even if it also has a chat id.
        /// </summary>
        public bool Web;
        public long ClientChat = 0;                       // แชท Telegram ของลูกค้า
        public long PreviewMsg = 0, OwnerMsg = 0;

        /// <summary>
        /// A non-web job with a nonzero ClientChat reports the chat source. Otherwise it is "desk".
        /// </summary>
        public string Source { get { return Web ? "web" : (Desk ? "desk" : "Telegram"); } }
        /// <summary>ไฟล์เอกสารหลักของงานตามแอปที่ใช้จัด</summary>
        public string Doc
        {
            get
            {
                return InPhotoshop ? Psd
                     : InIllustrator ? Ai
                     : Cdr;
            }
        }

        /// <summary>กุญแจรวมลูกค้าเดียวกัน</summary>
        public string ClientKey
        {
            get
            {
                // A non-web job keys on its chat id, such as "tg:12345", or on "" when there is no
                // chat.
                if (!Web) return ClientChat == 0 ? "" : "tg:" + ClientChat;
                // Takes the text after the last "·" and before a trailing "(web)", then trims and
                // lowercases it. For example, "A · Blue Sign (web)" becomes "blue sign". A name
                // that does not match gives "".
                var m = Regex.Match(ClientName ?? "", @"·\s*([^·]+?)\s*\(web\)\s*$");
                return m.Success ? m.Groups[1].Value.Trim().ToLowerInvariant() : "";
            }
        }

        public void Save()
        {
            var o = new Dictionary<string, object> {
                { "id", Id }, { "status", Status }, { "mockup", Mockup }, { "details", Details }, { "clientName", ClientName },
                { "clientChat", ClientChat }, { "previewMsg", PreviewMsg }, { "ownerMsg", OwnerMsg },
                { "error", Error }, { "files", Files }, { "order", Order }, { "logos", Logos }, { "web", Web },
                { "app", App } };
            // Overwrites job.json in Dir, so the folder must already exist.
            File.WriteAllText(Path.Combine(Dir, "job.json"), Json.Write(o), Encoding.UTF8);
            // Listeners are notified only after the file has been written.
            Agent.NotifyChanged();
        }
        public static Job Load(string dir)
        {
            // Throws if job.json is missing or unreadable.
            var o = Json.Parse(File.ReadAllText(Path.Combine(dir, "job.json"), Encoding.UTF8));
            var j = new Job { Dir = dir, Id = Json.Str(o, "id"), Status = Json.Str(o, "status"),
                Mockup = Json.Str(o, "mockup"), Details = Json.Str(o, "details"),
                ClientName = Json.Str(o, "clientName"), Error = Json.Str(o, "error") };
            // A missing number becomes 0. Convert.ToInt64 accepts whatever numeric or
            // numeric-string value the parser returns.
            j.ClientChat = Convert.ToInt64(Json.Get(o, "clientChat") ?? 0);
            j.PreviewMsg = Convert.ToInt64(Json.Get(o, "previewMsg") ?? 0);
            j.OwnerMsg = Convert.ToInt64(Json.Get(o, "ownerMsg") ?? 0);
            j.Web = Json.Bool(o, "web");
            // Any other or missing app value leaves the default set in the field initializer.
            var ap = Json.Str(o, "app"); if (ap == "photoshop" || ap == "illustrator") j.App = ap;
            // File entries are stored as strings regardless of their JSON type.
            foreach (var kv in Json.Obj(Json.Get(o, "files"))) j.Files[kv.Key] = Convert.ToString(kv.Value);
            j.Order = Json.Get(o, "order") ?? new Dictionary<string, object>();
            foreach (var l in Json.Arr(Json.Get(o, "logos"))) j.Logos.Add(l);
            return j;
        }
    }
}
