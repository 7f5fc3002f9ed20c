// Stand-in for the browser, and the start: opens a page of the WordPress stand-in (started here unless
// --site names one), runs its scripts in the page's Jint engine with the editor stand-ins as page globals,
// then reads user actions from standard input, one a line, and prints what the page shows and says.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Html;
using jQueryApi;
using Jint.Runtime.Interop;
using WelteTix;
using WordPress;

namespace Browser {
    public static class Program {
        const int Bound = 3000;
        static readonly HttpClient Http = new HttpClient();
        static readonly List<Element> Hovered = new List<Element>();
        static Dictionary<Element, string> _shown = new Dictionary<Element, string>();
        static string _site;
        static string _pageId = "2";

        public static int Main(string[] args) {
            bool visitor = false;
            int port = 0;
            for (int i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    case "--visitor": visitor = true; break;
                    case "--site": _site = args[++i].TrimEnd('/'); break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--storage":
                        var kv = args[++i].Split('=', 2);
                        Window.LocalStorage.SetItem(kv[0], kv[1]);
                        break;
                    default: _pageId = args[i]; break;
                }
            }
            using var site = _site == null ? new Site(Path.Combine(AppContext.BaseDirectory, "posts"), port, Console.Out) : null;
            _site ??= site.Url;
            var url = _site + "/?page_id=" + _pageId + (visitor ? "&visitor=1" : "");
            Window.Open(Http.GetStringAsync(url).Result, url, typeof(WpContentManager).Assembly);
            Window.Engine.Execute("var WelteTix = importNamespace('WelteTix');");
            Window.Engine.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "editors.js")));
            Run(() => {
                jQuery.Select("script").Each((i, script) => {
                    var el = jQuery.FromElement(script);
                    if (el.GetAttribute("src") == null) Window.Engine.Execute(el.GetText());
                });
                Window.Ready();
            });
            Console.WriteLine("opened " + url);
            Report();
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line.Trim() == "") continue;
                Console.WriteLine("> " + line);
                Run(() => Act(line.Trim()));
                Report();
            }
            return 0;
        }

        static void Run(Action action) {
            try {
                action();
            } catch (Exception ex) {
                Console.WriteLine("error: " + ex.GetBaseException().Message);
            }
            Window.RunTimers(Bound);
        }

        static void Act(string line) {
            var words = line.Split(' ', 2);
            var rest = words.Length > 1 ? words[1] : "";
            var (selector, more) = SplitSelector(rest);
            var args = more.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0]) {
                case "hover": Each(selector, el => MoveTo(el)); break;
                case "leave": Each(selector, Leave); break;
                case "click":
                case "dblclick":
                case "mousedown":
                    Each(selector, el => Fire(el, words[0], MoveTo(el)));
                    break;
                case "rightclick":
                    Each(selector, el => {
                        var e = MoveTo(el);
                        e.ShiftKey = args.Contains("shift");
                        e.AltKey = args.Contains("alt");
                        e.CtrlKey = args.Contains("ctrl");
                        Fire(el, "contextmenu", e);
                    });
                    break;
                case "key":
                    // Only keydown and keyup are sent, with no keypress or text input as a browser
                    // sends for a character key.
                    var code = int.TryParse(selector, out int n) ? n : char.ToUpperInvariant(selector[0]);
                    Each(more == "" ? "#content div.entry" : more, el => {
                        Fire(el, "keydown", new jQueryEvent { Which = code });
                        Fire(el, "keyup", new jQueryEvent { Which = code });
                    });
                    break;
                // Sets the value directly, without the key, input or change events that real
                // typing in a browser fires.
                case "type": Each(selector, el => jQuery.FromElement(el).Value(more)); break;
                case "drag": Each(selector, el => Drag(el, int.Parse(args[0]), int.Parse(args[1]), args.Contains("esc"))); break;
                case "js":
                    var value = Window.Engine.Evaluate(rest);
                    Console.WriteLine("= " + (value is ObjectWrapper w ? w.Target : value));
                    break;
                case "wait": Window.RunTimers(int.Parse(rest)); break;
                case "dump": Each(rest == "" ? "#content div.entry" : rest, el => Console.WriteLine(el)); break;
                case "page": Console.WriteLine(Page()); break;
                default: Console.WriteLine("unknown action: " + words[0]); break;
            }
        }

        /// <summary>A selector, or an element's exact text in double quotes, then the rest of the line.</summary>
        static (string, string) SplitSelector(string rest) {
            int end = rest.StartsWith("\"") ? rest.IndexOf('"', 1) + 1 : rest.IndexOf(' ');
            if (end <= 0) return (rest, "");
            return (rest.Substring(0, end), rest.Substring(end).Trim());
        }

        static void Each(string selector, Action<Element> action) {
            jQueryObject found;
            if (selector.StartsWith("\"")) {
                var text = selector.Trim('"');
                found = jQuery.Select("*");
                Element last = null;
                found.Each((i, el) => { if (jQuery.FromElement(el).GetText().Trim() == text) last = el; });
                found = last == null ? jQuery.Select("#none") : jQuery.FromElement(last);
            } else {
                found = jQuery.Select(selector);
            }
            if (found.Length == 0) Console.WriteLine("no element matches " + selector);
            else action(found[0]);
        }

        static jQueryEvent Centre(Element el) {
            var it = jQuery.FromElement(el);
            var offset = it.GetOffset();
            return new jQueryEvent { PageX = offset.Left + it.GetOuterWidth() / 2, PageY = offset.Top + it.GetOuterHeight() / 2, Which = 1 };
        }

        /// <summary>Moves the pointer onto el, with the mouseleave and mouseenter a browser sends.</summary>
        static jQueryEvent MoveTo(Element el) {
            var at = Centre(el);
            var chain = new List<Element>();
            for (var it = jQuery.FromElement(el); it.Length > 0; it = it.Parent()) chain.Add(it[0]);
            foreach (var left in Hovered.Where(h => !chain.Contains(h)).ToList()) Fire(left, "mouseleave", Copy(at));
            foreach (var entered in chain.Where(c => !Hovered.Contains(c)).Reverse().ToList()) Fire(entered, "mouseenter", Copy(at));
            Hovered.Clear();
            Hovered.AddRange(chain);
            return at;
        }

        static void Leave(Element el) {
            var offset = jQuery.FromElement(el).GetOffset();
            var at = new jQueryEvent { PageX = offset.Left - 30, PageY = offset.Top - 30, Which = 1 };
            int i = Hovered.IndexOf(el);
            foreach (var left in Hovered.Take(i + 1).ToList()) Fire(left, "mouseleave", Copy(at));
            Hovered.RemoveRange(0, i + 1);
        }

        static void Drag(Element el, int dx, int dy, bool escape) {
            var at = MoveTo(el);
            Fire(el, "mousedown", Copy(at));
            // A browser sends a mousemove for each movement of the pointer. This sends only two,
            // one halfway and one at the full offset, before the mouseup.
            for (int step = 1; step <= 2; step++) {
                var move = Copy(at);
                move.PageX += dx * step / 2;
                move.PageY += dy * step / 2;
                Fire(el, "mousemove", move);
            }
            if (escape) Fire(el, "keydown", new jQueryEvent { Which = 27 });
            var up = Copy(at);
            up.PageX += dx;
            up.PageY += dy;
            Fire(el, "mouseup", up);
        }

        static jQueryEvent Copy(jQueryEvent e) {
            return new jQueryEvent { PageX = e.PageX, PageY = e.PageY, Which = e.Which };
        }

        static void Fire(Element el, string type, jQueryEvent e) {
            e.Type = type;
            jQuery.Fire(el, e);
        }

        static string Page() {
            var data = new FormUrlEncodedContent(new Dictionary<string, string> { { "Data", "{\"getPage\":\"" + _pageId + "\"}" } });
            var json = Http.PostAsync(_site + "/wp-content/plugins/weltetix/WpPost.php", data).Result.Content.ReadAsStringAsync().Result;
            return System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("content").GetString();
        }

        /// <summary>Prints what came up, changed or went away: the cursor, and what was added over the page.</summary>
        static void Report() {
            var now = new Dictionary<Element, string>();
            jQuery.Select("body > *, div.BelriniaCursorA").Each((i, el) => {
                var it = jQuery.FromElement(el);
                if (!it.Is("#wpadminbar, #content, script, .ui-resizable-handle")) now[el] = Describe(it);
            });
            foreach (var gone in _shown.Keys.Where(k => !now.ContainsKey(k))) Console.WriteLine("gone " + Name(gone));
            foreach (var shown in now.Where(p => !_shown.TryGetValue(p.Key, out var was) || was != p.Value))
                Console.WriteLine("shows " + Name(shown.Key) + ": " + shown.Value);
            _shown = now;
        }

        static string Name(Element el) {
            var it = jQuery.FromElement(el);
            return el.TagName.ToLowerInvariant() + string.Concat((it.GetAttribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(c => "." + c));
        }

        static string Describe(jQueryObject el) {
            var parts = new List<string>();
            el.Contents().Each((i, child) => {
                var it = jQuery.FromElement(child);
                if (child.NodeType == 3) parts.Add(it.GetText().Trim());
                else if (it.Is("input, textarea")) parts.Add("[" + it.GetValue() + "]");
                else if (child.NodeType == 1) parts.Add(Describe(it));
            });
            return string.Join(" | ", parts.Where(p => p != ""));
        }
    }
}
