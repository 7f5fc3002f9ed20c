/*
 * String helpers: URL joining and query building, the page's origin, a Format variant for
 * booleans, and deferred focus.
 */
using System;
using System.Globalization;
using System.Html;
using System.Linq;
using jQueryApi;
using Support.Classes;

namespace Support {
    public static class Uri {
        /// <summary>The page's scheme and host.</summary>
        public static string Host { get { return Window.Location.Protocol + "//" + Window.Location.Host; } }

        public static string Join(params string[] parts) {
            var url = "";
            // Exactly one slash is left at each join: Join("/a/", "/b", "c") gives /a/b/c. A
            // leading empty part is skipped, but a later empty part still adds a slash.
            foreach (var part in parts) url = url == "" ? part : url.TrimEnd('/') + "/" + part.TrimStart('/');
            return url;
        }

        public static string AddPair(string url, string name, string value) {
            // Uses ? for the first pair and & after that, escaping both name and value:
            // AddPair("p?x=1", "a b", "c") gives p?x=1&a%20b=c.
            return url + (url.Contains("?") ? "&" : "?") + System.Uri.EscapeDataString(name) + "=" + System.Uri.EscapeDataString(value);
        }
    }

    public static class Extensions {
        /// <summary>string.Format with JavaScript's spelling of booleans.</summary>
        public static string Fmt(this string format, params object[] args) {
            // Booleans become lower-case true and false, where .NET would write True and False.
            // Everything is formatted with the invariant culture.
            return string.Format(CultureInfo.InvariantCulture, format, args.Select(a => a is bool b ? (b ? "true" : "false") : a).ToArray());
        }

        public static jQueryObject DelayedFocus(this jQueryObject el) {
            // Focus waits for a timer, so it runs after the current handler returns.
            Actor.Defer(() => el.Focus());
            return el;
        }
    }
}
