/*
 * Popups built from PopOptions: Show lets the caller fill the options, then builds the box with
 * optional glass, drag bar, closer, message and OK or Cancel buttons. It appends the box to the
 * body, places it and binds Return to OK. OK runs OkFn and Cancel runs CancelFn before Close
 * removes the box, the glass and the key handler. OkAw and OkCancelAw resume an Await chain when
 * the user answers.
 */
using System;
using System.Collections;
using System.Html;
using jQueryApi;
using Awaiter;

namespace Support.Classes {
    public class PopOptions {
        public Pop Pop;
        public string Classes;
        public string Msg;
        public int Fade;
        public bool Glass;
        public bool NoGlassClose;
        public bool Hider;
        public bool Closer;
        public bool DragBar;
        public bool Draggable = true;
        public bool NoRetKey;
        public int Top;
        public int Left;
        public int Width;
        public jQueryEventHandler OkFn;
        public jQueryEventHandler CancelFn;
    }

    public class Pop {
        public jQueryObject Element;
        public jQueryObject Msg;

        PopOptions _options;
        jQueryObject _glass;
        jQueryEventHandler _retKey;

        public static Pop Info(Action<PopOptions> config) {
            return Show(config, false, false);
        }

        public static Pop Ok(string msg) {
            return Show(po => po.Msg = msg, true, false);
        }

        public static Pop OkCancel(Action<PopOptions> config) {
            return Show(config, true, true);
        }

        public static void OkAw(Await aw, string msg) {
            // With no Cancel button, glass or closer, only OK or Return resumes the chain.
            Show(po => { po.Msg = msg; po.OkFn = e => aw.Done(); }, true, false);
        }

        public static void OkCancelAw(Await aw, string msg) {
            Show(po => {
                po.Msg = msg;
                // Result is set before Done, so the next step, such as RequireResultAw with true,
                // can read the answer.
                po.OkFn = e => { aw.Result = true; aw.Done(); };
                po.CancelFn = e => { aw.Result = false; aw.Done(); };
            }, true, true);
        }

        static Pop Show(Action<PopOptions> config, bool ok, bool cancel) {
            var pop = new Pop();
            var po = pop._options = new PopOptions { Pop = pop };
            // config runs before anything is built, so every option it sets is seen by the steps
            // below.
            config(po);
            // With NoGlassClose, a click on the glass does nothing; otherwise it cancels just as
            // the Cancel button does.
            if (po.Glass) pop._glass = Cluster.NewGlass().Click(e => { if (!po.NoGlassClose) pop.Cancel(); });
            if (po.Hider) Cluster.Hider(true, .5);
            pop.Element = jQuery.FromHtml("<div class='PnxPop BelriniaPop AboveGlass'/>").AddClass(po.Classes ?? "")
                .CSS(new Dictionary("position", "absolute", "z-index", 1000));
            if (po.DragBar) jQuery.FromHtml("<div class='PnxPopDragBar'/>").AppendTo(pop.Element);
            if (po.Closer) jQuery.FromHtml("<span class='PnxPopCloser'>x</span>").AppendTo(pop.Element).Click(e => pop.Cancel());
            // The message is set as HTML, so any markup in it is rendered.
            pop.Msg = jQuery.FromHtml("<div class='NsbPopMsg'/>").Html(po.Msg ?? "").AppendTo(pop.Element);
            if (ok) pop.Button("PnxPopOk", "OK", pop.OkEv);
            if (cancel) pop.Button("PnxPopCancel", "Cancel", e => pop.Cancel());
            // A width of 0 leaves the width to the stylesheet.
            if (po.Width > 0) pop.Element.CSS("width", po.Width);
            pop.Element.AppendTo(Document.Body).FadeIn();
            // Any non-zero Top or Left places the box at those coordinates. Both at 0 centres it
            // in the window with jQuery UI's position.
            if (po.Top != 0 || po.Left != 0) pop.Element.CSS(new Dictionary("top", po.Top, "left", po.Left));
            else pop.Element.Plugin<Jewl>().Position(new Dictionary("my", "center", "at", "center", "of", Window.Self));
            if (po.Draggable) pop.Element.Plugin<Jewl>().Draggable(new Dictionary());
            // The handler is on the document, so Return anywhere presses OK. It is kept so that
            // Close can unbind exactly this handler.
            if (!po.NoRetKey) jQuery.Document.Bind("keydown", pop._retKey = e => { if (e.Which == 13) pop.OkEv(e); });
            return pop;
        }

        void Button(string className, string text, jQueryEventHandler handler) {
            Element.AddClass("PnxPopHasButtons");
            jQuery.FromHtml("<button class='" + className + "'>" + text + "</button>").AppendTo(Element).Click(handler);
        }

        void OkEv(jQueryEvent e) {
            if (_options.OkFn != null) _options.OkFn(e);
            Close();
        }

        public void Cancel() {
            // CancelFn receives null in place of an event.
            if (_options.CancelFn != null) _options.CancelFn(null);
            Close();
        }

        public void Close() {
            Element.Remove();
            if (_glass != null) _glass.Remove();
            if (_options.Hider) Cluster.Hider(false, 0);
            // Without this unbind, Return would keep calling OkEv for a popup that is already
            // closed.
            if (_retKey != null) jQuery.Document.Unbind("keydown", _retKey);
        }
    }
}
