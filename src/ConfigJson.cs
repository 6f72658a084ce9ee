/*
 * The JSON form of the settings: public instance fields in declaration order, nested settings
 * objects, and Unity's Vector3 and Color as objects of their components, as Unity writes them.
 * Fields marked [NonSerialized] stay out. Overwrite sets only the fields the text holds, so a key
 * missing from the file keeps the value the target already has. The settings file is meant to be
 * edited by hand, so line comments (//) and block comments in it are skipped when reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace CloverPitCoop
{
    /// <summary>
    /// Turns a settings object into JSON text and fills one back from JSON by reflection. Write and
    /// Overwrite both walk the same Fields list, so a written file reads back into the same fields.
    /// </summary>
    internal static class ConfigJson
    {
        /// <summary>
        /// Readonly fields are left out as well as [NonSerialized] ones, so Overwrite never has to
        /// set a field that can't change. Static fields never appear, because the binding flags ask
        /// for instance fields only.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!f.IsNotSerialized && !f.IsInitOnly) yield return f;
        }

        // ----------------------------------------------------------------- writing

        public static string Write(object value, bool pretty)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value, pretty, 0);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object v, bool pretty, int depth)
        {
            // Only these four scalar kinds have a form of their own. Every other value, including
            // Vector3, Color and the nested settings classes, falls through to the object branch
            // and is written as its fields.
            switch (v)
            {
                case null: sb.Append("null"); return;
                case string s: WriteString(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                // The "R" format keeps enough digits for the float to parse back to the same
                // value. The invariant culture keeps a dot as the decimal mark whatever the system
                // locale is.
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); return;
            }
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(v.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                // With pretty set, each field goes on its own line, indented four spaces per
                // level. For an object written at depth 1, its keys sit (1+1)*4 = 8 spaces in and
                // its closing brace 1*4 = 4 spaces in.
                if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 4);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(v), pretty, depth + 1);
            }
            // An object with no fields stays "{}" even when pretty, since the newline before the
            // closing brace is only added after at least one field.
            if (pretty && !first) sb.Append('\n').Append(' ', depth * 4);
            sb.Append('}');
        }

        static void WriteString(StringBuilder sb, string s)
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
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ----------------------------------------------------------------- reading

        /// <summary>Sets the target's fields named in the text; throws FormatException on text that isn't JSON
        /// or a value of the wrong kind.</summary>
        public static void Overwrite(string json, object target)
        {
            var p = new Parser(json);
            object root = p.Value();
            // End refuses anything but whitespace and comments after the first value, so a file
            // holding two objects is an error rather than having its second one ignored.
            p.End();
            if (!(root is Dictionary<string, object> obj)) throw new FormatException("the settings must be a JSON object");
            // Fields are set one by one as they are met. If a later value is of the wrong kind,
            // the exception leaves the fields before it already changed.
            Apply(obj, target);
        }

        static void Apply(Dictionary<string, object> obj, object target)
        {
            foreach (var f in Fields(target.GetType()))
            {
                // Keys are matched to field names exactly, case included. A key with no matching
                // field is ignored, and a field with no key keeps its value.
                if (!obj.TryGetValue(f.Name, out var raw)) continue;
                f.SetValue(target, Convert(raw, f.FieldType, f.GetValue(target), f.Name));
            }
        }

        /// <summary>
        /// Turns one parsed value into the field's type. Nested objects go back through Apply, so
        /// the same rules hold at every depth.
        /// </summary>
        static object Convert(object raw, Type t, object current, string name)
        {
            if (raw == null)
            {
                // A null for a value-type field, such as a float or a Color, is refused. For a
                // string or a settings class, the null is stored as it stands.
                if (t.IsValueType) throw new FormatException($"'{name}' can't be null");
                return null;
            }
            if (t == typeof(string)) return raw as string ?? throw Wrong(name, "text");
            if (t == typeof(bool)) return raw is bool b ? b : throw Wrong(name, "true or false");
            if (t == typeof(float) || t == typeof(int))
            {
                // Numbers stay as text until here, so the field's type decides the parse. "2" fits
                // an int or a float field, while "2.5", "1e3" or a value outside the int range
                // given to an int field fail with "a whole number".
                if (!(raw is Number n)) throw Wrong(name, "a number");
                if (t == typeof(float)) return float.Parse(n.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (!int.TryParse(n.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i)) throw Wrong(name, "a whole number");
                return i;
            }
            if (!(raw is Dictionary<string, object> obj)) throw Wrong(name, "an object");
            // When the field already holds an object, that object is filled in place, so keys
            // missing from the nested text keep their values. A struct such as Vector3 comes boxed
            // from GetValue, is filled in that box, and Apply stores the box back with SetValue.
            // Only a null reference gets a new instance, which needs a parameterless constructor.
            object into = current ?? Activator.CreateInstance(t);
            Apply(obj, into);
            return into;
        }

        static FormatException Wrong(string name, string what) => new FormatException($"'{name}' should be {what}");

        /// <summary>
        /// Holds a number's text as it was written, checked by Num but not yet converted, so
        /// Convert can pick int or float later.
        /// </summary>
        sealed class Number { public string Text; }

        sealed class Parser
        {
            readonly string _text;
            int _pos;
            public Parser(string s) { _text = s ?? ""; }

            FormatException Error(string what)
            {
                int line = 1;
                for (int k = 0; k < _pos && k < _text.Length; k++) if (_text[k] == '\n') line++;
                return new FormatException(what + " at line " + line);
            }

            void Skip()
            {
                while (_pos < _text.Length)
                {
                    char c = _text[_pos];
                    // U+FEFF is skipped like whitespace, so a file saved with a byte order mark
                    // still parses.
                    if (char.IsWhiteSpace(c) || c == '\uFEFF') { _pos++; continue; }
                    if (c == '/' && _pos + 1 < _text.Length && _text[_pos + 1] == '/')
                    {
                        while (_pos < _text.Length && _text[_pos] != '\n') _pos++;
                        continue;
                    }
                    if (c == '/' && _pos + 1 < _text.Length && _text[_pos + 1] == '*')
                    {
                        int end = _text.IndexOf("*/", _pos + 2, StringComparison.Ordinal);
                        if (end < 0) throw Error("unclosed comment");
                        _pos = end + 2;
                        continue;
                    }
                    return;
                }
            }

            public void End()
            {
                Skip();
                if (_pos < _text.Length) throw Error("unexpected text after the settings");
            }

            public object Value()
            {
                Skip();
                if (_pos >= _text.Length) throw Error("unexpected end");
                char c = _text[_pos];
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                // A number may begin with a minus sign but not with a plus or a dot, so "+1" and
                // ".5" reach the error below.
                if (c == '-' || char.IsDigit(c)) return Num();
                throw Error($"unexpected '{c}'");
            }

            bool Word(string w)
            {
                if (string.CompareOrdinal(_text, _pos, w, 0, w.Length) != 0) return false;
                _pos += w.Length;
                return true;
            }

            void Expect(char c)
            {
                Skip();
                if (_pos >= _text.Length || _text[_pos] != c) throw Error($"'{c}' expected");
                _pos++;
            }

            Dictionary<string, object> Object()
            {
                var d = new Dictionary<string, object>();
                Expect('{');
                Skip();
                // The empty object is handled here because the loop below demands a key after "{"
                // and after each comma. That also makes a trailing comma before "}" an error.
                if (_pos < _text.Length && _text[_pos] == '}') { _pos++; return d; }
                while (true)
                {
                    Skip();
                    if (_pos >= _text.Length || _text[_pos] != '"') throw Error("key expected");
                    string key = String();
                    Expect(':');
                    // A key given twice keeps its last value.
                    d[key] = Value();
                    Skip();
                    if (_pos < _text.Length && _text[_pos] == ',') { _pos++; continue; }
                    Expect('}');
                    return d;
                }
            }

            List<object> Array()
            {
                var l = new List<object>();
                Expect('[');
                Skip();
                // After a comma the loop asks for another value, so a trailing comma before "]"
                // fails in Value.
                if (_pos < _text.Length && _text[_pos] == ']') { _pos++; return l; }
                while (true)
                {
                    l.Add(Value());
                    Skip();
                    if (_pos < _text.Length && _text[_pos] == ',') { _pos++; continue; }
                    Expect(']');
                    return l;
                }
            }

            string String()
            {
                // Value only calls this when the current character is a quote, so the opening
                // quote is stepped over without a check.
                _pos++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (_pos >= _text.Length) throw Error("unclosed text");
                    char c = _text[_pos++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (_pos >= _text.Length) throw Error("unclosed text");
                    char e = _text[_pos++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (_pos + 4 > _text.Length || !int.TryParse(_text.Substring(_pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code)) throw Error("bad \\u escape");
                            sb.Append((char)code); _pos += 4; break;
                        // Any other escaped character stands for itself, which covers \", \\ and
                        // \/.
                        default: sb.Append(e); break;
                    }
                }
            }

            Number Num()
            {
                int start = _pos;
                if (_text[_pos] == '-') _pos++;
                while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.' || _text[_pos] == 'e' || _text[_pos] == 'E' || _text[_pos] == '+' || _text[_pos] == '-')) _pos++;
                string text = _text.Substring(start, _pos - start);
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw Error($"bad number '{text}'");
                return new Number { Text = text };
            }
        }
    }
}
