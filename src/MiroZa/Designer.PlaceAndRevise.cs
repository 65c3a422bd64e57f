/*
 * Places a job's generated art onto the open document's boards, then exports a preview and saves.
 * PlaceAndPreview reads texts.json and layers.json from the job's layout folder and builds one
 * placement item per role. Each item can get upscaled layers, an optional AI vector plate and, on
 * the front, a moved team-name piece. Logos go on by spot or by an explicit box. Revise and Fix
 * run an engine "edit" on saved images, keep a one-time "_before_fix" copy and overwrite the
 * working image before rebuilding or re-placing. A COM message filter makes busy-rejected calls
 * retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using CorelAiLayout;
using static CorelAiLayout.Json;

namespace MiroZa
{
    partial class Designer
    {
        private readonly CorelHost corel = new CorelHost();
        private readonly PsHost ps = new PsHost();
        private readonly AiHost ai = new AiHost();
        /// <summary>
        /// Both arrays hold seven entries in the same order, so a spot and its display label share
        /// an index.
        /// </summary>
        public static readonly string[] SpotOrder = { "front-left-chest", "front-right-chest", "front-center", "front-bottom",
            "back-top", "back-center", "back-bottom" };
        public static readonly string[] SpotLabels = { "Left chest", "Right chest", "Center front", "Front bottom", "Upper back", "Center back", "Lower back" };
        // A pattern's template SVG knows where the names, numbers, and team
        // names go on that exact shirt. What's standard is only the widest
        // width to use.
        private Dictionary<string, double[]> zones = new Dictionary<string, double[]>();
        /// <summary>
        /// PlaceTeamName reads a spot as center x, center y, a height figure and the widest width,
        /// all as board fractions.
        /// </summary>
        private static readonly Dictionary<string, double[]> TextSpots = new Dictionary<string, double[]>{
            {"name",new[]{.5,.19,.06,.62}},{"number",new[]{.5,.4,.27,.6}},{"team",new[]{.5,.34,.075,.72}}};
        // Where logos without an explicit box go, by spot.
        private static readonly Dictionary<string, double[]> LogoSpots = new Dictionary<string, double[]>{
            {"front-left-chest",new[]{.66,.245,.16,.10}},{"front-right-chest",new[]{.34,.245,.16,.10}},
            {"front-center",new[]{.5,.53,.42,.24}},{"front-bottom",new[]{.5,.86,.32,.10}},
            {"back-top",new[]{.5,.10,.24,.07}},{"back-center",new[]{.5,.66,.40,.20}},
            {"back-bottom",new[]{.5,.88,.34,.10}}};
        // Everything that went into a design also goes onto the boards.
        private string PlaceAndPreview(Job j, IHost h, Dictionary<string, Piece> map)
        {
            // Every per-role upscale in the loop below falls between this call and EndJob; logo
            // placing, export and save come after EndJob.
            Upscaler.BeginJob();     // checkbox on/off is frozen for this one
            UpscalePanels(j, map);
            var texts = new Dictionary<string, object>();
            // A missing or unreadable texts.json leaves the dictionary empty, so no role gets
            // text.
            try { texts = Obj(Parse(File.ReadAllText(Path.Combine(j.LayoutDir, "texts.json")))); } catch { }
            // T-shirts and sleeves-only jobs carry no names or numbers.
            if (EngineGarment(j, map) != "tshirt" && Json.Str(j.Order, "parts") != "sleeves") Standardize(j, texts);
            else texts.Clear();
            var sets = new Dictionary<string, object>();
            // Without a readable layers.json no role has a layer set, so a role gets layers only
            // if a vector plate is built for it below.
            try { sets = Obj(Parse(File.ReadAllText(Path.Combine(j.LayoutDir, "layers.json")))); } catch { }
            var items = new List<CorelAiLayout.CorelSide.PlaceItem>();
            foreach (var kv in map)
            {
                // A role with a board but no produced file gets no placement item at all.
                if (!j.Files.ContainsKey(kv.Key)) continue;
                object set = sets.ContainsKey(kv.Key) ? sets[kv.Key] : null;
                // A layers entry whose background file no longer exists is treated as if there
                // were none.
                if (set != null && !File.Exists(Json.Str(set, "background"))) set = null;
                // The background is the layer set's own, else the role's base file when the job is
                // background-only, else null; a null background makes Vectorize return null.
                string background = set != null ? Json.Str(set, "background") : BackgroundOnly(j) ? Engine.BaseFile(j.Files[kv.Key]) : null;
                // The background is upscaled only when the role's working file differs from its
                // base file; on failure the error is logged and the set keeps the original
                // background.
                if (set != null && j.Files[kv.Key] != Engine.BaseFile(j.Files[kv.Key]))
                    try { var d = new Dictionary<string, object>(Obj(set)); d["background"] = Upscaler.Run(Json.Str(set, "background")); set = d; }
                    catch (Exception e) { Agent.Log("  upscale " + kv.Key + " background failed (" + e.Message + ")"); }
                if (set != null) set = UpscaleArt(kv.Key, set, kv.Value);  // big editable pieces too
                // A vectorized plate goes over the top.
                var vec = Vectorize(j, kv.Key, background);
                // The set is copied before "vector" is added, so the parsed layers object is not
                // changed. With no layer set, a fresh one is built from the role's file with an
                // empty art list, so the plate still has a background.
                if (vec != null) { var d = set != null ? new Dictionary<string, object>(Obj(set)) : new Dictionary<string, object> { { "background", j.Files[kv.Key] }, { "art", new List<object>() } }; d["vector"] = vec; set = d; }
                // Only the front board gets its team-name piece moved.
                if (set != null && kv.Key == "front") set = PlaceTeamName(j, set);
                if (set != null) Agent.Log("  " + kv.Key + ": background + " + Json.Arr(Json.Get(set, "art")).Count + " art layer(s)");
                // Texts are looked up by role name in texts.json; a role without an entry gets
                // whatever Json.Arr makes of null.
                items.Add(new CorelAiLayout.CorelSide.PlaceItem { Role = kv.Key, File = j.Files[kv.Key], TargetId = kv.Value.Id, Layers = set, Texts = Json.Arr(texts.ContainsKey(kv.Key) ? texts[kv.Key] : null) });
            }
            Upscaler.EndJob();
            var notes = new List<string>();
            // The host adds messages to notes while placing, and those are logged as text notes.
            h.Place(items, notes);
            foreach (var n in notes) Agent.Log("  text: " + n);
            var logosPerRole = new Dictionary<string, int>();
            foreach (var logo in j.Logos)
            {
                string spot = Json.Str(logo, "spot").ToLowerInvariant(), fn = Json.Str(logo, "file");
                var boxArr = Json.Arr(Json.Get(logo, "box"));
                double[] b;
                // An explicit box counts only when it has four numbers and the spot starts with
                // front or back. For example, spot "sleeve" with a box fails this test and the
                // LogoSpots lookup, so the logo goes to front-center.
                if (boxArr.Count == 4 && (spot.StartsWith("front") || spot.StartsWith("back")))  // artist-given frame
                {
                    b = boxArr.Cast<object>().Select(v => Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                }
                else if (!LogoSpots.TryGetValue(spot, out b)) { Agent.Log("  logo spot \"" + spot + "\" unknown - put on front-center"); b = LogoSpots["front-center"]; spot = "front-center"; }
                // Any spot not starting with "back" lands on the front board.
                string role = spot.StartsWith("back") ? "back" : "front";
                // Logos are skipped when the board is absent, the file is missing or the order is
                // sleeves-only.
                if (!map.ContainsKey(role) || !File.Exists(fn) || Json.Str(j.Order, "parts") == "sleeves") continue;
                // Logos are counted per board, so two front logos are named "front logo 1" and
                // "front logo 2".
                logosPerRole.TryGetValue(role, out int n); logosPerRole[role] = ++n;
                h.PlaceLogo(map[role].Id, fn, "OBTANO " + role + " logo " + n, b[0], b[1], b[2], b[3]);
                Agent.Log("  logo " + Path.GetFileName(fn) + " -> " + spot);
            }
            string preview = Path.Combine(j.Dir, "preview.png");
            h.Export(map.Values.Select(p => p.Id).ToList(), preview, 1600);
            // A failed save is only logged, and the preview path is still returned.
            try { h.Save(Agent.CdrVersion); } catch (Exception e) { Agent.Log("save: " + e.Message); }
            return preview;
        }
        // An AI vector of a plate's flat photo. Engine modes are default / simple;
        // anything else leaves the plate without one.
        private string Vectorize(Job j, string role, string src)
        {
            string mode = Json.Str(j.Order, "vector");
            // Only modes "default" and "simple" produce a vector, and only from an existing source
            // file.
            if ((mode != "default" && mode != "simple") || src == null || !File.Exists(src)) return null;
            string svg = Path.Combine(j.LayoutDir, role + "_vector" + (mode == "simple" ? "_simple" : "") + ".svg");
            try
            {
                // A previous SVG is reused if it is no older than the source and over 100 bytes. A
                // 60-byte or stale file is regenerated.
                if (File.Exists(svg) && File.GetLastWriteTimeUtc(svg) >= File.GetLastWriteTimeUtc(src) && new FileInfo(svg).Length > 100) { Agent.Log("  " + role + ": AI vector kept from the last run"); return svg; }
                Agent.Log("  " + role + ": AI vector (" + mode + ")...");
                var ev = RunEngine(new List<string> { "vector", "--in", src, "--out", svg, "--mode", mode, "--env", @"D:\DESIGN-GRABBER\designgrabber\.env" }, null, j);
                var err = Engine.LastEvent(ev, "error");
                // An error event from the engine, or no SVG on disk, both end in the catch below.
                if (err != null) throw new Exception(Json.Str(err, "msg"));
                if (!File.Exists(svg)) throw new Exception("no SVG came back");
                Agent.Log("  " + role + ": AI vector done (" + new FileInfo(svg).Length / 1024 + " KB)");
                return svg;
            }
            catch (Exception ex)
            {
                Agent.Log("  " + role + ": AI vector failed (" + ex.Message + ") - placed without it");
                // The partial SVG is deleted so the reuse check cannot pick it up next run.
                try { File.Delete(svg); } catch { }
                return null;
            }
        }
        // The team name art: the widest text piece at chest level goes to the
        // team spot, scaled to fit it (at most doubled).
        private object PlaceTeamName(Job j, object set)
        {
            // The art is left as drawn for background-only or as-is jobs, and when the order has
            // no team name.
            if (BackgroundOnly(j) || AsIs(j) || Json.Str(j.Order, "team_name").Length == 0) return set;
            var art = Json.Arr(Json.Get(set, "art")).Cast<object>().ToList();
            int idx = -1; double widest = 0;
            for (int i = 0; i < art.Count; i++)
            {
                double x = Json.Dbl(art[i], "x"), y = Json.Dbl(art[i], "y"), w = Json.Dbl(art[i], "w"), h0 = Json.Dbl(art[i], "h");
                double cx = x + w / 2, cy = y + h0 / 2;
                if (!LooksLikeText(Json.Str(art[i], "name"))) continue;
                // A candidate must read as text, be at least 0.30 wide, have its center between
                // 0.12 and 0.65 down and within 0.15 of the middle; the widest wins. For example,
                // x 0.2, w 0.6, y 0.25, h 0.1 gives center (0.5, 0.3), so it qualifies.
                if (w >= 0.30 && cy > 0.12 && cy < 0.65 && Math.Abs(cx - 0.5) < 0.15 && w > widest) { idx = i; widest = w; }
            }
            if (idx < 0) { Agent.Log("  team name: no wide TEXT art piece at chest level - left where the artist drew it"); return set; }
            double[] b = Spot("team");
            // With a team zone the height cap is b[2]/0.8; otherwise it is b[2]*2.5.
            double capW = b[3], capH = zones.ContainsKey("team") ? b[2] / 0.8 : b[2] * 2.5;
            double w0 = Json.Dbl(art[idx], "w"), h = Json.Dbl(art[idx], "h");
            // The scale is the tighter of the width and height fits, capped at 2. With b =
            // {.5,.34,.075,.72} and no zone, capH is 0.1875; a 0.6×0.1 piece gives min(2, 1.2,
            // 1.875) = 1.2, so it becomes 0.72×0.12.
            double sc = Math.Min(2.0, Math.Min(capW / w0, capH / h));
            double nw = w0 * sc, nh = h * sc;
            var moved = new Dictionary<string, object>(Obj(art[idx]));
            // The resized piece is centered on the spot's center point, so x = 0.5 − 0.36 = 0.14
            // in the example above.
            moved["x"] = b[0] - nw / 2; moved["y"] = b[1] - nh / 2; moved["w"] = nw; moved["h"] = nh;
            art[idx] = moved;
            // Both the art entry and the set are copies, so the caller's set is left as it was.
            var outSet = new Dictionary<string, object>(Obj(set));
            outSet["art"] = art;
            Agent.Log("  team name: art " + (idx + 1) + " moved to the team spot (x" + sc.ToString("0.00") + ")");
            return outSet;
        }
        // Whether an art piece's name reads as text rather than a figure.
        private static bool LooksLikeText(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            // Figure words are checked before text words. So "team emblem" is not text, and a name
            // matching neither list is not text either.
            if (n.Length == 0) return true;   // word-boxed with no name is text until shown otherwise
            foreach (string s in new[] { "silhouette", "character", "figure", "person", "people", "woman", "women", "female", "man ", "mascot", "animal",
                "seal", "emblem", "badge", "crest", "icon", "skyline", "building", "graphic", "shape" }) if (n.Contains(s)) return false;
            foreach (string s in new[] { "text", "name", "title", "lettering", "word", "wordmark", "typography", "script", "quote" }) if (n.Contains(s)) return true;
            return false;
        }

        /// <summary>
        /// Removes a role's entry from layers.json so a later PlaceAndPreview places the edited
        /// image without layers cut from the old one. The file is rewritten only if the role was
        /// present, and errors are only logged.
        /// </summary>
        private static void DropLayers(Job j, string role)
        {
            string path = Path.Combine(j.LayoutDir, "layers.json");
            try
            {
                if (!File.Exists(path)) return;
                var all = Obj(Parse(File.ReadAllText(path)));
                if (all.Remove(role)) File.WriteAllText(path, Json.Write(all));
            }
            catch (Exception e) { Agent.Log("  layers.json: " + e.Message); }
        }
        /// <summary>
        /// For each part, edits its saved run image in place, then rebuilds with every existing run
        /// design marked to keep. It throws on the first part that has no saved image or comes back
        /// almost unchanged.
        /// </summary>
        public string Revise(Job j, string pattern, List<string> parts, string prompt, Action<string> say)
        {
            foreach (string part in parts)
            {
                var first = RunImage(j, part);
                if (first == null) throw new Exception("There is no saved " + part + " design on #" + j.Id + " to revise - use Redo.");
                say("Revising the " + (part == "body" ? "front & back" : part == "legs" ? "shorts" : part));
                string output = Path.Combine(j.LayoutDir, Path.GetFileNameWithoutExtension(first) + "_fix.png");
                var ev = RunEngine(new List<string> { "edit", "--in", first, "--prompt", prompt, "--out", output, "--env", @"D:\DESIGN-GRABBER\designgrabber\.env" }, null, j);
                var result = Engine.LastEvent(ev, "result");
                // The unchanged check applies only when the result reports a "changed" value;
                // below 0.002 counts as unchanged.
                if (result != null && Json.Get(result, "changed") != null && Json.Dbl(result, "changed") < 0.002)
                    throw new Exception("Monkey Layout returned the " + part + " unchanged. Try wording the revision differently.");
                string before = Path.Combine(j.LayoutDir, Path.GetFileNameWithoutExtension(first) + "_before_fix.png");
                // The first revision's copy is kept, so repeated revisions still leave the
                // original image as the before copy.
                if (!File.Exists(before)) File.Copy(first, before);   // pristine source, ahead of any applied revision
                File.Copy(output, first, true);
            }
            string[] wants = { "front_back", "sleeves", "legs", "hood" };
            string[] pics = { "run1_front_back.png", "run2_sleeves.png", "run1_legs.png", "run3_hood.png" };
            // wants and pics pair up by index. For example, if only run1_front_back.png and
            // run1_legs.png exist, this gives "front_back,legs".
            j.RedoKeepDesign = string.Join(",", wants.Where((_, i) => File.Exists(Path.Combine(j.LayoutDir, pics[i]))));
            return Build(j, pattern, say);
        }
        private static string RunImage(Job j, string part)
        {
            // Any part other than sleeves or legs looks for the front/back image first, then falls
            // back to the legs image.
            string[] names = part == "sleeves" ? new[] { "run2_sleeves.png", "run2_long_sleeves.png" }
                : part == "legs" ? new[] { "run1_legs.png" } : new[] { "run1_front_back.png", "run1_legs.png" };
            return names.Select(n => Path.Combine(j.LayoutDir, n)).FirstOrDefault(File.Exists);
        }

        // The red check's fix: a real Monkey edit on flagged pieces, onto the
        // same boards and files as the first success.
        public string Fix(Job j, string pattern, List<string> roles, string prompt, Action<string> say)
        {
            // The job's document is opened and scanned once, and the pieces found there receive
            // the edited images.
            var host = OpenJobDoc(j, pattern);
            var pieces = FindPieces(host.Scan());
            foreach (var role in roles)
            {
                if (!j.Files.ContainsKey(role)) continue;
                say("Editing the " + role);
                string src = j.Files[role], output = Path.Combine(j.LayoutDir, role + "_fix.png");
                var ev = RunEngine(new List<string> { "edit", "--in", src, "--prompt", prompt, "--out", output, "--env", @"D:\DESIGN-GRABBER\designgrabber\.env" }, null, j);
                var result = Engine.LastEvent(ev, "result");
                if (result != null && Json.Get(result, "changed") != null && Json.Dbl(result, "changed") < 0.002)
                    throw new Exception("Monkey Layout returned the " + role + " unchanged. Try wording the fix differently.");
                string before = Path.Combine(j.LayoutDir, role + "_before_fix.png");
                if (!File.Exists(before)) File.Copy(src, before);
                // The edit is written to the role's own .png in the layout folder, and the job is
                // pointed at that file before its stale layers are dropped.
                File.Copy(output, Path.Combine(j.LayoutDir, role + ".png"), true);
                j.Files[role] = Path.Combine(j.LayoutDir, role + ".png");
                DropLayers(j, role);
            }
            say("Upscale + place into " + host.Name);
            return PlaceAndPreview(j, host, pieces);
        }

        // COM calls the target rejects as busy are retried for up to 2 minutes
        // instead of failing.
        public static void RegisterRetryFilter()
        {
            // The previously registered filter returned in the out parameter is discarded.
            CoRegisterMessageFilter(new RetryFilter(), out _);
        }

        private class RetryFilter : IOleMessageFilter
        {
            public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
            {
                return 0; // SERVERCALL_ISHANDLED
            }

            public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
            {
                // dwTickCount is the time since the call began, so retrying every 250 ms allows up
                // to about 480 tries before the 120,000 ms limit cancels the call.
                if (dwRejectType == 2 /* BUSY */ && dwTickCount < 120_000)
                    return 250;  // retry after 250 ms, keep waiting
                return -1;  // cancel
            }

            public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
            {
                return 2; // PENDINGMSG_WAITNOPROCESS
            }
        }
    }
}
