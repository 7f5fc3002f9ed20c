/*
 * Back-office inspector for page elements. Once back-office mode is on, a live contextmenu handler
 * on every element opens a popup. It shows the element's tag, selector, classes, inline style,
 * content and computed styles, with buttons to minionize, toggle absolute/relative positioning,
 * dump all Mxx elements, expose to the console or undo. Styles typed into the popup are applied
 * and the popup rebuilt in place. The Microize jQuery mixin marks elements as MicroMinions, and
 * LoadStyles reapplies saved selector-to-style pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jQueryApi;
using Support;
using Support.Classes;
using Awaiter;

namespace WelteTix {
    public class MicroMinion : MiTrunk {
        private const string ClassCss = @"
div.BelriniaPop.MicroMinion {
    width: 400px;
    font-family: consolas,courier new, arial;
    font-size: 8pt;
    text-shadow: none;
}
#MxxDn {
    text-align: center;
    cursor: pointer;
}
#MxxPos {
    float: right;
}
div.BelriniaPop.MicroMinion input[type=text] {
    padding: 0;
    width: 380px;
    background: transparent;
    border: none;
    border-bottom: 1px solid rgba(128,128,128,.25);
}
#MxxEnter {
    background: white;
    padding-left: 2px;
}
        ";
        public const string MxxClass = "Mxx";
        public const string DotMxxClass = "." + MxxClass;

        /// <summary>
        /// Each constructed MicroMinion is appended here.
        /// </summary>
        private static readonly List<MicroMinion> All = new List<MicroMinion>();
        private static MicroMinion _instance;

        /// <summary>
        /// Properties listed straight away in the popup; only the keys are used. The remaining
        /// computed styles appear behind the down-arrow expander.
        /// </summary>
        private static readonly Dictionary<string, bool> ImportantStyles = new Dictionary<string, bool> {
                { "display", true }, { "position", true }, { "top", true }, { "left", true },
                { "width", true }, { "height", true }, { "right", true }, { "bottom", true },
                { "color", true }, { "background-color", true }, { "font-family", true }, { "font-size", true },
                { "text-align", true }, { "line-height", true }, { "z-index", true },
        };

        /// <summary>
        /// Class filter for SelecTo: only names such as ui-draggable (ui- followed by lowercase
        /// letters and hyphens) or exactly Mxx qualify.
        /// </summary>
        private static readonly Dictionary<string, object> SelOpts = 
            new Dictionary<string, object> { { "classFilter", (RegularExpression)Script.Literal(@"/^(ui-[-a-z]+|Mxx)$/", new object[0]) }, };

        /// <summary>
        /// Lets other code switch the inspector on by triggering BackOfficeOnEv.
        /// </summary>
        static MicroMinion() {
            DomElement.Bind("BackOfficeOnEv", BackOfficeOn);
        }

        /// <summary>
        /// The stylesheet is added once per type. The Mxx class is what the dict button uses to
        /// find marked elements, and the element is also made resizable.
        /// </summary>
        public MicroMinion(jQueryObject el) {
            _instance = this;
            Css.AddStyleOnce(typeof(MicroMinion).FullName, ClassCss);
            Element = el;
            All.Add(this);
            Element.AddClass(MxxClass)
                   .Plugin<Jewl>()
                   .Resizable(new{});
        }

        [PreserveCase, PreserveName]
        public static void BackOfficeOn(jQueryEvent e) {
            if (Storage.GetLocal("BackOffice") is true ||
                jQuery.Select("div#wpadminbar").Length > 0) {
                Dirt.BackOffice = true;
                jQuery.Select("*").Die("contextmenu.Mxx").Live("contextmenu.Mxx", ShowInfoEv);
            }
        }

        [PreserveCase, PreserveName, AlternateSignature]
        public static void BackOfficeOn() { BackOfficeOn(null); }

        [PreserveCase, PreserveName]
        public static void BackOfficeOff() {
            Dirt.BackOffice = false;
            // Removes every live handler in the Mxx namespace, which takes the contextmenu
            // inspector away.
            jQuery.Select("*").Die(DotMxxClass);
        }

        /// <summary>
        /// Like BackOfficeOn, but limited to descendants of el, honouring only the stored flag, and
        /// it also adds the popup stylesheet.
        /// </summary>
        public static void BackOfficeAt(jQueryObject el) {
            if (Storage.GetLocal("BackOffice") is true) {
                Dirt.BackOffice = true;
                Css.AddStyleOnce(typeof(MicroMinion).FullName, ClassCss);
                jQuery.Select("*", el).Die("contextmenu.Mxx").Live("contextmenu.Mxx", ShowInfoEv);
            }
        }

        /// <summary>
        /// Builds one stylesheet from selector-to-declaration pairs, e.g. {"#hd": "top: 4px"} gives
        /// "#hd {top: 4px}\n", and also schedules each pair to be written inline.
        /// </summary>
        public static void LoadStyles(Dictionary<string, string> styles) {
            var st = "";
            foreach (var k in styles) {
                st += k.Key + " {" + k.Value + "}\n";
                ReStyle(k.Key, k.Value);
            }
            Css.AddStyleOnce(st);
        }

        private static void ReStyle(string k, string v) {
            // After a delay of 1500, sets the style attribute on every element matching the
            // selector, replacing its inline style, then microizes them.
            Defer(() => jQuery.Select(k).Attribute("style", v).Plugin<MicroMinionTarget>().Microize(), 1500);
        }

        /// <summary>
        /// Holding Shift lets the browser's own context menu through. Otherwise the event is
        /// cancelled and the inspector is shown for the element the handler is bound to.
        /// </summary>
        private static void ShowInfoEv(jQueryEvent e, Pop pop) {
            if (e.ShiftKey || !Dirt.BackOffice) return;
            CancelEvent(e);
            ShowInfo(jQuery.FromElement(e.CurrentTarget), pop);
        }

        /// <summary>
        /// Builds the popup HTML from scratch on each call. When pop is given, it is reused, which
        /// is how a refresh after typing styles keeps the same window.
        /// </summary>
        public static void ShowInfo(jQueryObject el, Pop pop) {
            var styles = el.Plugin<Jewl>().GetStyles();
            var cl = el.GetAttribute("class");
            var sl = el.GetAttribute("style");
            var to = el.Plugin<Jewl>().SelecTo(SelOpts);

            // Registers undo state for el; the callback unminionizes el only when a manager still
            // encloses it.
            el.Plugin<MinionPlugin>().MiUndoSv(e => { if (MiManager.GetManager(el) != null) el.Plugin<MinionPlugin>().UnMinionize(); });

            var ot = "";
            ot += "<b>tag: {0}</b> ".Fmt(el[0].TagName);
            // The minionize button appears only when the element's minion flag is not the boolean
            // true.
            if (!(el.GetDataValue(MinionPlugin.IsMinionKey) is true))
                ot += "<button id='MxxMniz'>minionize</button> ";
            // The button label is the position to switch to: relative gives absolute, and anything
            // else gives relative.
            ot += "<button id='MxxPos'>{0}</button>".Fmt(StlChange(styles["position"]));
            ot += "<button id='MxxShow'>dict</button> ";
            ot += "<button id='MxxExpose'>expose</button> ";
            if (el.Plugin<MinionPlugin>().MiUndoChanged())
                ot += "<button id='MxxReset'>reset</button> ";
            ot += "<br>";
            ot += "<input id='MxxEnter' type='text' size='68' value='' placeholder='enter styles here then press return'><br>";

            if (!String.IsNullOrEmpty(cl))
                ot += "<b>class:</b> {0}<br>".Fmt(cl);
            ot += "<input type='text' size='68' value='{0}'><br>".Fmt(to);
            // With an inline style, offers it both as a CSS rule and as a quoted pair, e.g. "#hd",
            // "top: 4px",.
            if (!String.IsNullOrEmpty(sl)) {
                ot += "<input type='text' size='68' value='{0}'><br>".Fmt(to + " {" + sl + "}");
                ot += "<input type='text' size='68' value='{0}'><br>".Fmt("\"" + to + "\", \"" + sl + "\",");
            }
            switch (el[0].TagName.ToLowerCase()) {
                case "img":
                    ot += "<b>src:</b> {0}<br>".Fmt(el.GetAttribute("src"));
                    break;
                default:
                    // The first 60 characters of text pass through a div's text and are read back
                    // as HTML, so markup in the content is escaped.
                    ot += "<b>content:</b> {0}<br>".Fmt(jQuery.FromHtml("<div/>").Text(el.GetText().Substr(0, 60)).GetHtml());
                    break;
            }
            foreach (var kv in ImportantStyles) {
                if (styles.ContainsKey(kv.Key)) {
                    ot += "{0}: {1};<br>".Fmt(kv.Key, styles[kv.Key]);
                }
            }
            ot += "<div id='MxxDn'>{0}</div>".Fmt("\u25bc");

            // The code below reads pop.Element, so it relies on Pop.Info having run this callback
            // and set pop by then.
            if (pop == null)
                Pop.Info(po => {
                                   pop = po.Pop;
                                   po.Classes = "MicroMinion"; po.Msg = ot; po.Fade = 200;
                                   po.Glass = true; po.Hider = false; po.Closer = false; po.DragBar = true;
                                   po.NoRetKey = true;
                                   po.Top = el.GetOffset().Top + el.GetHeight() + 2;
                                   po.Left = el.GetOffset().Left;
                               });
            else
                pop.Msg.Html(ot);

            jQuery.Select("#MxxMake", pop.Element).Click(e => {
                el.Plugin<MicroMinionTarget>().Microize();
                pop.Close();
            });
            jQuery.Select("#MxxMniz", pop.Element).Click(e => {
                // Falls back to a new BodyManager when no manager encloses el.
                var mgr = MiManager.GetManager(el) ?? new BodyManager();
                el.Plugin<MinionPlugin>().Minionize(mgr);
                pop.Close();
            });
            jQuery.Select("#MxxShow", pop.Element).Click(e => {
                var msg = "";
                // Collects every Mxx element as a quoted selector and inline-style pair, one per
                // line, with lines joined by commas.
                jQuery.Select(DotMxxClass).Each((i, x) => {
                    var xel = jQuery.FromElement(x);
                    msg += (i > 0? ",\n":"") +
                           "\"{0}\", \"{1}\"".Fmt(xel.Plugin<Jewl>().SelecTo(SelOpts),
                                                  xel.GetAttribute("style"));
                });

                Pop.Info(po => { po.Width = 800; po.Msg = "<pre>{0}</pre>".Fmt(msg + "\n");
                                 po.Classes = "AboveGlass";
                               });
            });
            // Expands the rest of the computed styles, sorted by name, below a rule. The arrow is
            // removed, so it works once per render.
            jQuery.Select("#MxxDn", pop.Element).Click(e => {
                jQuery.Select("#MxxDn").Remove();
                var ad = "";
                var keys = new List<string>(styles.Keys);
                keys.Sort();
                ad += "<hr>";
                foreach (var k in keys) {
                    if (!ImportantStyles.ContainsKey(k)) ad += "{0}: {1};<br>".Fmt(k, styles[k]);
                }
                pop.Msg.Append(jQuery.FromHtml("<div/>").Html(ad));
            });
            // Switches positioning according to the button's text, then re-enables dragging
            // through the manager, if there is one.
            jQuery.Select("#MxxPos", pop.Element).Click(e2 => {
                var mgr = MiManager.GetManager(el);
                if (mgr != null) mgr.CursorOff();
                var e = jQuery.FromElement(e2.Target);
                switch (e.GetText()) {
                    case "absolute":
                        // Keeps the element where it is on screen: with page offset (300,120) and
                        // offset parent at (100,100), top becomes 20 and left 200. z-index is the
                        // manager's LiftedZIndex, or 1 without a manager.
                        var par = el.OffsetParent().GetOffset();
                        var pos = el.GetOffset();
                        el.CSS(new Dictionary(
                                        "top", (pos.Top - par.Top),
                                        "left", pos.Left - par.Left,
                                        "position", "absolute",
                                        "z-index", mgr != null ? mgr.LiftedZIndex : 1
                                    ));
                        break;
                    case "relative":
                        // Returns to normal flow at zero offset and clears z-index.
                        el.CSS(new Dictionary(
                                        "top", 0,
                                        "left", 0,
                                        "position", "relative",
                                        "z-index", ""
                                    ));
                        break;
                }
                pop.Close();
                if (mgr != null) mgr.MakeDraggableMinion(el).CursorOn(el);
            });
            jQuery.Select("#MxxExpose", pop.Element).Click(
                e => Script.Literal("console.dir({0}); window.mxx = {1}", el[0], el));
            // Dragging is removed before MiUndo restores the saved state.
            jQuery.Select("#MxxReset", pop.Element).Click(
                e => { var mgr = MiManager.GetManager(el);
                    if (mgr != null) mgr.DestroyDraggable(el);
                    el.Plugin<MinionPlugin>().MiUndo();
                    pop.Close();
                });
            var enter = jQuery.Select("#MxxEnter", pop.Element);
            // Only Enter (key code 13) applies the text. ShowInfo is deferred so the popup is
            // rebuilt after Css.Fill has applied the new styles.
            enter.Keyup(e3 => {
                            if (e3.Which != 13) return;
                            var v = enter.GetValue().Trim();
                            Css.Fill(el, v);
                            Defer(() => ShowInfo(el, pop));
                        });
            enter.DelayedFocus();
        }

        public static string StlChange(string stl) {
            switch (stl) {
                case "relative": return "absolute";
            }
            return "relative";
        }

        /// <summary>
        /// One-argument overloads for C# callers; AlternateSignature emits no separate script
        /// function for them.
        /// </summary>
        [AlternateSignature]
        private static void ShowInfoEv(jQueryEvent e) { ShowInfoEv(e, null); }

        [AlternateSignature]
        public static void ShowInfo(jQueryObject el) { ShowInfo(el, null); }
    }

    /// <summary>
    /// Adds Microize to jQuery.fn. It wraps the current jQuery object in a new MicroMinion and
    /// returns it for chaining.
    /// </summary>
    [Mixin("jQuery.fn")]
    public static class PmExtensions {
        public static jQueryObject Microize() {
            new MicroMinion(jQuery.Current);
            return jQuery.Current;
        }
    }

    /// <summary>
    /// Typed view used through Plugin&lt;MicroMinionTarget&gt;(); Microize runs the mixin with this
    /// object as jQuery.Current.
    /// </summary>
    [Imported]
    public class MicroMinionTarget : jQueryObject {
        public jQueryObject Microize() { return AsCurrent(() => PmExtensions.Microize()); }
    }
}
