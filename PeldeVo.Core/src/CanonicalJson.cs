/*
 * Writes a parsed JSON value tree into a StringBuilder as indented text. Write sorts each value by
 * its runtime type: a SortedDictionary<string,object> goes to WriteMap, a List<object> goes to
 * WriteList, and anything else goes to WriteScalar. Maps and lists call back into Write with depth
 * + 1 for each child. Keys come out in the dictionary's own enumeration order. NewLine puts every
 * element on its own line, indented two spaces per level. Text already in the builder is kept, and
 * all output is appended after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeldeVo.Core
{
    /// <summary>
    /// Re-serializes a parsed JSON graph (SortedDictionary&lt;string,object&gt;,
    /// List&lt;object&gt;, string/number/bool/null) as two-space indented JSON
    /// with sorted keys and no trailing newline, so the SHA-256 of the
    /// resulting bytes can be recomputed exactly. Any drift in separators,
    /// indentation, escaping or number rendering changes the hash.
    /// </summary>
    internal static class CanonicalJson
    {
        /// <summary>
        /// depth is the nesting level of the line where this value starts, and a container closes
        /// back at that level. Example at depth 0: {"a":[1]} becomes "{", "\n  \"a\": [", "\n
        /// 1", "\n  ]", "\n}".
        /// </summary>
        public static void Write(object value, StringBuilder output, int depth)
        {
            // Only these exact generic types count as containers, and anything else is passed to
            // WriteScalar.
            SortedDictionary<string, object> map = value as SortedDictionary<string, object>;
            if (map != null)
            {
                WriteMap(map, output, depth);
                return;
            }
            List<object> list = value as List<object>;
            if (list != null)
            {
                WriteList(list, output, depth);
                return;
            }
            WriteScalar(value, output);
        }

        private static void WriteMap(SortedDictionary<string, object> map, StringBuilder output, int depth)
        {
            // Empty containers are written inline as "{}" or "[]". Without this check they would
            // come out as "{\n}".
            if (map.Count == 0)
            {
                output.Append("{}");
                return;
            }
            output.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, object> e in map)
            {
                // The comma is written before the newline, so it ends the previous element's line
                // instead of starting the next one.
                if (!first) output.Append(',');
                first = false;
                NewLine(output, depth + 1);
                WriteString(e.Key, output);
                output.Append(": ");
                Write(e.Value, output, depth + 1);
            }
            // The closing brace goes on its own line, at the parent's indentation.
            NewLine(output, depth);
            output.Append('}');
        }

        private static void WriteList(List<object> list, StringBuilder output, int depth)
        {
            if (list.Count == 0)
            {
                output.Append("[]");
                return;
            }
            output.Append('[');
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) output.Append(',');
                NewLine(output, depth + 1);
                Write(list[i], output, depth + 1);
            }
            NewLine(output, depth);
            output.Append(']');
        }

        private static void WriteScalar(object value, StringBuilder output)
        {
            if (value == null)
            {
                output.Append("null");
                return;
            }
            string s = value as string;
            if (s != null)
            {
                WriteString(s, output);
                return;
            }
            if (value is bool)
            {
                output.Append((bool)value ? "true" : "false");
                return;
            }
            // A double, float or decimal keeps its fraction in its invariant round-trip form;
            // every other number is rendered as an integer.
            if (value is double || value is float || value is decimal)
            {
                // "R" gives the round-trip form for double and float, so 0.1 prints "0.1" and 2.0
                // prints "2". Decimal uses its default format, which keeps its scale, so 1.50m
                // prints "1.50".
                output.Append(((IFormattable)value).ToString(value is decimal ? null : "R", CultureInfo.InvariantCulture));
                return;
            }
            // Every remaining type goes through Convert.ToInt64. Values that cannot convert, or
            // that lie outside the Int64 range, throw instead of being written.
            output.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
        }

        // Escapes double-quotes, backslashes and the usual short control
        // escapes; every other character outside printable ASCII becomes \uXXXX.
        private static void WriteString(string text, StringBuilder output)
        {
            output.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"':
                        output.Append("\\\"");
                        break;
                    case '\\':
                        output.Append("\\\\");
                        break;
                    case '\b':
                        output.Append("\\b");
                        break;
                    case '\f':
                        output.Append("\\f");
                        break;
                    case '\n':
                        output.Append("\\n");
                        break;
                    case '\r':
                        output.Append("\\r");
                        break;
                    case '\t':
                        output.Append("\\t");
                        break;
                    default:
                        if (c < 0x20 || c > 0x7E)
                        {
                            output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            output.Append(c);
                        }
                        break;
                }
            }
            output.Append('"');
        }

        private static void NewLine(StringBuilder output, int depth)
        {
            // A bare '\n' is used rather than Environment.NewLine, so the output bytes are the
            // same on every platform.
            output.Append('\n');
            // Indentation is two spaces per level, so depth 3 gives six spaces.
            output.Append(' ', depth * 2);
        }
    }
}
