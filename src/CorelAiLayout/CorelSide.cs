/*
 * Finds the active CorelDRAW document through late-bound calls and walks a page's shapes
 * recursively, descending into groups and, optionally, PowerClip contents, to a depth of 12. Shape
 * property reads are wrapped so a failing call gives a fallback value or skips that shape instead
 * of stopping the walk. FindById uses the walk to locate a shape by its recorded static ID.
 * InInches switches the document unit for one callback.
 */
using System;
using System.Collections.Generic;

namespace CorelAiLayout
{
    internal static partial class CorelSide
    {
        const int cdrInch = 1;
        const int cdrPNG = 802;
        const int cdrSelection = 2;
        const int cdrRGB = 4;
        const int cdrBitmap = 5;
        const int cdrText = 6;
        const int cdrGroup = 7;

        static HashSet<string> fonts;

        // ---------- document handling ----------

        static dynamic Doc(dynamic appObj)
        {
            if (appObj == null) throw new HostError("Not running inside CorelDRAW.");
            int count = (int)appObj.Documents.Count;
            if (count == 0) throw new HostError("Open your template document first.");
            return appObj.ActiveDocument;
        }

        public static string DocName(dynamic appObj)
        {
            // Any failure, including the HostError thrown by Doc, gives an empty name instead of
            // an exception.
            try { return (string)Doc(appObj).Name; } catch { return ""; }
        }

        // ---------- reading the shape tree ----------

        static int TypeOf(dynamic s)
        {
            // -1 marks an unreadable type, so the shape never matches cdrGroup and is visited as a
            // leaf.
            try { return (int)s.Type; } catch { return -1; }
        }

        static string NameOf(dynamic s)
        {
            try { return (string)s.Name ?? ""; } catch { return ""; }
        }

        // Visit every shape on a page: walk groups, and optionally the contents
        // of cropped images (PowerClip).
        static void Walk(dynamic shapesObj, string path, bool intoClips, int depth,
                         Action<dynamic, string> visit)
        {
            int count;
            try { count = (int)shapesObj.Count; } catch { return; }
            for (int i = 1; i <= count; i++)
            {
                dynamic s;
                try { s = shapesObj.Item(i); } catch { continue; }
                string nm = NameOf(s);
                // Groups are not passed to visit themselves, only their members, with "groupname/"
                // added to the path; at depth 12 a group is visited as a leaf instead.
                if (TypeOf(s) == cdrGroup && depth < 12)
                {
                    try { Walk(s.Shapes, path + nm + "/", intoClips, depth + 1, visit); }
                    catch { }
                    continue;
                }
                visit(s, path + nm);
                // PowerClip contents are visited after their container, with paths such as "Photo
                // > inner".
                if (intoClips && depth < 12)
                {
                    dynamic clip = null;
                    try { clip = s.PowerClip; } catch { clip = null; }
                    if (clip != null)
                    {
                        try { Walk(clip.Shapes, path + nm + " > ", true, depth + 1, visit); }
                        catch { }
                    }
                }
            }
        }

        // Find the shape whose static ID was recorded earlier, at any depth.
        static dynamic FindById(dynamic docObj, int id)
        {
            dynamic found = null;
            Walk((object)docObj.ActivePage.Shapes, "", true, 0, (s, p) =>
            {
                // Walk cannot stop early, so this skips the remaining shapes once a match is
                // found; the first match in walk order wins.
                if (found != null) return;
                try { if ((int)s.StaticID == id) found = s; } catch { }
            });
            if (found == null)
                throw new HostError("A template piece was deleted or is not on this page. Press Rescan.");
            return found;
        }

        static T InInches<T>(dynamic docObj, Func<T> f)
        {
            // The finally block restores the saved unit even when f throws.
            int saved = (int)docObj.Unit;
            docObj.Unit = cdrInch;
            try { return f(); }
            finally { docObj.Unit = saved; }
        }
    }
}
