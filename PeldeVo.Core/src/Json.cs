/*
 * A thin wrapper over JavaScriptSerializer with an effectively unlimited length and a nesting
 * limit of 64. Its accessors read values from parsed objects leniently, returning null, 0, false
 * or an empty list instead of throwing.
 */
using System.Web.Script.Serialization;
using System.Collections.Generic;
namespace PeldeVo.Core
{
    public static class Json
    {
        public const int RecursionLimit = 64;
        /// <summary>
        /// A new serializer is made for every call, so callers never share serializer state.
        /// </summary>
        static JavaScriptSerializer Make()
        {
            var s = new JavaScriptSerializer();
            s.MaxJsonLength = int.MaxValue;
            s.RecursionLimit = RecursionLimit;
            return s;
        }
        public static string Stringify(object value)
        {
            return Make().Serialize(value);
        }
        public static Dictionary<string, object> ParseObject(string text)
        {
            return Make().Deserialize<Dictionary<string, object>>(text);
        }
        public static T Deserialize<T>(string text)
        {
            return Make().Deserialize<T>(text);
        }
        public static object Get(object node, string key)
        {
            var dict = node as IDictionary<string, object>;
            if (dict == null) return null;
            object v; return dict.TryGetValue(key, out v) ? v : null;
        }
        public static string Str(object node, string key)
        {
            var v = Get(node, key);
            return v == null ? null : v.ToString();
        }
        public static long Long(object node, string key)
        {
            var v = Get(node, key);
            if (v == null) return 0;
            // Parses the value's string form, so 42 or "42" succeed, while 4.5, true or "abc" give
            // 0.
            long r; return long.TryParse(v.ToString(), out r) ? r : 0;
        }
        public static bool Bool(object node, string key)
        {
            var v = Get(node, key);
            // Only a real JSON boolean counts; the string "true" gives false.
            return v is bool && (bool)v;
        }
        public static List<object> List(object node, string key)
        {
            var list = new List<object>();
            var v = Get(node, key) as System.Collections.IEnumerable;
            // Strings are excluded because they would otherwise enumerate as characters.
            if (v == null || v is string) return list;
            foreach (var item in v) list.Add(item);
            return list;
        }
    }
}
