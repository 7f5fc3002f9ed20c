/*
 * A jQuery plug-in class. GetStyles reads the computed value of a fixed list of CSS properties
 * plus any named in the element's style attribute. SelecTo builds a child-combinator selector path
 * for the element. The remaining methods pass straight through to jQuery UI's draggable, resizable
 * and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jQueryApi;
using jQueryApi.UI.Widgets;
using Support.Classes;

namespace Support {
    /// <summary>Jewl plug-in: styles and selector of an element, and jQuery UI's widgets.</summary>
    public class Jewl : jQueryObject {
        static readonly string[] StyleNames = {
            "display", "position", "top", "left", "right", "bottom", "width", "height", "float", "z-index",
            "margin-top", "margin-right", "margin-bottom", "margin-left", "padding-top", "padding-right", "padding-bottom", "padding-left",
            "color", "background-color", "font-family", "font-size", "font-weight", "text-align", "line-height", "opacity", "visibility", "overflow",
        };

        public Dictionary<string, string> GetStyles() {
            var styles = new Dictionary<string, string>();
            // A name found in both places just overwrites its own key with the same value. Empty
            // values are left out.
            foreach (var name in StyleNames.Concat(Css.Parse(GetAttribute("style")).Select(s => s.Key))) {
                var value = GetCSS(name);
                if (!string.IsNullOrEmpty(value)) styles[name] = value;
            }
            return styles;
        }

        /// <summary>A selector for the element, up to the nearest ancestor with an id; classes that classFilter matches are left out.</summary>
        public string SelecTo(Dictionary<string, object> options) {
            // options must hold a RegularExpression under classFilter, which is applied at each
            // level of the walk.
            var rx = (RegularExpression)options["classFilter"];
            var parts = new List<string>();
            // Walks up from the element and stops below body or at the first element with an id,
            // which then anchors the path.
            for (jQueryObject el = this; el.Length > 0 && !el.Is("body"); el = el.Parent()) {
                var part = el[0].TagName.ToLowerCase();
                var id = el.GetAttribute("id");
                if (!string.IsNullOrEmpty(id)) {
                    parts.Insert(0, part + "#" + id);
                    break;
                }
                // Classes the filter matches are dropped and the rest are joined with dots: class
                // "box active" with a filter matching active gives div.box.
                var classes = Strings.FilterWordsRx(el.GetAttribute("class") ?? "", rx);
                parts.Insert(0, classes == "" ? part : part + "." + classes.Replace(" ", "."));
            }
            // Parts are inserted at the front, so the result reads from ancestor to element, e.g.
            // div#content > ul > li.item.
            return string.Join(" > ", parts);
        }

        public jQueryObject Draggable(object options) {
            return jQueryUI.Draggable(this, options);
        }

        public jQueryObject Resizable(object options) {
            return jQueryUI.Resizable(this, options);
        }

        public jQueryObject Position(object options) {
            return jQueryUI.Position(this, options);
        }
    }
}
