// Stand-in for jQuery UI's draggable, resizable and position widgets, over the jQuery stand-in.
using System;
using System.Collections;
using System.Html;

namespace jQueryApi.UI.Widgets {
    public static class jQueryUI {
        public static jQueryObject Draggable(jQueryObject el, object options) {
            // Option callbacks get only the event, while jQuery UI also passes a ui object.
            // Options other than start, drag and stop are not read, and destroy only unbinds the
            // handlers and drops the class.
            if (options as string == "destroy") return el.Unbind(".draggable").RemoveClass("ui-draggable");
            var opts = Dictionary.From(options);
            el.Each((i, domEl) => {
                var it = jQuery.FromElement(domEl);
                if (it.GetCSS("position") == "static") it.CSS("position", "relative");
            });
            return el.AddClass("ui-draggable").Bind("mousedown.draggable", e => {
                var it = jQuery.FromElement(e.CurrentTarget);
                var start = it.Position();
                bool started = false;
                Track(e, (dx, dy, m) => {
                    if (!started) Call(opts, "start", m);
                    started = true;
                    it.CSS(new Dictionary("top", start.Top + dy, "left", start.Left + dx));
                    Call(opts, "drag", m);
                }, u => {
                    if (started) Call(opts, "stop", u);
                });
            });
        }

        /// <summary>
        /// The options argument is ignored, and one south-east handle is always added. jQuery UI
        /// honours the options and by default gives east, south and south-east handles.
        /// </summary>
        public static jQueryObject Resizable(jQueryObject el, object options) {
            el.AddClass("ui-resizable").Each((i, domEl) => {
                var it = jQuery.FromElement(domEl);
                jQuery.FromHtml("<div class='ui-resizable-handle ui-resizable-se'/>").AppendTo(it)
                    .Bind("mousedown.resizable", e => {
                        int w = it.GetWidth(), h = it.GetHeight();
                        Track(e, (dx, dy, m) => it.CSS(new Dictionary("width", w + dx, "height", h + dy)), u => { });
                    });
            });
            return el;
        }

        static void Track(jQueryEvent down, Action<int, int, jQueryEvent> move, jQueryEventHandler up) {
            down.StopPropagation();
            var doc = jQuery.Document;
            doc.Bind("mousemove.uitrack", m => move(m.PageX - down.PageX, m.PageY - down.PageY, m))
               .Bind("mouseup.uitrack", u => {
                   doc.Unbind(".uitrack");
                   up(u);
               });
        }

        static void Call(Dictionary opts, string name, jQueryEvent e) {
            (opts[name] as Action<jQueryEvent>)?.Invoke(e);
        }

        public static jQueryObject Position(jQueryObject el, object options) {
            var opts = Dictionary.From(options);
            int ofLeft = 0, ofTop = 0, ofWidth = Window.Width, ofHeight = Window.Height;
            if (!(opts["of"] is Window)) {
                var of = jQuery.FromObject(opts["of"]);
                var off = of.GetOffset();
                (ofLeft, ofTop, ofWidth, ofHeight) = (off.Left, off.Top, of.GetOuterWidth(), of.GetOuterHeight());
            }
            var at = Fractions((string)opts["at"]);
            var my = Fractions((string)opts["my"]);
            var shift = ((string)opts["offset"] ?? "0 0").Split(' ');
            int left = ofLeft + (int)(at.Item1 * ofWidth - my.Item1 * el.GetOuterWidth()) + Number.ParseInt(shift[0]);
            int top = ofTop + (int)(at.Item2 * ofHeight - my.Item2 * el.GetOuterHeight()) + Number.ParseInt(shift[shift.Length - 1]);
            if (el.GetCSS("position") == "static") el.CSS("position", "relative");
            var now = el.GetOffset();
            var pos = el.Position();
            return el.CSS(new Dictionary("top", pos.Top + top - now.Top, "left", pos.Left + left - now.Left));
        }

        static Tuple<double, double> Fractions(string spec) {
            var words = (spec ?? "center").Split(' ');
            double Frac(string w) { return w == "left" || w == "top" ? 0 : w == "right" || w == "bottom" ? 1 : .5; }
            return Tuple.Create(Frac(words[0]), Frac(words.Length > 1 ? words[1] : "center"));
        }
    }
}
