// Stand-in for Script#'s jQueryApi: jQuery over the page's AngleSharp document, its events (bubbling, live
// handlers, namespaces), data, CSS and geometry without a layout engine (DESIGN.md rule 9).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Html;
using System.Linq;
using AngleSharp.Css.Dom;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Element = System.Html.Element;

namespace jQueryApi {
    public delegate void jQueryEventHandler(jQueryEvent e);

    public delegate void jQueryEachCallback(int index, Element element);

    public delegate bool jQueryIterator(int index, Element element);

    public class jQueryEvent {
        internal sealed class Handler {
            public string Type, Ns, Selector;
            public Element Context;
            public jQueryEventHandler Fn;

            public bool Matches(string type, string ns) {
                return (type == "" || type == Type) && (ns == "" || ns == Ns);
            }
        }

        public string Type;
        public Element Target;
        public Element CurrentTarget;
        public int PageX;
        public int PageY;
        public int Which;
        public bool ShiftKey;
        public bool AltKey;
        public bool CtrlKey;
        internal bool Prevented;
        internal bool Stopped;

        public void PreventDefault() { Prevented = true; }

        public void StopPropagation() { Stopped = true; }
    }

    public sealed class jQueryPosition {
        public int Top;
        public int Left;

        public jQueryPosition(int top, int left) { Top = top; Left = left; }
    }

    public static partial class jQuery {
        static readonly HashSet<string> NoBubble = new HashSet<string> { "mouseenter", "mouseleave" };

        public static jQueryObject Current { get; set; }

        public static jQueryObject Document { get { return FromElement(Element.For(Window.Doc)); } }

        public static jQueryObject Select(string selector) {
            return Select(selector, null);
        }

        public static jQueryObject Select(string selector, jQueryObject context) {
            var roots = context == null ? new List<INode> { Window.Doc } : context.Items.Select(e => e.Node).ToList();
            var found = roots.OfType<IParentNode>().SelectMany(r => r.QuerySelectorAll(selector));
            return new jQueryObject(found) { Selector = selector, Context = context?[0] };
        }

        public static jQueryObject FromHtml(string html) {
            var holder = Window.Doc.CreateElement("div");
            holder.InnerHtml = html;
            var nodes = holder.ChildNodes.ToList();
            foreach (var n in nodes) holder.RemoveChild(n);
            return new jQueryObject(nodes);
        }

        public static jQueryObject FromElement(Element element) {
            return new jQueryObject(new[] { element.Node });
        }

        public static jQueryObject FromObject(object o) {
            return o as jQueryObject ?? FromElement((Element)o);
        }

        internal static jQueryObject FromScript(object o, object context) {
            if (o == null) return new jQueryObject(new INode[0]);
            if (o is string s) return s.TrimStart().StartsWith("<") ? FromHtml(s) : Select(s, (jQueryObject)context);
            return FromObject(o);
        }

        public static void OnDocumentReady(Action callback) {
            if (Window.IsReady) callback();
            else Window.ReadyCallbacks.Add(callback);
        }

        /// <summary>Host and stand-ins: dispatches an event at the target, bubbling to the document, as a browser does.</summary>
        public static void Fire(Element target, jQueryEvent e) {
            e.Target = target;
            var path = new List<INode>();
            for (var n = target.Node; n != null; n = n.Parent) path.Add(n);
            bool bubbles = !NoBubble.Contains(e.Type);
            if (!bubbles) {
                foreach (var live in Window.LiveHandlers.ToArray())
                    if (live.Type == e.Type && target.Node is IElement te && te.Matches(live.Selector)
                        && (live.Context == null || live.Context.Node.Contains(te)))
                        Invoke(live, target, e);
                path = path.Take(1).ToList();
            }
            foreach (var node in path) {
                if (bubbles) {
                    var context = Element.For(node);
                    foreach (var live in Window.LiveHandlers.ToArray()) {
                        if (live.Type != e.Type || (live.Context ?? Element.For(Window.Doc)) != context) continue;
                        foreach (var inner in path.TakeWhile(p => p != node).OfType<IElement>())
                            if (inner.Matches(live.Selector) && !e.Stopped) Invoke(live, Element.For(inner), e);
                    }
                }
                foreach (var h in Element.For(node).Handlers.ToArray())
                    if (h.Type == e.Type && !e.Stopped) Invoke(h, Element.For(node), e);
                if (e.Stopped) break;
            }
        }

        static void Invoke(jQueryEvent.Handler h, Element current, jQueryEvent e) {
            e.CurrentTarget = current;
            h.Fn(e);
        }
    }

