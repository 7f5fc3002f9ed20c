// Stand-in for Script#'s System.Html: the page's document (AngleSharp), its window with timers on a virtual
// clock, localStorage and location, and the page's Jint engine. Window.Open, Ready and RunTimers are for the host.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using AngleSharp;
using AngleSharp.Dom;
using Jint;
using jQueryApi;

namespace System.Html {
    public class Element {
        static readonly ConditionalWeakTable<INode, Element> Wrappers = new ConditionalWeakTable<INode, Element>();

        internal readonly INode Node;
        internal readonly Dictionary<string, object> Data = new Dictionary<string, object>();
        internal readonly List<jQueryEvent.Handler> Handlers = new List<jQueryEvent.Handler>();

        Element(INode node) { Node = node; }

        internal static Element For(INode node) {
            return node == null ? null : Wrappers.GetValue(node, n => new Element(n));
        }

        public string TagName { get { return (Node as IElement)?.TagName; } }

        public int NodeType { get { return (int)Node.NodeType; } }

        public override string ToString() {
            return (Node as IElement)?.OuterHtml ?? Node.TextContent;
        }
    }

    public static class Document {
        public static Element Body { get { return Element.For(Window.Doc.Body); } }
    }

    public sealed class Location {
        public string Href;
        public string Protocol;
        public string Host;
    }

    public sealed class Window {
        const string Prelude = @"
var window = this;
var console = { log: function () { __print(Array.prototype.join.call(arguments, ' ')); } };
console.dir = console.info = console.warn = console.error = console.log;
function jQuery(s, c) { return __jq(s === undefined ? null : s, c === undefined ? null : c); }
Object.defineProperty(jQuery, Symbol.hasInstance, { value: function (x) { return __isjq(x); } });";

        static readonly List<(long Due, int Id, Action Fn)> Timers = new List<(long, int, Action)>();
        static long _now;
        static int _timerId;

        internal static IDocument Doc;
        internal static bool IsReady;
        internal static readonly List<Action> ReadyCallbacks = new List<Action>();
        internal static readonly List<jQueryEvent.Handler> LiveHandlers = new List<jQueryEvent.Handler>();

        public const int Width = 1024;
        public const int Height = 768;

        public static readonly Window Self = new Window();
        public static readonly Data.Storage LocalStorage = new Data.Storage();
        public static Location Location;
        public static Engine Engine;
        public static TextWriter Out = Console.Out;

        Window() { }

        /// <summary>Host: loads a page into a new document and a new Jint engine that can import the given assemblies.</summary>
        public static void Open(string html, string url, params Assembly[] clr) {
            var context = BrowsingContext.New(AngleSharp.Configuration.Default.WithCss());
            Doc = context.OpenAsync(r => r.Content(html).Address(url)).Result;
            var uri = new Uri(url);
            Location = new Location { Href = url, Protocol = uri.Scheme + ":", Host = uri.Authority };
            IsReady = false;
            ReadyCallbacks.Clear();
            LiveHandlers.Clear();
            Timers.Clear();
            Engine = new Engine(o => o.AllowClr(clr));
            Engine.SetValue("__print", new Action<string>(s => Out.WriteLine(s)));
            Engine.SetValue("__jq", new Func<object, object, jQueryObject>(jQuery.FromScript));
            Engine.SetValue("__isjq", new Func<object, bool>(x => x is jQueryObject));
            Engine.Execute(Prelude);
        }

        /// <summary>Host: the document is ready; runs the callbacks that waited for it.</summary>
        public static void Ready() {
            IsReady = true;
            var callbacks = ReadyCallbacks.ToArray();
            ReadyCallbacks.Clear();
            foreach (var fn in callbacks) fn();
        }

        /// <summary>
        /// Unlike a browser, timers do not run after real time. They run only when the host calls
        /// RunTimers, on a virtual clock that starts at 0.
        /// </summary>
        public static int SetTimeout(Action callback, int milliseconds) {
            Timers.Add((_now + Math.Max(milliseconds, 0), ++_timerId, callback));
            return _timerId;
        }

        /// <summary>Host: advances the virtual clock by ms, running each timer that falls due on the way.</summary>
        public static void RunTimers(int ms) {
            long end = _now + ms;
            for (int guard = 0; guard < 100000; guard++) {
                int next = -1;
                for (int i = 0; i < Timers.Count; i++)
                    if (Timers[i].Due <= end && (next < 0 || Timers[i].Due < Timers[next].Due)) next = i;
                if (next < 0) break;
                var timer = Timers[next];
                Timers.RemoveAt(next);
                _now = Math.Max(_now, timer.Due);
                try {
                    timer.Fn();
                } catch (Exception ex) {
                    Out.WriteLine("Uncaught " + ex.GetBaseException().Message);
                }
            }
            _now = end;
        }
    }
}

namespace System.Html.Data {
    /// <summary>
    /// Items live only in memory for this process, unlike a browser's localStorage, which keeps
    /// them between visits.
    /// </summary>
    public sealed class Storage {
        readonly Dictionary<string, string> _items = new Dictionary<string, string>();

        public string GetItem(string key) {
            return _items.TryGetValue(key, out var v) ? v : null;
        }

        public void SetItem(string key, string value) {
            _items[key] = value;
        }
    }
}
