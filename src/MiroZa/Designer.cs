using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MiroZa {
  // ──────────────────────────────────────────────────────────────── Designer
  // Builds one order inside CorelDRAW / Adobe Photoshop / Adobe Illustrator:
  // measures the pattern pieces (FRONT/BACK, LEFT/RIGHT LEG, LEFT/RIGHT SLEEVE),
  // runs the layout engine and places its result into the job's document.
  internal partial class Designer {
    const int cdrTraceHighQualityImage = 6;

    [DllImport("ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
    static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

    object App() { return corel.App(); }
    public static bool IsPsd(string file) { return string.Equals(Path.GetExtension(file), ".psd", StringComparison.OrdinalIgnoreCase); }
    public static bool IsAi(string file) { return string.Equals(Path.GetExtension(file), ".ai", StringComparison.OrdinalIgnoreCase); }
    // Which application edits this job's document.
    IHost Host(Job j) { return j.InPhotoshop ? (IHost)ps : j.InIllustrator ? (IHost)ai : (IHost)corel; }

    // Make sure the job's document exists (seed it from the operator's pattern if it
    // doesn't) and is open; a .cdr that won't open gets an explanation of why.
    IHost OpenJobDoc(Job j, string pattern) {
      IHost h = Host(j);
      if (!File.Exists(j.Doc)) {
        if (String.IsNullOrEmpty(pattern))
          throw new Exception(j.InPhotoshop ? "No Photoshop template: put a .psd with FRONT and BACK layers in the pattern folder, or choose one with Change…" :
                              j.InIllustrator ? "No Illustrator pattern: upload an .ai with pieces named FRONT and BACK (⬆ Upload pattern)." : "No pattern chosen.");
        if (!File.Exists(pattern)) throw new Exception("The pattern file is missing: " + pattern);
        File.Copy(pattern, j.Doc);
      }
      try { h.Open(j.Doc); }
      catch (Exception e) {
        // Only a .cdr gets the version diagnosis; any other open failure is rethrown unchanged.
        if (!j.Doc.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase)) throw;
        int us = 0;
        int file = CdrFileVersion(j.Doc);
        try { us = (int)((dynamic)((CorelHost)h).App()).VersionMajor; } catch { }
        // Either version being 0 (unreadable) skips the too-new message and falls through to the
        // general one.
        if (file > 0 && us > 0 && file > us)
          throw new Exception("The pattern " + Path.GetFileName(pattern) + " was saved in CorelDRAW " + CdrYear(file)
            + ", but this PC has CorelDRAW " + CdrYear(us) + " - an older CorelDRAW cannot open a newer file. Open the pattern in the newer CorelDRAW,"
            + " Save As version " + us + " (" + CdrYear(us) + "), and upload that copy.");
        throw new Exception("CorelDRAW " + (us > 0 ? CdrYear(us) + " " : "")
          + "could not open the pattern " + Path.GetFileName(pattern) + ". If it was made in a newer CorelDRAW, save it as version " + (us > 0 ? us.ToString() : "of this PC's CorelDRAW")
          + " and upload it again. (" + e.Message + ")");
      }
      return h;
    }

    // The CorelDRAW version a .cdr was saved from - kept in "root.dat"
    // at offset 11 (17 = X7 ... 26 = 2025, same numbering as VersionMajor). 0 when
    // it can't be read.
    static int CdrFileVersion(string file) {
      try {
        byte[] rd = null;
        using (var zip = System.IO.Compression.ZipFile.OpenRead(file)) {
          var e = zip.Entries.FirstOrDefault(x => x.FullName.EndsWith("root.dat", StringComparison.OrdinalIgnoreCase));
          if (e != null) using (var s = e.Open()) {
            rd = new byte[12];
            // Only the first 12 bytes are read: a three-letter tag at 8-10 and the version letter
            // at 11.
            s.Read(rd, 0, 12);
          }
        }
        if (rd == null || rd[8] != 'C' || rd[9] != 'D' || rd[10] != 'R') return 0;
        switch ((char)rd[11]) {
          case 'H': return 17;
          case 'J': return 18;
          case 'K': return 19;
          case 'L': return 20;
          case 'M': return 21;
          case 'N': return 22;
          case 'O': return 23;
          case 'P': return 24;
          case 'R': return 25;
          case 'T': return 26;
          // Letters past 'T' are reported as 27, so they still count as newer than any known
          // version; unknown earlier letters give 0.
          default: return rd[11] > 'T' ? 27 : 0;
        }
      } catch { return 0; }
    }

    static string CdrYear(int v) {
      switch (v) {
        case 17: return "X7"; case 18: return "X8"; case 19: return "2017"; case 20: return "2018";
        case 21: return "2019"; case 22: return "2020"; case 23: return "2021"; case 24: return "2022/2023";
        case 25: return "2024"; case 26: return "2025"; default: return "v" + v;
      }
    }

    // FRONT and BACK pieces by name; LEFT/RIGHT SLEEVE and LEFT/RIGHT LEG by side.
    // Unnamed patterns fall back to the biggest shapes.
    static Dictionary<string, CorelAiLayout.Piece> FindPieces(List<CorelAiLayout.Piece> pieces) {
      var map = new Dictionary<string, CorelAiLayout.Piece>();
      Func<CorelAiLayout.Piece, string> nm = p => p.Name.Trim().ToLowerInvariant();
      foreach (var role in new[] { "front", "back" }) {
        var exact = pieces.FirstOrDefault(p => nm(p) == role);
        // Whole-word matching lets "front panel" count as FRONT but not "frontal", and sleeve
        // names are excluded so "front sleeve" is not taken as the body.
        var word = pieces.FirstOrDefault(p => !nm(p).Contains("sleeve") && System.Text.RegularExpressions.Regex.IsMatch(nm(p), "\\b" + role + "\\b"));
        // An exact name wins over a name that merely contains the word.
        if (exact != null || word != null) map[role] = exact ?? word;
      }
      // Sleeves and legs, by side.
      foreach (var side in new[] { "left", "right" }) {
        string s1 = side.Substring(0, 1);
        var sleeve = pieces.FirstOrDefault(p => nm(p).Contains("sleeve")
          && System.Text.RegularExpressions.Regex.IsMatch(nm(p), "\\b(" + side + "[a-z]?|" + s1 + ")\\b"));
        if (sleeve != null) map[side + "_sleeve"] = sleeve;
        // Pieces already chosen are skipped so one shape never serves as two roles.
        var leg = pieces.FirstOrDefault(p => !map.Values.Contains(p) && System.Text.RegularExpressions.Regex.IsMatch(nm(p), "\\bleg")
          && System.Text.RegularExpressions.Regex.IsMatch(nm(p), "\\b(" + side + "[a-z]?|" + s1 + ")\\b"));
        if (leg != null) map[side + "_leg"] = leg;
      }
      // Only legs with no body mean shorts; these are returned without any fallback to large
      // shapes.
      bool legs = map.ContainsKey("left_leg") && map.ContainsKey("right_leg") && !map.ContainsKey("front") && !map.ContainsKey("back");
      var rest = pieces.Where(p => !map.Values.Contains(p)).OrderByDescending(p => p.WIn * p.HIn).ToList();
      if (legs) return map; // LEFT LEG + RIGHT LEG: shorts
      if (!map.ContainsKey("front") && !map.ContainsKey("back") && rest.Count >= 2) {
        // The two largest unclaimed shapes are ordered by Left, so the leftmost becomes FRONT.
        var top = rest.Take(2).OrderBy(p => p.Left).ToList();
        map["front"] = top[0]; map["back"] = top[1];
        rest = rest.Skip(2).ToList();
        Agent.Log("  pattern has no FRONT/BACK names: using the two biggest shapes (left = FRONT, right = BACK)");
      } else if (!map.ContainsKey("front") || !map.ContainsKey("back")) {
        // With only one body name present, the largest unclaimed shape takes the other role.
        if (rest.Count >= 1) { string m = map.ContainsKey("front") ? "back" : "front"; map[m] = rest[0]; rest = rest.Skip(1).ToList(); Agent.Log("  pattern has no " + m.ToUpperInvariant() + " name: using the biggest other shape"); }
      }
      if (map.ContainsKey("front") && !map.ContainsKey("left_sleeve") && !map.ContainsKey("right_sleeve")) {
        // Unnamed sleeves: the next two shapes of at least a sixth of the body's area.
        double body = map["front"].WIn * map["front"].HIn;
        // Sleeve candidates must be at least a sixth of FRONT's area, e.g. 30x40 in body gives 200
        // sq in; the two largest such shapes are ordered left to right, then by Top descending.
        var two = rest.Where(p => p.WIn * p.HIn >= body / 6.0).Take(2).OrderBy(p => p.Left).ThenByDescending(p => p.Top).ToList();
        if (two.Count == 2) {
          map["left_sleeve"] = two[0]; map["right_sleeve"] = two[1];
          Agent.Log("  pattern has unnamed sleeves: using the next two shapes as LEFT and RIGHT SLEEVE");
        }
      }
      return map;
    }

    // Which garment to tell the planner: LEG pieces mean shorts (or a set with a
    // body), no sleeves means a jersey, otherwise the order's garment decides.
    static string EngineGarment(Job j, Dictionary<string, CorelAiLayout.Piece> map) {
      bool legs = map.ContainsKey("left_leg") && map.ContainsKey("right_leg");
      // Legs plus a FRONT mean a set; legs without one mean shorts.
      if (legs) return map.ContainsKey("front") ? "set" : "shorts";
      if (!map.ContainsKey("left_sleeve") && !map.ContainsKey("right_sleeve")) return "jersey";
      // Sleeved garments count as "warmer" when the order's garment mentions "warmer" or "long",
      // ignoring case.
      return System.Text.RegularExpressions.Regex.IsMatch(CorelAiLayout.Json.Str(j.Order, "garment"), "warmer|long", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "warmer" : "tshirt";
    }

    // Runs the layout engine, returning every JSON event it printed. The label of
    // each "step" event that starts is passed to `say`.
    static List<object> RunEngine(List<string> args, Action<string> say, Job job = null) {
      var events = new List<object>();
      var psi = new ProcessStartInfo(CorelAiLayout.Engine.Exe, string.Join(" ", args.Select(CorelAiLayout.Engine.Quote)))
      { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
      // Sign-in is checked before any process starts, so no engine runs without a token.
      if (!CorelAiLayout.Account.SignedIn) throw new Exception("Not signed in. Open Settings and sign in with your Design Grabber account first.");
      psi.EnvironmentVariables["OBTANO_TOKEN"] = CorelAiLayout.Account.Token;
      psi.EnvironmentVariables["OBTANO_SERVER"] = CorelAiLayout.Account.Server;
      using (var p = Process.Start(psi)) {
        // Stderr is read asynchronously so a full error pipe cannot stall the engine while stdout
        // is read.
        p.ErrorDataReceived += (_, __) => { /* stderr is drained and ignored */ };
        p.BeginErrorReadLine();
        string line;
        while ((line = p.StandardOutput.ReadLine()) != null) {
          // Only lines starting with "{" are events; other output and unparsable lines are
          // skipped.
          if (!line.TrimStart().StartsWith("{")) continue;
          object ev;
          try { ev = CorelAiLayout.Json.Parse(line); } catch { continue; }
          events.Add(ev);
          if (CorelAiLayout.Json.Str(ev, "event") == "step" && CorelAiLayout.Json.Str(ev, "state") == "start" && say != null)
            say(CorelAiLayout.Json.Str(ev, "label").Length > 0 ? CorelAiLayout.Json.Str(ev, "label") : CorelAiLayout.Json.Str(ev, "id"));
          if (CorelAiLayout.Json.Str(ev, "event") == "log") { // the engine's records reach the job log
            Agent.Log("  engine: " + CorelAiLayout.Json.Str(ev, "msg"));
          }
        }
        // The process is awaited after stdout closes so it has exited before its events are
        // judged.
        p.WaitForExit();
      }
      var err = CorelAiLayout.Engine.LastEvent(events, "error");
      // The last error event fails the run even if a result was also printed.
      if (err != null) throw new Exception(CorelAiLayout.Json.Str(err, "msg"));
      return events;
    }

    // Re-exports the existing design to preview.png, unchanged, and saves the document.
    public string Reexport(Job j, string pattern) {
      var docName = Path.GetFileName(j.Doc);
      if (!File.Exists(j.Doc)) throw new Exception("There is no " + docName + " to send yet - design the order first.");
      IHost h = OpenJobDoc(j, pattern);
      var pieces = FindPieces(h.Scan());
      if (pieces.Count == 0) throw new Exception("No pieces found in " + docName + ".");
      string prev = Path.Combine(j.Dir, "preview.png");
      h.Export(pieces.Values.Select(p => p.Id).ToList(), prev, 1600);
      // A failed save is only logged, so the exported preview is still returned.
      try { h.Save(Agent.CdrVersion); } catch (Exception e) { Agent.Log("save: " + e.Message); }
      return prev;
    }

    // Builds the order into the job folder's document (CorelDRAW, Illustrator,
    // or Photoshop — whichever edits the pattern). `say` reports progress.
    public string Build(Job j, string pattern, Action<string> say) {
      // fresh file every time: the job's copy is seeded again from the pattern
      foreach (IHost old in new IHost[] { corel, ps, ai }) {
        string file = old == ps ? j.Psd : old == ai ? j.Ai : j.Cdr;
        // Each application's copy is closed before deletion because an open document can keep the
        // file locked; a failed close is ignored and the delete is still tried.
        if (File.Exists(file)) { try { old.Close(file); } catch { } File.Delete(file); }
      }
      var asked = CorelAiLayout.Json.Str(j.Order, "app");
      // The pattern's extension decides the application; the order's "app" is used only when there
      // is no pattern, and anything else means CorelDRAW.
      j.App = IsPsd(pattern) ? "photoshop" : IsAi(pattern) ? "illustrator" : (String.IsNullOrEmpty(pattern) && (asked == "photoshop" || asked == "illustrator")) ? asked : "corel";
      IHost h = OpenJobDoc(j, pattern);
      var pieces = h.Scan();
      var map = FindPieces(pieces);
      ReadZones(j, h, pieces, map);
      // Either FRONT and BACK both exist, or LEFT LEG and RIGHT LEG both exist; the error lists at
      // most 12 piece names.
      if (!map.ContainsKey("front") || !map.ContainsKey("back"))
        if (!map.ContainsKey("left_leg") || !map.ContainsKey("right_leg"))
          throw new Exception("The pattern needs two shapes named FRONT and BACK, or LEFT LEG and RIGHT LEG (found: " + String.Join(", ", pieces.Select(p => "\"" + p.Name + "\"").Take(12)) + ").");
      // measured size of every piece, for the planner
      Directory.CreateDirectory(j.LayoutDir);
      var shapes = new Dictionary<string, object>();
      foreach (var kv in map) shapes[kv.Key] = new Dictionary<string, object> { { "w", kv.Value.W }, { "h", kv.Value.H } };
      string shapesPath = Path.Combine(j.LayoutDir, "shapes.json"), shapesText = CorelAiLayout.Json.Write(shapes);
      string lastShapes = null;
      try { lastShapes = File.ReadAllText(shapesPath); } catch { }
      // A changed pattern is a new design: the earlier layout must not be resumed over it.
      bool resume = File.Exists(Path.Combine(j.LayoutDir, "unfinished.txt")) && lastShapes == shapesText && !BackgroundOnly(j);
      // This is written after the comparison above so that the next run compares against these
      // shapes.
      File.WriteAllText(shapesPath, shapesText);
      string garment = EngineGarment(j, map);
      var args = new List<string> { "run", "--mockup", j.Mockup, "--out", j.LayoutDir, "--env", @"D:\DESIGN-GRABBER\designgrabber\.env",
        "--garment", garment, "--layout", "rect", "--shapes", shapesPath, "--no-verify" };
      string parts = CorelAiLayout.Json.Str(j.Order, "parts"), layer = CorelAiLayout.Json.Str(j.Order, "layer");
      args.Add("--no-claude");
      if (parts == "body") { args.Add("--no-sleeves"); args.Add("--no-hood"); }
      else if (parts == "sleeves") { args.Add("--no-body"); args.Add("--no-hood"); }
      else if (garment == "warmer") args.Add("--no-hood");
      if (BackgroundOnly(j)) args.Add("--blank");
      // Unless the order asks for a flat master (or to be asked), the design comes back layered.
      else if (layer != "ask" && layer != "flat") {
        args.Add("--layered");
        string lp = CorelAiLayout.Json.Str(j.Order, "layer_parts");
        if (lp == "sleeves" || lp == "all" || lp == "lower") { args.Add("--layer-parts"); args.Add(lp); }
        if (!AsIs(j) && j.Logos.Count > 0) args.Add("--no-logos");
      }
      string notes = Brief(j);
      if (notes.Length > 0) { args.Add("--notes"); args.Add(notes); }
      // When the order is at the layer-now stage, resuming depends only on unchanged shapes,
      // overriding the unfinished-marker and background-only checks.
      if (layer == "now") resume = lastShapes == shapesText;
      // Redoing while the pattern is unchanged: keep the design (and optionally the
      // layers) of the parts the operator chose.
      string keepDesign = j.RedoKeepDesign ?? "", keepLayers = j.RedoKeepLayers ?? "";
      // The redo choices are consumed here, so they apply to this run only and a later Build
      // starts with nothing kept.
      j.RedoKeepDesign = j.RedoKeepLayers = "";
      // Kept parts name pieces of the old pattern; if the shapes differ, every part is made again.
      if (keepDesign.Length > 0 && lastShapes != shapesText) { // the pattern changed since: a new design, every part
        Agent.Log("#" + j.Id + " the pattern pieces changed since the last run - making every part again");
        keepDesign = keepLayers = "";
      }
      if (keepDesign.Length > 0) {
        // Keeping parts replaces resuming; the two are never passed together.
        resume = false;
        args.Add("--keep-design"); args.Add(keepDesign);
        if (keepLayers.Length > 0) { args.Add("--keep-layers"); args.Add(keepLayers); }
        // Preview names look like "run<digit>_<part>.png", and "long_sleeves" is counted as
        // "sleeves" so it matches the kept-part names.
        var parsedPreviews = Directory.GetFiles(j.LayoutDir, "run*_*.png").Select(f => System.Text.RegularExpressions.Regex.Match(Path.GetFileName(f), @"^run\d_(.+)\.png$")).Where(m => m.Success).Select(m => m.Groups[1].Value == "long_sleeves" ? "sleeves" : m.Groups[1].Value);
        // Each part id is wrapped in commas so that "back" does not match inside a longer name in
        // the list.
        bool onlyKept = parsedPreviews.All(id => ("," + keepDesign + ",").Contains("," + id + ","));
        if (onlyKept && !args.Contains("--no-claude")) args.Add("--no-claude");
        Agent.Log("#" + j.Id + " keeping the design of: " + keepDesign.Replace("front_back", "body") + (keepLayers.Length > 0 ? "; keeping the layers of: " + keepLayers.Replace("front_back", "body") : ""));
      }
      if (resume) { args.Add("--resume"); Agent.Log("#" + j.Id + " resuming from the earlier Monkey Layout design"); }
      // The old layers.json is removed first so a run that produces none cannot leave stale layers
      // to be placed.
      try { File.Delete(Path.Combine(j.LayoutDir, "layers.json")); } catch { }
      var events = RunEngine(args, say, j);
      object result = CorelAiLayout.Engine.LastEvent(events, "result");
      if (result == null) throw new Exception("The layout engine stopped without a result.");
      j.Files.Clear();
      foreach (var kv in CorelAiLayout.Json.Obj(CorelAiLayout.Json.Get(result, "files"))) j.Files[kv.Key] = Convert.ToString(kv.Value);
      var order = j.Order as Dictionary<string, object>;
      // The order is marked done only after a result arrives, so a failed run stays at the
      // layer-now stage.
      if (order != null && layer == "now") order["layer"] = "done";
      say("Upscale + place into " + h.Name);
      return PlaceAndPreview(j, h, map);
    }
  }
}
