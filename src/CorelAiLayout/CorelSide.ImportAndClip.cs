/*
 * Helpers that drive CorelDRAW through late-bound COM calls. ClearOld empties matching items from
 * a shape's PowerClip, Import brings a panel file onto the active layer and returns the shape it
 * produced, and Clip places content inside a container. Host failures surface as HostError.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CorelAiLayout
{
    internal static partial class CorelSide
    {
        private static void ClearOld(object targetObj, string role)
        {
            dynamic target = targetObj;
            dynamic clip = null;
            // A target without a PowerClip, or one whose property throws, is left untouched.
            try { clip = target.PowerClip; } catch { clip = null; }
            if (clip == null) return;
            dynamic shapes = clip.Shapes;
            int count = (int)shapes.Count;
            // Walks the 1-based collection from the end so deleting an item does not shift items
            // not yet visited.
            for (int i = count; i >= 1; i--)
            {
                dynamic content = shapes.Item(i);
                Match parsed = OldName.Match(NameOf(content));
                // Deletes only contents whose parsed name has role as its second group; a failed
                // delete is skipped.
                if (parsed.Success && parsed.Groups[2].Value == role)
                {
                    try { content.Delete(); } catch { }
                }
            }
        }

        private static object Import(object appObj, object docObj, string file)
        {
            dynamic app = appObj;
            dynamic doc  = docObj;
            if (!File.Exists(file)) throw new HostError("The panel file is missing: " + file);
            try
            {
                doc.ActiveLayer.Import(file, 0, app.CreateStructImportOptions());
            }
            catch (Exception e)
            {
                throw new HostError("CorelDRAW could not import the panel. Make sure the active layer is unlocked. (" + e.Message + ")");
            }
            // The import result is taken to be the document's active shape afterwards.
            dynamic shape = doc.ActiveShape;
            if (shape == null) throw new HostError("CorelDRAW imported nothing from " + file);
            return shape;
        }

        private static void Clip(object contentObj, object containerObj)
        {
            dynamic content = contentObj; dynamic container = containerObj;
            // Tries two PowerClip calls in turn; the first that does not throw ends the method.
            try { content.AddToPowerClip(container); return; } catch { }
            try { container.PowerClip.Add(content); return; } catch { }
            throw new HostError("Could not PowerClip into \"" + NameOf(containerObj) + "\". Use a closed shape (not a group) as the template piece.");
        }
    }
}