    public class jQueryObject : jQueryEvent {
        /// <summary>
        /// This list is shorter than jQuery's set of unitless properties, so other numeric values,
        /// such as a column count, get px appended here but not in jQuery.
        /// </summary>
        static readonly HashSet<string> CssNumbers = new HashSet<string> { "z-index", "opacity", "font-weight", "line-height", "zoom", "order" };
        static readonly HashSet<string> Blocks = new HashSet<string> { "div", "p", "ul", "ol", "li", "h1", "h2", "h3", "h4", "table", "form", "body", "html", "pre", "hr" };

        internal readonly List<Element> Items = new List<Element>();
        internal string Selector;
        internal Element Context;

        public jQueryObject() { }

        internal jQueryObject(IEnumerable<INode> nodes) {
            foreach (var n in nodes) {
                var el = Element.For(n);
                if (!Items.Contains(el)) Items.Add(el);
            }
        }

        IEnumerable<IElement> Els { get { return Items.Select(e => e.Node).OfType<IElement>(); } }

        IElement El { get { return Els.FirstOrDefault(); } }

        public int Length { get { return Items.Count; } }

        public Element this[int index] { get { return index < Items.Count ? Items[index] : null; } }

        /// <summary>Script#'s plug-in cast: a T over the same elements.</summary>
        public T Plugin<T>() where T : jQueryObject, new() {
            var t = new T();
            t.Items.AddRange(Items);
            return t;
        }

        /// <summary>Stand-in helper for [Mixin] plug-ins: runs fn with jQuery.Current set to this.</summary>
        public T AsCurrent<T>(Func<T> fn) {
            var old = jQuery.Current;
            jQuery.Current = this;
            try {
                return fn();
            } finally {
                jQuery.Current = old;
            }
        }

        #region Traversal
        public jQueryObject Each(jQueryEachCallback callback) {
            var items = Items.ToArray();
            for (int i = 0; i < items.Length; i++) callback(i, items[i]);
            return this;
        }

        public jQueryObject Each(jQueryIterator callback) {
            var items = Items.ToArray();
            for (int i = 0; i < items.Length && callback(i, items[i]); i++) { }
            return this;
        }

        public bool Is(string selector) {
            return Els.Any(e => e.Matches(selector));
        }

        public jQueryObject Closest(string selector) {
            return new jQueryObject(Els.Select(e => e.Closest(selector)).Where(e => e != null));
        }

        public jQueryObject Children(string selector) {
            return new jQueryObject(Els.SelectMany(e => e.Children).Where(c => selector == null || c.Matches(selector)));
        }

        public jQueryObject Contents() {
            return new jQueryObject(Items.SelectMany(e => e.Node.ChildNodes));
        }

        public jQueryObject Parent() {
            return new jQueryObject(Items.Select(e => e.Node.Parent).Where(p => p is IElement));
        }

        public jQueryObject Siblings(string selector) {
            return new jQueryObject(Els.SelectMany(e => e.ParentElement.Children.Where(c => c != e && c.Matches(selector))));
        }

        public jQueryObject First() {
            return new jQueryObject(Items.Take(1).Select(e => e.Node));
        }

        public jQueryObject OffsetParent() {
            var e = El?.ParentElement;
            while (e != null && e != Window.Doc.Body && jQuery.FromElement(Element.For(e)).GetCSS("position") == "static") e = e.ParentElement;
            return new jQueryObject(new INode[] { e ?? Window.Doc.Body });
        }
        #endregion

        #region Manipulation
        public jQueryObject AddClass(string names) {
            foreach (var e in Els) e.ClassList.Add(Words(names));
            return this;
        }

        public jQueryObject RemoveClass(string names) {
            foreach (var e in Els) e.ClassList.Remove(Words(names));
            return this;
        }

