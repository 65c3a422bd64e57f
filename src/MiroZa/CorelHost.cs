/*
 * Runs the IHost operations on CorelDRAW through late-bound COM calls. Each public method first
 * gets the application from App(), which reuses a cached instance, attaches to a running one or
 * starts one. It then either works on the document collection directly or hands the object to
 * CorelSide. The cached object is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CorelAiLayout;

namespace MiroZa
{
    // Drives CorelDRAW through its COM API (late-bound). App() attaches to a running instance or
    // launches a new one and makes it visible.
    internal class CorelHost : IHost
    {
        /// <summary>
        /// Cached application. It is cleared when a probe call on it throws, so the next call gets
        /// a CorelDRAW instance again.
        /// </summary>
        object app;
        public string Name { get { return "CorelDRAW"; } }

        public object App()
        {
            // Reading Documents.Count checks that the cached object still answers. Any failure
            // drops it and falls through to a fresh lookup.
            if (app != null) { try { int probe = (int)((dynamic)app).Documents.Count; return app; } catch { app = null; } }
            app = null;
            // Attaching is tried for every ProgID before any launch, so a running session is
            // preferred over starting a new one.
            foreach (string prog in CorelProgIds()) { try { app = Marshal.GetActiveObject(prog); break; } catch { } }
            if (app == null)
            {
                foreach (string prog in CorelProgIds())
                {
                    var t = Type.GetTypeFromProgID(prog);
                    if (t == null) continue;
                    try { app = Activator.CreateInstance(t); break; } catch { }
                }
            }
            if (app == null)
                throw new Exception("CorelDRAW is not installed on this PC (or its COM registration is broken - run CorelDRAW's Repair).");
            try { ((dynamic)app).Visible = true; } catch { }
            return app;
        }

        static IEnumerable<string> CorelProgIds()
        {
            // versioned ProgIDs first, newest to oldest; the plain name is the fallback.
            for (int n = 27; n >= 17; n--) yield return "CorelDRAW.Application." + n;
            yield return "CorelDRAW.Application";
        }

        public void Open(string file)
        {
            dynamic a = App();
            // only open the file if it is not already open; an open document is just activated.
            for (int i = 1; i <= (int)a.Documents.Count; i++)
            {
                dynamic existing = a.Documents.Item(i);
                if (string.Equals((string)existing.FullFileName, file, StringComparison.OrdinalIgnoreCase)) { existing.Activate(); return; }
            }
            dynamic d = a.OpenDocument(file);
            d.Activate();
        }

        // closes every open document with this path without saving it.
        public void Close(string file)
        {
            dynamic a = App();
            // This walks backwards because closing a document removes it from the 1-based
            // collection. Walking forwards would skip the item that shifts into the closed slot.
            for (int i = (int)a.Documents.Count; i >= 1; i--)
            {
                dynamic d = a.Documents.Item(i);
                if (string.Equals((string)d.FullFileName, file, StringComparison.OrdinalIgnoreCase)) { d.Dirty = false; d.Close(); }
            }
        }

        public List<Piece> Scan() { return CorelSide.Scan(App()); }

        public void Delete(int id) { CorelSide.DeleteById(App(), id); }

        public void Place(List<CorelSide.PlaceItem> items, List<string> fonts)
        {
            // The "stretch" mode and true are fixed here for every placement.
            CorelSide.Place(App(), items, "stretch", true, fonts);
        }

        public void PlaceLogo(int targetId, string file, string name, double cx, double cy, double w, double h)
        {
            CorelSide.PlaceLogo(App(), targetId, file, name, cx, cy, w, h);
        }
        public void Export(IList<int> ids, string file, int maxEdge) { CorelSide.ExportPieces(App(), ids, file, maxEdge); }

        public void Save(int v)
        {
            dynamic a = App(); dynamic d = a.ActiveDocument;
            // Zero or less saves in place. A positive value rewrites the same path through SaveAs
            // with that version; for example, Save(20) passes 20 as opt.Version.
            if (v <= 0) { d.Save(); return; }
            dynamic opt = a.CreateStructSaveAsOptions(); opt.Version = v; d.SaveAs((string)d.FullFileName, opt);
        }
    }
}
