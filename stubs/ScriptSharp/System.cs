// Stand-in for what Script#'s mscorlib adds to System: Script.Literal (run in the page's Jint engine),
// RegularExpression with JavaScript's rules, Date, Number and Script#'s string members.
using System.Collections.Generic;
using System.Globalization;
using System.Html;
using System.Text;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Interop;

namespace System {
    public static class Script {
        static int _seq;

        /// <summary>
        /// Script# writes the script text straight into the compiled JavaScript with each {n}
        /// replaced by that argument's expression. This stub instead runs the text in the page's
        /// Jint engine when called. Each argument goes in through a temporary global named __arg
        /// plus a counter, which is reset to undefined afterwards; only a public static delegate is
        /// written as a name.
        /// </summary>
        public static object Literal(string script, params object[] args) {
            var engine = Window.Engine;
            var names = new List<string>();
            var js = new StringBuilder();
            for (int i = 0; i < script.Length; i++) {
                char c = script[i];
                int close = c == '{' ? script.IndexOf('}', i) : -1;
                if ((c == '{' || c == '}') && i + 1 < script.Length && script[i + 1] == c) {
                    js.Append(c);
                    i++;
                } else if (close > i + 1 && int.TryParse(script.AsSpan(i + 1, close - i - 1), out int n)) {
                    js.Append(Bind(args[n], names));
                    i = close;
                } else {
                    js.Append(c);
                }
            }
            try {
                return ToClr(engine.Evaluate(js.ToString()));
            } finally {
                foreach (var name in names) engine.SetValue(name, JsValue.Undefined);
            }
        }

        static string Bind(object arg, List<string> names) {
            if (arg is Delegate d && d.Method.IsStatic && d.Method.IsPublic)
                return d.Method.DeclaringType.FullName + "." + d.Method.Name;
            var name = "__arg" + (++_seq);
            names.Add(name);
            if (arg is JsValue v) Window.Engine.SetValue(name, v);
            else Window.Engine.SetValue(name, arg);
            return name;
        }

        internal static object ToClr(JsValue v) {
            if (v.IsNull() || v.IsUndefined()) return null;
            if (v.IsBoolean()) return v.AsBoolean();
            if (v.IsNumber()) return v.AsNumber();
            if (v.IsString()) return v.AsString();
            if (v.IsRegExp()) {
                var o = v.AsObject();
                return new RegularExpression(o.Get("source").AsString(), o.Get("flags").AsString());
            }
            if (v is ObjectWrapper w) return w.Target;
            return v;
        }
    }

    public sealed class RegularExpression {
        readonly Regex _rx;
        readonly bool _global;

        public int LastIndex;

        public RegularExpression(string pattern, string flags) {
            var options = RegexOptions.None;
            if (flags.Contains('i')) options |= RegexOptions.IgnoreCase;
            if (flags.Contains('m')) options |= RegexOptions.Multiline;
            _global = flags.Contains('g');
            _rx = new Regex(pattern, options);
        }

        public string[] Exec(string s) {
            int start = _global ? LastIndex : 0;
            var m = start <= s.Length ? _rx.Match(s, start) : Match.Empty;
            if (!m.Success) {
                LastIndex = 0;
                return null;
            }
            if (_global) LastIndex = m.Index + m.Length;
            var groups = new string[m.Groups.Count];
            for (int i = 0; i < groups.Length; i++) groups[i] = m.Groups[i].Success ? m.Groups[i].Value : null;
            return groups;
        }

        public bool Test(string s) {
            return Exec(s) != null;
        }

        internal string Replace(string s, string replacement) {
            return _rx.Replace(s, replacement, _global ? -1 : 1);
        }
    }

    public sealed class Date {
        readonly DateTime _utc;

        Date(DateTime utc) { _utc = utc; }

        public static Date Now { get { return new Date(DateTime.UtcNow); } }

        public int GetTime() {
            // JavaScript's getTime gives the full count of milliseconds since 1970, but here that
            // count is reduced modulo int.MaxValue to fit an int. Two times taken on either side
            // of a wrap therefore do not subtract correctly.
            return (int)((long)(_utc - DateTime.UnixEpoch).TotalMilliseconds % int.MaxValue);
        }
    }

    public static class Number {
        /// <summary>
        /// JavaScript's parseInt gives NaN when no digits lead the text, but this gives 0. It reads
        /// decimal only, so "0x1f" gives 0 rather than 31.
        /// </summary>
        public static int ParseInt(string s) {
            var m = Regex.Match(s ?? "", @"^\s*[-+]?\d+");
            return m.Success ? int.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
        }
    }

    public static class ScriptStringExtensions {
        public static string ReplaceRegex(this string s, RegularExpression rx, string replacement) {
            return rx.Replace(s, replacement);
        }

        /// <summary>
        /// In JavaScript's substr a negative start counts back from the end, so "abc".substr(-2) is
        /// "bc". Here a negative start reaches Substring unchanged and throws.
        /// </summary>
        public static string Substr(this string s, int start) {
            return s.Substring(Math.Min(start, s.Length));
        }

        public static string Substr(this string s, int start, int length) {
            start = Math.Min(start, s.Length);
            return s.Substring(start, Math.Min(length, s.Length - start));
        }

        public static string ToLowerCase(this string s) {
            return s.ToLowerInvariant();
        }
    }
}

namespace System.Serialization {
    public static class Json {
        public static string Stringify(object o) {
            return System.Text.Json.JsonSerializer.Serialize(o);
        }
    }
}

namespace System.Collections {
    using System.Collections.Generic;
    using System.Linq;
    using jQueryApi;

    public class Dictionary : Dictionary<string, object> {
        public Dictionary(params object[] nameValuePairs) {
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2) base[(string)nameValuePairs[i]] = nameValuePairs[i + 1];
        }

        public new object this[string key] {
            get { return TryGetValue(key, out var v) ? v : null; }
            set { base[key] = value; }
        }

        internal static Dictionary From(object o) {
            if (o is Dictionary d) return d;
            var r = new Dictionary();
            if (o != null)
                foreach (var p in o.GetType().GetProperties()) r[p.Name] = p.GetValue(o);
            return r;
        }

        static Dictionary<string, T> To<T>(Dictionary d) {
            return d.ToDictionary(p => p.Key, p => (T)p.Value);
        }

        public static implicit operator Dictionary<string, bool>(Dictionary d) { return To<bool>(d); }
        public static implicit operator Dictionary<string, string>(Dictionary d) { return To<string>(d); }
        public static implicit operator Dictionary<string, jQueryEventHandler>(Dictionary d) { return To<jQueryEventHandler>(d); }

        public static implicit operator Dictionary(Dictionary<string, jQueryEventHandler> d) {
            var r = new Dictionary();
            foreach (var p in d) r[p.Key] = p.Value;
            return r;
        }
    }
}