        static string[] Words(string s) {
            return s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public jQueryObject Attribute(string name, string value) {
            foreach (var e in Els) e.SetAttribute(name, value);
            return this;
        }

        public string GetAttribute(string name) {
            return El?.GetAttribute(name);
        }

        public jQueryObject Html(string html) {
            foreach (var e in Els) e.InnerHtml = html;
            return this;
        }

        public string GetHtml() {
            return El?.InnerHtml;
        }

        public jQueryObject Text(string text) {
            foreach (var e in Els) e.TextContent = text;
            return this;
        }

        public string GetText() {
            return string.Concat(Items.Select(e => e.Node.TextContent));
        }

        public jQueryObject Value(string value) {
            foreach (var e in Els) {
                if (e is IHtmlInputElement i) i.Value = value;
                else if (e is IHtmlTextAreaElement t) t.Value = value;
            }
            return this;
        }

        public string GetValue() {
            // Only input and textarea values are read in this stub; jQuery also reads select
            // elements.
            return (El as IHtmlInputElement)?.Value ?? (El as IHtmlTextAreaElement)?.Value;
        }

        public jQueryObject Append(object content) {
            var nodes = (content as jQueryObject ?? jQuery.FromHtml((string)content)).Items.Select(e => e.Node).ToArray();
            // Only the first element receives the content in this stub, unlike jQuery, which
            // appends to every element and clones the content for all but the last.
            El?.Append(nodes);
            return this;
        }

        public jQueryObject AppendTo(jQueryObject target) {
            target.Append(this);
            return this;
        }

        public jQueryObject AppendTo(Element target) {
            return AppendTo(jQuery.FromElement(target));
        }

        /// <summary>
        /// Inserts only before the first target in this stub; jQuery inserts before each target.
        /// </summary>
        public jQueryObject InsertBefore(jQueryObject target) {
            (target.Items.FirstOrDefault()?.Node as IChildNode)?.Before(Items.Select(e => e.Node).ToArray());
            return this;
        }

        /// <summary>
        /// Replaces only the first element in this stub; jQuery replaces each one.
        /// </summary>
        public jQueryObject ReplaceWith(jQueryObject content) {
            (Items.FirstOrDefault()?.Node as IChildNode)?.Replace(content.Items.Select(e => e.Node).ToArray());
            return this;
        }

        public jQueryObject Remove() {
            foreach (var e in Items) (e.Node as IChildNode)?.Remove();
            return this;
        }

        public jQueryObject Detach() {
            // Detach is the same as Remove in this stub; in jQuery, detach keeps the element's
            // data and event handlers while remove discards them.
            return Remove();
        }

        public jQueryObject Empty() {
            foreach (var e in Els) e.InnerHtml = "";
            return this;
        }

        /// <summary>
        /// Both arguments are ignored in this stub, which copies only the nodes; jQuery also copies
        /// data and event handlers when withData is true.
        /// </summary>
        public jQueryObject Clone(bool withData, bool deepWithData) {
            return new jQueryObject(Items.Select(e => e.Node.Clone(true)));
        }

        public jQueryObject Data(string key, object value) {
            foreach (var e in Items) e.Data[key] = value;
            return this;
        }

        public object GetDataValue(string key) {
            return Items.Count > 0 && Items[0].Data.TryGetValue(key, out var v) ? v : null;
        }

        public jQueryObject RemoveData(string key) {
            foreach (var e in Items) e.Data.Remove(key);
            return this;
        }
        #endregion

        #region CSS and geometry
        public jQueryObject CSS(string name, object value) {
            if (value == null) return this;
            var text = value is string s ? s
                : Convert.ToString(value, CultureInfo.InvariantCulture) + (CssNumbers.Contains(name) ? "" : "px");
            foreach (var e in Els) {
                var styles = Styles(e).Where(p => p.Key != name).ToList();
                if (text != "") styles.Add(new KeyValuePair<string, string>(name, text));
                e.SetAttribute("style", string.Join(" ", styles.Select(p => p.Key + ": " + p.Value + ";")));
            }
            return this;
        }

        public jQueryObject CSS(object map) {
            foreach (var p in Dictionary.From(map)) CSS(p.Key, p.Value);
            return this;
        }

        /// <summary>
        /// Reads the inline style, then AngleSharp's computed style, then fixed defaults, unlike
        /// jQuery, which reads the browser's computed style after layout.
        /// </summary>
        public string GetCSS(string name) {
            var e = El;
            if (e == null) return null;
            foreach (var p in Styles(e))
                if (p.Key == name) return p.Value;
            string computed = "";
            try {
                computed = e.ComputeCurrentStyle().GetPropertyValue(name);
            } catch (Exception) { }
            if (!string.IsNullOrEmpty(computed)) return computed;
            switch (name) {
                case "position": return "static";
                case "float": return "none";
                case "display": return Blocks.Contains(e.LocalName) ? "block" : "inline";
                case "z-index": case "top": case "left": case "right": case "bottom": case "width": case "height": return "auto";
            }
            return name.StartsWith("margin") || name.StartsWith("padding") || name.StartsWith("border") ? "0px" : "";
        }

        internal static List<KeyValuePair<string, string>> Styles(IElement e) {
            return (e.GetAttribute("style") ?? "").Split(';')
                .Select(d => d.Split(':', 2))
                .Where(d => d.Length == 2 && d[0].Trim() != "")
                .Select(d => new KeyValuePair<string, string>(d[0].Trim().ToLowerInvariant(), d[1].Trim()))
                .ToList();
        }

        int Px(string name) {
            return Number.ParseInt(GetCSS(name));
        }

        /// <summary>
        /// Width and height are parsed CSS declarations in this stub, not a rendered size as in
        /// jQuery.
        /// </summary>
        public int GetWidth() { return Px("width"); }

        public int GetHeight() { return Px("height"); }

        public int GetOuterWidth() {
            return Px("width") + Px("padding-left") + Px("padding-right") + Px("border-left-width") + Px("border-right-width");
        }

        public int GetOuterHeight() {
            return Px("height") + Px("padding-top") + Px("padding-bottom") + Px("border-top-width") + Px("border-bottom-width");
        }

        /// <summary>
        /// Static elements give 0, 0 and others their top and left declarations in this stub;
        /// jQuery measures the box against its offset parent after layout.
        /// </summary>
        public jQueryPosition Position() {
            return GetCSS("position") == "static" ? new jQueryPosition(0, 0) : new jQueryPosition(Px("top"), Px("left"));
        }

        /// <summary>
        /// Sums CSS values along the offset-parent chain, where jQuery asks the browser for the
        /// element's box on the page.
        /// </summary>
        public jQueryPosition GetOffset() {
            var e = El;
            if (e == null || e == Window.Doc.Body || e == Window.Doc.DocumentElement) return new jQueryPosition(0, 0);
            var parent = OffsetParent();
            var origin = parent.GetOffset();
            var pos = Position();
            bool flow = GetCSS("position") == "static";
            return new jQueryPosition(
                origin.Top + parent.Px("border-top-width") + (flow ? parent.Px("padding-top") : 0) + pos.Top + Px("margin-top"),
                origin.Left + parent.Px("border-left-width") + (flow ? parent.Px("padding-left") : 0) + pos.Left + Px("margin-left"));
        }

        /// <summary>
        /// Clears the inline display and falls back to block only if it still reads none, whereas
        /// jQuery restores the element's earlier or default display value.
        /// </summary>
        public jQueryObject Show() {
            foreach (var e in Items) {
                var el = jQuery.FromElement(e);
                el.CSS("display", "");
                if (el.GetCSS("display") == "none") el.CSS("display", "block");
            }
            return this;
        }

        public jQueryObject Hide() {
            return CSS("display", "none");
        }

        /// <summary>
        /// Shows at once in this stub; jQuery animates the opacity.
        /// </summary>
        public jQueryObject FadeIn() {
            return Show();
        }

        public jQueryObject Focus() {
            (El as IHtmlElement)?.DoFocus();
            return this;
        }
        #endregion

        #region Events
        public jQueryObject Bind(string eventTypes, jQueryEventHandler handler) {
            foreach (var e in Items)
                foreach (var (type, ns) in Types(eventTypes))
                    e.Handlers.Add(new Handler { Type = type, Ns = ns, Fn = handler });
            return this;
        }

        public jQueryObject Unbind(string eventTypes) {
            return Unbind(eventTypes, null);
        }

        public jQueryObject Unbind(string eventTypes, jQueryEventHandler handler) {
            foreach (var e in Items)
                foreach (var (type, ns) in Types(eventTypes))
                    e.Handlers.RemoveAll(h => h.Matches(type, ns) && (handler == null || h.Fn == handler));
            return this;
        }

        public jQueryObject Live(string eventTypes, jQueryEventHandler handler) {
            foreach (var (type, ns) in Types(eventTypes))
                Window.LiveHandlers.Add(new Handler { Type = type, Ns = ns, Fn = handler, Selector = Selector, Context = Context });
            return this;
        }

        public jQueryObject Die(string eventTypes) {
            foreach (var (type, ns) in Types(eventTypes))
                Window.LiveHandlers.RemoveAll(h => h.Matches(type, ns) && h.Selector == Selector && h.Context == Context);
            return this;
        }

        static IEnumerable<(string, string)> Types(string eventTypes) {
            foreach (var t in Words(eventTypes)) {
                var parts = t.Split('.', 2);
                yield return (parts[0], parts.Length > 1 ? parts[1] : "");
            }
        }

        public jQueryObject Click(jQueryEventHandler handler) { return Bind("click", handler); }

        public jQueryObject MouseDown(jQueryEventHandler handler) { return Bind("mousedown", handler); }

        public jQueryObject MouseEnter(jQueryEventHandler handler) { return Bind("mouseenter", handler); }

        public jQueryObject MouseLeave(jQueryEventHandler handler) { return Bind("mouseleave", handler); }

        public jQueryObject Keyup(jQueryEventHandler handler) { return Bind("keyup", handler); }

        public jQueryObject Trigger(string eventType) {
            // Only bound and live handlers run in this stub; jQuery's trigger also calls the
            // element's native method of the same name, such as click, unless the default is
            // prevented.
            foreach (var e in Items.ToArray()) jQuery.Fire(e, new jQueryEvent { Type = eventType });
            return this;
        }
        #endregion
    }
}
