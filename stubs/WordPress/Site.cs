// Stand-in for WordPress: an HTTP server on 127.0.0.1 that serves the sample posts' pages in the theme's
// markup, WpPost.php (a post's content, get and put, kept in memory) and the plug-in's App/file.tidy.php.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Html;
using AngleSharp.Html.Parser;

namespace WordPress {
    public sealed class Site : IDisposable {
        const string PluginPath = "/wp-content/plugins/weltetix/";

        readonly HttpListener _listener = new HttpListener();
        readonly Dictionary<string, string> _posts = new Dictionary<string, string>();
        readonly TextWriter _out;

        public string Url { get; }

        /// <summary>Serves the posts of the folder (N.html is post N) on 127.0.0.1:port; port 0 picks a free one.</summary>
        public Site(string postsFolder, int port, TextWriter output) {
            foreach (var file in Directory.GetFiles(postsFolder, "*.html"))
                _posts[Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file);
            _out = output;
            if (port == 0) {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose() {
            _listener.Close();
        }

        void OnRequest(IAsyncResult ar) {
            HttpListenerContext context;
            try {
                context = _listener.EndGetContext(ar);
                _listener.BeginGetContext(OnRequest, null);
            } catch (Exception) {
                return;
            }
            var (status, type, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        (int, string, string) Answer(HttpListenerRequest request) {
            var path = request.Url.AbsolutePath;
            var data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Form(request).GetValueOrDefault("Data") ?? "{}");
            lock (_posts) {
                if (path == "/" && _posts.ContainsKey(request.QueryString["page_id"] ?? ""))
                    return (200, "text/html", Page(request.QueryString["page_id"], request.QueryString["visitor"] != null));
                if (path == PluginPath + "WpPost.php") return (200, "application/json", WpPost(data));
                if (path == PluginPath + "App/file.tidy.php") return (200, "application/json", Tidy(data["content"].GetString()));
            }
            return (404, "text/plain", "not found");
        }

        static Dictionary<string, string> Form(HttpListenerRequest request) {
            var body = new StreamReader(request.InputStream).ReadToEnd();
            return body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : ""));
        }

        /// <summary>
        /// The admin bar is left out only when the visitor query parameter is present, not by login
        /// as in WordPress.
        /// </summary>
        string Page(string id, bool visitor) {
            return "<!DOCTYPE html>\n<html><head><title>WelteTix sample</title></head>\n"
                + "<body class=\"page page-id-" + id + "\">\n"
                + (visitor ? "" : "<div id=\"wpadminbar\">Howdy, editor</div>\n")
                + "<div id=\"content\"><div class=\"entry\">\n<h2 class=\"entry-title\">Post " + id + "</h2>\n"
                + Render(_posts[id])
                + "<p><a class=\"post-edit-link\" href=\"/wp-admin/post.php?post=" + id + "&amp;action=edit\">Edit</a></p>\n"
                + "</div></div>\n<script>WelteTix.WpContentManager.Minions();</script>\n</body></html>\n";
        }

        /// <summary>The post as WordPress shows it: each gallery shortcode replaced by its HTML; unknown ones stay text.</summary>
        static string Render(string content) {
            // Only the exact form [gallery id="N"] is matched, whereas WordPress also accepts
            // other attributes and spacing. A gallery shortcode written any other way stays as
            // text.
            return Regex.Replace(content, @"\[gallery id=""(\d+)""\]", "<div id=\"gallery-$1\" class=\"gallery\"><img src=\"/wp-content/uploads/gallery-$1.jpg\"></div>");
        }

        string WpPost(Dictionary<string, JsonElement> data) {
            if (data.TryGetValue("getPage", out var get) && _posts.TryGetValue(get.GetString(), out var content))
                return Result(true, content);
            if (data.TryGetValue("putPage", out var put) && _posts.ContainsKey(put.GetString())) {
                _posts[put.GetString()] = data["content"].GetString();
                _out.WriteLine("WordPress saved page " + put.GetString() + ":\n" + _posts[put.GetString()]);
                return Result(true, null);
            }
            return Result(false, null);
        }

        static string Tidy(string html) {
            var document = new HtmlParser().ParseDocument("<body>" + html);
            var formatter = new PrettyMarkupFormatter();
            return Result(true, string.Concat(document.Body.ChildNodes.Select(n => n.ToHtml(formatter))));
        }

        static string Result(bool result, string content) {
            return JsonSerializer.Serialize(new { result, content });
        }
    }
}
