/*
 * Keeps one chat's order draft as public fields and saves it as draft.json in the chat's folder
 * through the Json helper. Load reads each field back by key, and Write stores the same keys, so
 * the two must change together. BuildOrder turns the draft fields into an order dictionary with
 * snake_case keys. Summary reads those same keys, but from Order rather than from the draft
 * fields. ImagePath turns a picture number counted from 1 into a file that still exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CorelAiLayout;

namespace MiroZa
{
    /// <summary>One Telegram client's order draft, kept in Root\drafts\&lt;chat&gt;.</summary>
    internal class SalesChat
    {
        public long Chat;
        public string Name = "", Dir = "", Step = "", Garment = "", App = "", Team = "";
        public int MockupImage, PendingLogo;
        public bool Ready;
        public object Order;
        public List<object> Images = new List<object>(), History = new List<object>(), Logos = new List<object>();
        public List<string> Details = new List<string>();

        /// <summary>
        /// Load and Write share this one path inside Dir.
        /// </summary>
        static string DraftFile(string dir) { return Path.Combine(dir, "draft.json"); }

        /// <summary>The draft saved in dir, or a fresh one for this chat.</summary>
        public static SalesChat Load(string dir, long chat)
        {
            var c = new SalesChat { Chat = chat, Dir = dir };
            // With no saved file the draft has only Chat and Dir set; every other field keeps its
            // initializer.
            if (!File.Exists(DraftFile(dir))) return c;
            // Write also saves "chat", but it is never read back: Chat always comes from the
            // argument.
            var o = Json.Parse(File.ReadAllText(DraftFile(dir), Encoding.UTF8));
            c.Name = Json.Str(o, "name"); c.Step = Json.Str(o, "step"); c.Garment = Json.Str(o, "garment");
            c.App = Json.Str(o, "app"); c.Team = Json.Str(o, "team");
            c.MockupImage = Json.Int(o, "mockupImage"); c.PendingLogo = Json.Int(o, "pendingLogo");
            c.Ready = Json.Bool(o, "ready"); c.Order = Json.Get(o, "order");
            c.Images.AddRange(Json.Arr(Json.Get(o, "images")).Cast<object>());
            c.History.AddRange(Json.Arr(Json.Get(o, "history")).Cast<object>());
            c.Logos.AddRange(Json.Arr(Json.Get(o, "logos")).Cast<object>());
            // Entries are turned into text with Convert.ToString, so a number saved in details
            // comes back as its string.
            c.Details.AddRange(Json.Arr(Json.Get(o, "details")).Cast<object>().Select(Convert.ToString));
            return c;
        }

        public void Write()
        {
            var o = new Dictionary<string, object> {
                { "chat", Chat }, { "name", Name }, { "step", Step }, { "garment", Garment }, { "app", App }, { "team", Team },
                { "mockupImage", MockupImage }, { "pendingLogo", PendingLogo }, { "ready", Ready }, { "order", Order },
                { "images", Images }, { "history", History }, { "logos", Logos }, { "details", Details } };
            // Overwrites the whole file each time; File.WriteAllText throws if Dir does not exist.
            File.WriteAllText(DraftFile(Dir), Json.Write(o), Encoding.UTF8);
        }

        /// <summary>The order in the shape Agent.NewDeskJob builds.</summary>
        public object BuildOrder()
        {
            // Details are joined with "; ", so ["red", "size L"] gives "red; size L".
            // Logos.ToList() is a new list, so later adds to Logos do not reach an order already
            // built.
            return new Dictionary<string, object>
            {
                { "garment", Garment }, { "mockup_image", MockupImage }, { "team_name", Team },
                { "logos", Logos.ToList() }, { "player_name", "" }, { "player_number", "" }, { "revisions", "" },
                { "instructions", string.Join("; ", Details) }, { "app", App },
            };
        }

        /// <summary>The order as readable lines (read from Order alone: desk and web orders have nothing else).</summary>
        public string Summary()
        {
            var o = Order;
            var lines = new List<string>();
            // Adds a line only when the trimmed value is not blank; for example, team_name "
            // Lions " becomes "🏷 Team: Lions".
            Action<string, string> add = (label, key) => { if (Json.Str(o, key).Trim().Length > 0) lines.Add(label + Json.Str(o, key).Trim()); };
            add("👕 Garment: ", "garment");
            add("🏷 Team: ", "team_name");
            int n = 0;
            foreach (var l in Json.Arr(Json.Get(o, "logos")))
            {
                // A spot found at index 2 of Designer.SpotOrder prints as "3 " plus SpotLabels[2].
                // A spot not in the list prints as its raw text.
                int i = Array.IndexOf(Designer.SpotOrder, Json.Str(l, "spot"));
                lines.Add("🔰 Logo " + ++n + " → " + (i >= 0 ? (i + 1) + " " + Designer.SpotLabels[i] : Json.Str(l, "spot"))
                    + (Json.Str(l, "note").Length > 0 ? " (" + Json.Str(l, "note") + ")" : ""));
            }
            add("👤 Player: ", "player_name");
            add("#️⃣ Number: ", "player_number");
            add("🔁 Revisions: ", "revisions");
            add("📝 Details: ", "instructions");
            return string.Join("\n", lines);
        }

        /// <summary>The file of picture n (from 1), "" when there is none.</summary>
        public string ImagePath(int n)
        {
            // Any n outside 1..Images.Count gives "".
            string p = n >= 1 && n <= Images.Count ? Json.Str(Images[n - 1], "path") : "";
            // A path whose file is gone from disk also gives "".
            return p.Length > 0 && File.Exists(p) ? p : "";
        }
    }
}
