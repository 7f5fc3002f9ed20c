/*
 * Injects keyed style sheets, applies "name: value; ..." text as inline CSS, and lays full-window
 * fixed overlays over the page: click-to-dismiss glass at z-index 900 above a dimming hider at
 * 800, both found again by their class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Html;
using jQueryApi;

namespace Support.Classes {
    public static class Css {
        public static void AddStyleOnce(string css) {
            AddStyleOnce(css, css);
        }

        /// <summary>
        /// Appends a style element only when no existing one carries this data-key, so a later call
        /// with the same key adds nothing even if its css differs.
        /// </summary>
        public static void AddStyleOnce(string key, string css) {
            var added = false;
            jQuery.Select("style").Each((i, el) => { added |= jQuery.FromElement(el).GetAttribute("data-key") == key; });
            if (!added) jQuery.FromHtml("<style/>").Attribute("data-key", key).Html(css).AppendTo(jQuery.Select("head"));
        }

        public static void Fill(jQueryObject el, string styles) {
            foreach (var style in Parse(styles)) el.CSS(style.Key, style.Value);
        }

        public static int Pint(jQueryObject el, string name) {
            return Number.ParseInt(el.GetCSS(name));
        }

        /// <summary>"a: b; c: d" as name/value pairs.</summary>
        public static IEnumerable<KeyValuePair<string, string>> Parse(string styles) {
            foreach (var style in (styles ?? "").Split(';')) {
                // Splitting at the first colon keeps colons inside values, and pieces with no
                // colon, such as the empty text after a trailing ';', are dropped; "a: b; c: d;"
                // gives (a, b) and (c, d).
                var nv = style.Split(':', 2);
                if (nv.Length == 2) yield return new KeyValuePair<string, string>(nv[0].Trim(), nv[1].Trim());
            }
        }
    }

    public static class Cluster {
        public static jQueryObject Glass(jQueryEventHandler handler) {
            var glass = NewGlass();
            return glass.Click(e => {
                glass.Remove();
                handler(e);
            });
        }

        internal static jQueryObject NewGlass() {
            return Cover("PnxGlass", 900).AppendTo(Document.Body);
        }

        public static void GlassOff(bool all) {
            var glasses = jQuery.Select("div.PnxGlass");
            // With all false the loop starts at the last glass in document order and removes only
            // that one; with no glass at all, the start of -1 fails i >= 0 and nothing is removed.
            for (int i = all ? 0 : glasses.Length - 1; i >= 0 && i < glasses.Length; i++) jQuery.FromElement(glasses[i]).Remove();
        }

        public static void Hider(bool on, double opacity) {
            if (on) Cover("PnxHider", 800).CSS(new Dictionary("background", "#000", "opacity", opacity)).AppendTo(Document.Body);
            else jQuery.Select("div.PnxHider").Remove();
        }

        static jQueryObject Cover(string className, int zIndex) {
            return jQuery.FromHtml("<div class='" + className + "'/>")
                .CSS(new Dictionary("position", "fixed", "top", 0, "left", 0, "width", "100%", "height", "100%", "z-index", zIndex));
        }
    }
}
