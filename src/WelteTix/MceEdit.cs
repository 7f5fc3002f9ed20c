/*
 * Hosts a TinyMCE editor over a page element for in-place rich-text editing. EditRichText checks
 * that TinyMCE is loaded, filters the element and covers the page with a glass layer. It then
 * creates a textarea with a fresh id, fills it with the element's HTML and turns it into an editor
 * centred in the window. RichEditDone, passed as the glass handler, copies the editor's trimmed
 * content back, tears down the editor and textarea, runs the post-edit filter and saves. The
 * static _instance field lets the global URL callback reach the most recently constructed editor.
 */
using System;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;
using Support;
using Support.Classes;
using Awaiter;
using Uri = Support.Uri;

namespace WelteTix {
    public class MiMceEdit : MiEditor {
        private const string ClassCss = @"
textarea.MyTinyMce {
    position: absolute;
}
        ";

        /// <summary>
        /// Set by each constructor, and StaticUrlFilter routes through it, so with several
        /// instances only the last one built handles URL conversion.
        /// </summary>
        private static MiMceEdit _instance;

        private jQueryObject _editEl;

        private string _id;

        private jQueryObject _textarea;

        protected MiMceEdit() {
            _instance = this;
        }

        /// <summary>
        /// Reconfigures TinyMCE for textareas whose class matches className. The link list URL is
        /// WpPost.php on this host, with a Data parameter carrying the JSON {"getPageList":true}.
        /// </summary>
        private void TinyMceInit(string className, int width, int height) {
            var link_list_url = Uri.Join(Uri.Host, Dirt.AppUrl, "WpPost.php");
            link_list_url = Uri.AddPair(link_list_url, "Data", Json.Stringify(new { getPageList = true }));

            // Formats the callback's script expression inside quotes, so urlconverter_callback
            // receives a function name string rather than a function; PreserveName on
            // StaticUrlFilter keeps that name unchanged.
            var ufilt = (string)Script.Literal("'{0}'", (Func<string, string, bool, string>)StaticUrlFilter);
            // Doubled braces stand for literal braces; {0} to {4} take link_list_url, width,
            // height, className and ufilt in that order.
            Script.Literal(
                    @"tinyMCE.init({{
            mode : 'textareas',
            theme : 'advanced',
            width : {1},
            height : {2},
            editor_selector : {3},
            plugins: 'media',
            document_base_url : '/',
            forced_root_block : false,
            urlconverter_callback : {4},
            external_link_list_url : {0},
            theme_advanced_buttons1 : 'newdocument,|,bold,italic,underline,|,justifyleft,justifycenter,justifyright,fontselect,fontsizeselect,formatselect,removeformat,charmap',
            theme_advanced_buttons2 : 'cut,copy,paste,|,bullist,numlist,|,outdent,indent,|,undo,redo,|,link,unlink,|,image,media,|,code,preview,|,forecolor,backcolor,|,sub,sup,',
            theme_advanced_toolbar_location : 'top',
            theme_advanced_toolbar_align : 'left',
            theme_advanced_statusbar_location : 'bottom',
            theme_advanced_font_sizes : '7pt,8pt,9pt,10pt,11pt,12pt,13pt,14pt,15pt,16pt,17pt,18pt,19pt,20pt,21pt,22pt,23pt,24pt,25pt,26pt,27pt,28pt,29pt,30pt,31pt,32pt,38pt,44pt,48pt,56pt,68pt,72pt',
            theme_advanced_fonts : 'Arial=arial,helvetica,sans-serif;Arial Black=arial black,avant garde;Arial Narrow=arial narrow,sans-serif;Comic Sans MS=comic sans ms,sans-serif;Courier New=courier new,courier;Georgia=georgia,palatino;Impact=impact,chicago;Tahoma=tahoma,arial,helvetica,sans-serif;Times New Roman=times new roman,times;Verdana=verdana,geneva;',
            theme_advanced_resizing : true
            }})",
                    link_list_url, width, height, className, ufilt);
        }

        /// <summary>
        /// Global entry point for TinyMCE's URL conversion, which has no instance to call; it
        /// delegates to the virtual UrlFilter so subclasses can override it.
        /// </summary>
        [PreserveName, PreserveCase]
        public static string StaticUrlFilter(string url, string node, bool onSave) {
            return _instance.UrlFilter(url, node, onSave);
        }

        public virtual string UrlFilter(string url, string node, bool onSave) {
            var x = url;
            if (!((RegularExpression)Script.Literal(@"/^https?:\/\/|^\/|^#/i", new object[0])).Test(url)) {
                if (((RegularExpression)Script.Literal(@"/^\.\.\//", new object[0])).Test(url)) url = url.Substr(2);
                else url = "/" + url;
            }
            Inform.Debug("TinyMCEEdit.UrlFilter({0} => {1}, {2}, {3})", x, url, node, onSave);
            return url;
        }

        /// <summary>
        /// Starts an edit session on el, which is kept in _editEl so RichEditDone can write the
        /// result back.
        /// </summary>
        protected override void EditRichText(jQueryObject el) {
            _editEl = el;
            Css.AddStyleOnce(typeof(MiMceEdit).FullName, ClassCss);

            // Both the tinyMCE object and its execCommand must exist before anything is changed;
            // otherwise the call throws without touching the page.
            if ((bool)Script.Literal(@"typeof( tinyMCE ) != 'object'", new object[0]) ||
                (bool)Script.Literal(@"typeof( tinyMCE.execCommand ) != 'function'", new object[0])) {
                throw new Exception("tinyMCE not loaded");
            }

            PreEditFilter(el);
            CursorDie();

            // The dark glass overlay blocks the page and hands its event to RichEditDone, which
            // ends the session.
            Cluster.Glass(RichEditDone)
                   .CSS(new { background = "#000", opacity = "0.45", });

            // A fresh id ties the textarea, the editor instance and its _tbl container together;
            // RichEditDone looks the editor up by it.
            _id = Formulas.NewId;
            TinyMceInit("MyTinyMce", 300, 300);

            // The MyTinyMce class matches the editor_selector just configured, and the textarea
            // starts with el's current HTML.
            _textarea = jQuery.FromHtml("<textarea class='MyTinyMce AboveGlass'/>")
                              .AppendTo(Document.Body)
                              .AddClass(_id)
                              .Attribute("id", _id)
                              .Value(el.GetHtml());
            // Converts the textarea into an editor instance, after init has set the options.
            Script.Literal(@"tinyMCE.execCommand('mceAddControl', false, {0})", new object[] { _id, });

            // Lifts the editor container above the glass and centres it in the window, offset 50
            // pixels upward.
            Action<jQueryObject> show = sel =>
                                        sel.AddClass("AboveGlass")
                                           .CSS(new { position = "absolute", })
                                           .Plugin<Jewl>()
                                           .Position(
                                               new {
                                                       my = "center",
                                                       at = "center",
                                                       of = Window.Self,
                                                       offset = "0 -50",
                                                   });
            // The container with id _id + "_tbl" appears only after mceAddControl, so positioning
            // waits for it, with a limit of 2000.
            DomElement.WaitOn(show, "#{0}_tbl".Fmt(_id), 2000);
        }

        /// <summary>
        /// Content is read before the editor is removed, and the editor is removed before its
        /// textarea.
        /// </summary>
        private void RichEditDone(jQueryEvent e) {
            var tEd = Script.Literal(@"tinyMCE.get({0})", _id);
            var html = ((string)Script.Literal(@"{0}.getContent()", tEd)).Trim();
            _editEl.Html(html ?? "");
            Script.Literal(@"{0}.remove()", tEd);
            _textarea.Remove();
            PostEditFilter(_editEl);
            CursorLive();

            // Persists the edited element through the save step, started with Await.AsyncAw.
            SaveMinionsAw(Await.AsyncAw);
        }
    }
}
