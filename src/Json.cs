/*
 * Wraps one shared JavaScriptSerializer that accepts JSON up to 64*1024*1024 characters, and reads
 * typed values from the Dictionary<string, object> trees it produces. Every accessor accepts a
 * null dictionary. When the key is missing it returns the caller's default, null or an empty
 * array, so lookups can be chained through Obj without null checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace MuLauncher
{
    /// <summary>
    /// Utilidades sobre JavaScriptSerializer (incluido en el .NET Framework) para trabajar
    /// con árboles JSON en forma de Dictionary/ArrayList, igual que lo hace el cliente.
    /// </summary>
    internal static class Json
    {
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public static string Serialize(object o) { return Ser.Serialize(o); }
        /// <summary>
        /// Returns null when the top-level JSON value is not an object, for example an array or a
        /// number.
        /// </summary>
        public static Dictionary<string, object> Parse(string json) { return Ser.DeserializeObject(json) as Dictionary<string, object>; }

        public static string Str(Dictionary<string, object> d, string key, string def)
        {
            if (d != null && d.TryGetValue(key, out object v) && v != null)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            return def;
        }
        public static long Long(Dictionary<string, object> d, string key, long def)
        {
            if (d != null && d.TryGetValue(key, out object v) && v != null)
            {
                // Values that cannot convert, such as "abc" or a number beyond the Int64 range,
                // throw inside the try and fall back to def.
                try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { }
            }
            return def;
        }
        public static bool Bool(Dictionary<string, object> d, string key, bool def)
        {
            if (d != null && d.TryGetValue(key, out object v) && v != null)
            {
                if (v is bool b) return b;
                string s = Convert.ToString(v).ToLowerInvariant();
                // A non-bool value counts as true only when its text is "1" or "true". Values like
                // "yes" or 2 give false, not def.
                return s == "1" || s == "true";
            }
            return def;
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            if (d != null && d.TryGetValue(key, out object v)) return v as Dictionary<string, object>;
            return null;
        }
        public static object[] Arr(Dictionary<string, object> d, string key)
        {
            if (d != null && d.TryGetValue(key, out object v))
            {
                if (v is object[] oa) return oa;
                if (v is ArrayList al) return al.ToArray();
            }
            return new object[0];
        }
    }
}
