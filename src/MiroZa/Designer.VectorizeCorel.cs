/*
 * Duplicates the job's CorelDRAW page, names the copy VECTOR, traces its shapes through TraceOne
 * and saves the document. An open document whose full file name matches the job's path, ignoring
 * case, is reused; otherwise the file is opened here and closed at the end. Progress reports the
 * running layer total.
 */
using System;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace MiroZa {
    internal partial class Designer {
        public string VectorizeCorel(Job j, Action<string> progress) {
            if (progress != null) progress("duplicating the page…");
            // drive CorelDRAW
            dynamic app = App();
            dynamic doc = null; bool opened = false;
            try {
                // A document whose FullFileName throws counts as unnamed and is skipped; an error
                // during enumeration leaves doc null, so the file gets opened.
                foreach (var d in app.Documents) { string fn = ""; try { fn = (string)d.FullFileName; } catch { } if (!string.IsNullOrEmpty(fn) && string.Equals(fn, j.Cdr, StringComparison.OrdinalIgnoreCase)) { doc = d; break; } }
            } catch { }
            if (doc == null) { doc = app.OpenDocument(j.Cdr); opened = true; }
            try {
                doc.Activate(); int srcIdx = (int)doc.ActivePage.Index;
                try { doc.DuplicatePage(srcIdx); } catch (Exception ex) { throw new Exception("Could not duplicate the page: " + ex.Message); }
                // If ActivePage still has the source index after duplicating, the copy is taken as
                // the next page: source 2 gives page 3.
                dynamic newPage = doc.ActivePage; try { if ((int)newPage.Index == srcIdx) { newPage = doc.Pages.Item(srcIdx + 1); } } catch { }
                try { newPage.Activate(); } catch { }
                try { newPage.Name = "VECTOR"; } catch { }
                int total = 0; foreach (var shape in (System.Collections.IEnumerable)Shapes(newPage)) {
                    int made = TraceOne(app, doc, shape);
                    if (made > 0) { total += made; if (progress != null) progress("traced " + total + " layer(s)"); }
                }
                // With zero traced layers the job fails before any save.
                if (total == 0) throw new Exception("No bitmap panels were found on the page to trace.");
                // A failed save is retried once with SaveAs; if that fails too, the error is the result.
                try { doc.Save(); } catch { doc.SaveAs(j.Cdr); }
                return "Traced " + total + " panel(s) with CorelDRAW onto a new VECTOR page.";
            } finally { if (opened) { try { doc.Close(); } catch { } } }
        }
    }
}
