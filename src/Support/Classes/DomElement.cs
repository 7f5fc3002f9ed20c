/*
 * Thin helpers over jQuery and the window timer: deferring a call, stopping an event, custom
 * events on the document, and polling until a condition or a selector holds.
 */
using System;
using System.Html;
using jQueryApi;

namespace Support.Classes {
    public class Actor {
        public jQueryObject Element;

        public static void Defer(Action fn) {
            Defer(fn, 0);
        }

        public static void Defer(Action fn, int ms) {
            // Even a delay of 0 runs fn later, after the current script returns, never within this
            // call.
            Window.SetTimeout(fn, ms);
        }

        public static void CancelEvent(jQueryEvent e) {
            e.PreventDefault();
            e.StopPropagation();
        }
    }

    public class DomElement : Actor {
        const int PollMs = 50;

        public static void Bind(string name, jQueryEventHandler handler) {
            jQuery.Document.Bind(name, handler);
        }

        public static void Trigger(string name) {
            jQuery.Document.Trigger(name);
        }

        public static void WaitOn(Action action, Func<bool> condition) {
            // Polls every 50 ms with no time limit, so a condition that never becomes true keeps
            // polling.
            if (condition()) action();
            else Defer(() => WaitOn(action, condition), PollMs);
        }

        public static void WaitOn(Action<jQueryObject> action, string selector, int ms) {
            var el = jQuery.Select(selector);
            if (el.Length > 0) action(el);
            else if (ms > 0) Defer(() => WaitOn(action, selector, ms - PollMs), PollMs);
        }
    }
}
