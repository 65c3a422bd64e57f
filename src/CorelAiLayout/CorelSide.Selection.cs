
namespace CorelAiLayout {
    /// Everything that talks to CorelDRAW lives here.
    internal static partial class CorelSide {

        /// The single selected object in the active document, with its
        /// size in inches. Null if there is no document, or if nothing
        /// or more than one object is picked.
        public static Picked Selected(object appObj) {
            try {
                dynamic app = appObj;
                if (app == null || (int)app.Documents.Count == 0)
                    return null;
                dynamic doc = app.ActiveDocument;
                dynamic sel = doc.SelectionRange;
                if ((int)sel.Count != 1)
                    return null;

                dynamic s  = sel.Item(1);
                TypeOf((object)s);
                int     id = (int)s.StaticID;

                var p = new Picked {
                    Id   = id,
                    Name = NameOf((object)s)
                };
                // Width and height are read inside InInches so they come back in inches rather
                // than the document's own unit.
                InInches((object)doc, () => { p.WIn = (double)s.SizeWidth;
                                              p.HIn = (double)s.SizeHeight; return 0; });

                var m = PanelName.Match(p.Name);
                if (m.Success) {
                    p.Role = m.Groups[1].Value;
                } else {
                    // A PowerClip counts as a panel when one of its
                    // contents carries the marker.
                    dynamic pc = null;
                    // Reading PowerClip can throw on some object types, so a failure is treated as
                    // no PowerClip rather than aborting the whole read.
                    try { pc = s.PowerClip; } catch { pc = null; }
                    if (pc != null) {
                        dynamic ms = pc.Shapes;
                        for (int i = 1; i <= (int)ms.Count; i++) {
                            var mm = PanelName.Match(NameOf((object)ms.Item(i)));
                            // The first content whose name matches decides the role; later
                            // contents are not checked.
                            if (mm.Success) { p.Role = mm.Groups[1].Value; break; }
                        }
                    }
                }
                // Size is the last gate: an object that reads as zero or negative in either
                // direction yields null even when its name matched a panel.
                return (p.WIn > 0 && p.HIn > 0) ? p : null;
            } catch {
                // Any automation failure makes the selection count as unreadable.
                return null;
            }
        }
    }
}
