/*
 * Converts between JSON text and .NET values without an outside library, and maps objects to JSON
 * by reflection. DeserializeObject runs the recursive-descent Reader over the text; Fill then
 * walks the target's public instance fields, looks each up by its camelCase name and converts it
 * through ConvertTo. Serialize goes the other way through Write, which recurses into dictionaries,
 * sequences and the public fields of any other object, using the same CamelCase names that Fill
 * looks up. The Reader's Pos is the only parsing state, and each call makes its own Reader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace ElneTo.Common
{
    /// <summary>
    /// A small JSON reader and writer. Read: objects are Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;,
    /// whole numbers int (long when too big), other numbers double, then bool, string and null.
    /// Write: dictionaries, lists, strings, numbers, bools, null, DateTime (ISO 8601) and plain objects by
    /// their public fields in camelCase; <see cref="Fill"/> reads such an object's fields back.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>The object in <paramref name="json"/>; null when the text is empty or not an object.
        /// Throws FormatException on malformed JSON.</summary>
        public static Dictionary<string, object> DeserializeObject(string json)
        {
            // Blank text is treated as no object rather than as an error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            var reader = new Reader(json);
            object value = reader.ReadValue();
            // Only whitespace may follow the one top-level value; "{}x" throws here at position 2,
            // where the x is.
            reader.SkipSpace();
            if (reader.Pos < json.Length)
            {
                throw new FormatException("Unexpected text after the JSON value at " + reader.Pos);
            }
            // A valid non-object value such as [1,2] or 5 parses fully and then becomes null
            // through the as cast.
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Sets each public field of <paramref name="target"/> from the member of <paramref name="d"/> named as
        /// <see cref="Serialize"/> names it: strings, numbers, bools, DateTime (ISO 8601), List&lt;string&gt; and
        /// Dictionary&lt;string, DateTime&gt;. A missing or null member keeps the field's value; one that does not
        /// convert is logged and skipped.
        /// </summary>
        public static void Fill(object target, Dictionary<string, object> d)
        {
            foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v;
                // Names are looked up exactly and case-sensitively, so a saved "siteurl" would not
                // fill SiteUrl; a null member is skipped, so the field keeps its initializer, such
                // as an empty list.
                if (!d.TryGetValue(CamelCase(f.Name), out v) || v == null)
                {
                    continue;
                }
                try
                {
                    // Each field is converted and set on its own, so one bad member leaves the
                    // rest filled; the catch reports it through Logger and moves on.
                    f.SetValue(target, ConvertTo(v, f.FieldType));
                }
                catch (Exception ex)
                {
                    Logger.Warn(target.GetType().Name + "." + f.Name + " could not be read, kept as it was: " + ex.Message);
                }
            }
        }

        private static object ConvertTo(object v, Type type)
        {
            // Nullable fields such as DateTime? are converted as their underlying type.
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(DateTime))
            {
                // Dates must arrive as strings; RoundtripKind keeps the Kind that the "o" format
                // wrote, so a local time stays local and a UTC one stays UTC.
                return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (t == typeof(List<string>))
            {
                // Null items are dropped and the rest become strings through ToString, so ["a",
                // null, 5] gives ["a", "5"].
                return ((List<object>)v).FindAll(delegate(object o) { return o != null; })
                    .ConvertAll(delegate(object o) { return o.ToString(); });
            }
            if (t == typeof(Dictionary<string, DateTime>))
            {
                // A new dictionary is built with the ignore-case comparer, because the field's own
                // instance, comparer included, is replaced by what this returns.
                var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v)
                {
                    map[kv.Key] = (DateTime)ConvertTo(kv.Value, typeof(DateTime));
                }
                return map;
            }
            // Everything else goes through Convert.ChangeType; for example, a parsed int becomes a
            // long for a field such as ThemeUpdatedAt. A type it cannot reach throws, and Fill
            // logs the failure.
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        private static string CamelCase(string name)
        {
            // Lowers only the first character: "SiteUrl" becomes "siteUrl". Write and Fill both
            // name members through this function.
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// The type tests run in order, and the order matters: string is checked before IEnumerable
        /// because a string is a sequence of chars, and IDictionary is checked before IEnumerable
        /// because dictionaries are enumerable too.
        /// </summary>
        private static void Write(StringBuilder sb, object value)
        {
            if (value == null)
            {
                sb.Append("null");
            }
            else if (value is string)
            {
                WriteString(sb, value.ToString());
            }
            else if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
            }
            else if (value is double)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity, so those become null; "R" writes enough digits for
                // the double to parse back to the same value.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is int || value is long)
            {
                // Only int and long take this branch; both print with the invariant culture.
                sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            }
            else if (value is DateTime)
            {
                // Dates are written as strings in the round-trip "o" format, which ConvertTo
                // parses back with RoundtripKind.
                WriteString(sb, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
            }
            else if (value is IDictionary)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in (IDictionary)value)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    // Keys are turned into text with the invariant culture, so any key type can be
                    // written, but on read every key comes back as a string.
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, e.Value);
                }
                sb.Append('}');
            }
            else if (value is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)value)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
            }
            else
            {
                sb.Append('{');
                bool first = true;
                // Any other object is written as its public instance fields only; properties are
                // left out, so GameDigest.Total or NewsStory.TimestampMs never appear in the
                // output.
                foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    WriteString(sb, CamelCase(f.Name));
                    sb.Append(':');
                    Write(sb, f.GetValue(value));
                }
                sb.Append('}');
            }
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Recursive-descent parser over one string; Pos is the index of the next unread character,
        /// and each Read method leaves it just past what it consumed.
        /// </summary>
        private class Reader
        {
            private readonly string _s;
            public int Pos;

            public Reader(string s)
            {
                _s = s;
            }

            public void SkipSpace()
            {
                while (Pos < _s.Length && char.IsWhiteSpace(_s[Pos]))
                {
                    Pos++;
                }
            }

            private FormatException Bad(string what)
            {
                return new FormatException("Bad JSON at " + Pos + ": " + what);
            }

            public object ReadValue()
            {
                SkipSpace();
                if (Pos >= _s.Length)
                {
                    throw Bad("unexpected end");
                }
                char c = _s[Pos];
                if (c == '{')
                {
                    return ReadObject();
                }
                if (c == '[')
                {
                    return ReadArray();
                }
                if (c == '"')
                {
                    return ReadString();
                }
                // A number must start with a minus or a digit; a leading plus or dot falls through
                // to the error at the end.
                if (c == '-' || (c >= '0' && c <= '9'))
                {
                    return ReadNumber();
                }
                // Literals are matched by prefix only; whatever follows them is checked by the
                // caller.
                if (Word("true"))
                {
                    return true;
                }
                if (Word("false"))
                {
                    return false;
                }
                if (Word("null"))
                {
                    return null;
                }
                throw Bad("unexpected '" + c + "'");
            }

            private bool Word(string w)
            {
                // Compares at most w.Length characters from Pos; a shorter tail at the end of the
                // text does not match.
                if (string.CompareOrdinal(_s, Pos, w, 0, w.Length) != 0)
                {
                    return false;
                }
                Pos += w.Length;
                return true;
            }

            private Dictionary<string, object> ReadObject()
            {
                var d = new Dictionary<string, object>();
                // Steps over the opening brace; an empty object is handled separately because the
                // loop below always expects a name first.
                Pos++;
                SkipSpace();
                if (Pos < _s.Length && _s[Pos] == '}')
                {
                    Pos++;
                    return d;
                }
                while (true)
                {
                    SkipSpace();
                    if (Pos >= _s.Length || _s[Pos] != '"')
                    {
                        throw Bad("expected a name");
                    }
                    string key = ReadString();
                    SkipSpace();
                    if (Pos >= _s.Length || _s[Pos] != ':')
                    {
                        throw Bad("expected ':'");
                    }
                    Pos++;
                    // Duplicate names are accepted, and the last value wins through the indexer.
                    d[key] = ReadValue();
                    SkipSpace();
                    if (Pos < _s.Length && _s[Pos] == ',')
                    {
                        Pos++;
                        continue;
                    }
                    if (Pos < _s.Length && _s[Pos] == '}')
                    {
                        Pos++;
                        return d;
                    }
                    throw Bad("expected ',' or '}'");
                }
            }

            private List<object> ReadArray()
            {
                var list = new List<object>();
                Pos++;
                SkipSpace();
                if (Pos < _s.Length && _s[Pos] == ']')
                {
                    Pos++;
                    return list;
                }
                while (true)
                {
                    list.Add(ReadValue());
                    SkipSpace();
                    if (Pos < _s.Length && _s[Pos] == ',')
                    {
                        Pos++;
                        continue;
                    }
                    if (Pos < _s.Length && _s[Pos] == ']')
                    {
                        Pos++;
                        return list;
                    }
                    throw Bad("expected ',' or ']'");
                }
            }

            private string ReadString()
            {
                var sb = new StringBuilder();
                // Pos enters on the opening quote and is moved past it; the loop returns at the
                // first unescaped closing quote.
                Pos++;
                while (Pos < _s.Length)
                {
                    char c = _s[Pos++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    if (Pos >= _s.Length)
                    {
                        // A backslash as the very last character leaves the loop and is reported
                        // as an unterminated string.
                        break;
                    }
                    char e = _s[Pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (Pos + 4 > _s.Length || !int.TryParse(_s.Substring(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            {
                                throw Bad("bad \\u escape");
                            }
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default:
                            throw Bad("bad escape");
                    }
                }
                throw Bad("unterminated string");
            }

            private object ReadNumber()
            {
                int start = Pos;
                // Takes the longest run of number characters without checking their order; the
                // parses below decide whether the run is valid.
                while (Pos < _s.Length && "+-0123456789.eE".IndexOf(_s[Pos]) >= 0)
                {
                    Pos++;
                }
                string text = _s.Substring(start, Pos - start);
                long l;
                // Text without a dot or exponent is tried as a whole number first: "42" gives int
                // 42, "3000000000" does not fit an int and gives a long, and "1e3" skips this path
                // and gives double 1000.
                if (text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                {
                    if (l >= int.MinValue && l <= int.MaxValue)
                    {
                        return (int)l;
                    }
                    return l;
                }
                double d;
                // A run such as "1-2" passes the scan but fails here and throws; a whole number
                // too big for a long also lands here and comes back as a double.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    throw Bad("bad number");
                }
                return d;
            }
        }
    }
}
