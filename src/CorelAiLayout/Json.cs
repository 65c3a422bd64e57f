/*
 * Parses and writes JSON with the framework's JavaScriptSerializer, and reads values out of the
 * resulting trees without throwing. Parse runs the result through Lists, so arrays become mutable
 * List<object> at every depth. The typed readers all go through Get, which answers null for a
 * non-object, a null key or a missing key. Each reader then turns that null into its own empty
 * value: "", 0 or false. Arr and Obj do the same for whole values, handing back a fresh empty
 * collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace CorelAiLayout
{
    /// <summary>JSON the way the whole program reads it: objects are Dictionary&lt;string,object&gt;,
    /// arrays are List&lt;object&gt;, numbers int/long/decimal/double. Every reader is null-safe and
    /// answers an empty value when the key is absent.</summary>
    static class Json
    {
        /// <summary>
        /// A new serializer is made per call, so no instance is shared. The length cap is raised to
        /// int.MaxValue so large documents parse, and nesting deeper than 256 levels fails.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }

        public static object Parse(string text) { return Lists(Serializer().DeserializeObject(text)); }

        // The serializer hands arrays back as object[]; the program adds to them, so they become lists.
        static object Lists(object o)
        {
            var d = o as Dictionary<string, object>;
            // The keys are copied first because assigning d[k] while enumerating d.Keys itself
            // would invalidate the enumerator.
            if (d != null) { foreach (var k in new List<string>(d.Keys)) d[k] = Lists(d[k]); return d; }
            if (o is object[]) { var l = new List<object>(); foreach (var x in (object[])o) l.Add(Lists(x)); return l; }
            return o;
        }

        public static string Write(object o) { return Serializer().Serialize(o); }

        public static object Get(object o, string key)
        {
            var d = o as IDictionary<string, object>;
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static bool Has(object o, string key) { var d = o as IDictionary<string, object>; return d != null && d.ContainsKey(key); }

        public static string Str(object o, string key)
        {
            object v = Get(o, key);
            // Non-string values are formatted invariantly, so 1.5 gives "1.5" whatever the
            // machine's culture.
            return v == null ? "" : v is string ? (string)v : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double Dbl(object o, string key)
        {
            object v = Get(o, key);
            // A boolean counts as 0, not 1 or 0. A string is parsed invariantly without thousands
            // separators, so "2.5" gives 2.5 and "2,5" gives 0.
            if (v == null || v is bool) return 0;
            double d;
            if (v is string) return double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
            // Numbers of any type convert directly. A value that cannot convert, such as a nested
            // object, gives 0 instead of an exception.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4 and 2.6 gives 3.
        /// </summary>
        public static int Int(object o, string key) { return (int)Math.Round(Dbl(o, key)); }

        public static bool Bool(object o, string key)
        {
            object v = Get(o, key);
            // Only a real JSON true counts; the string "true" or the number 1 gives false.
            return v is bool && (bool)v;
        }

        public static IList Arr(object o) { return o as IList ?? new List<object>(); }

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    }
}
