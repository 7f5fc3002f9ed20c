/*
 * Loads the CKEditor and Ace scripts once the page is ready, adds the cursor-arrow styling, and
 * sets up cursor, keyboard and right-click behaviour on the minion container in ConfigMinions. It
 * also turns elements marked AbsoMinion into absolutely positioned minions and saves if any were
 * converted. Edit requests are routed by tag name either to the rich-text hook or to the CKEditor
 * popup inherited from MiModify.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Script = System.Script;

using System.Html;

using jQueryApi;

using Support;
using Support.Classes;
using PnxDollops;
using ThemeChain;
using Awaiter;
using Uri = Support.Uri;

namespace WelteTix
{
    public class MiEditor: MiKeys
    {
        /// <summary>
        /// Styles the arrow spans that CursorExtra adds to the cursor frame: they sit 12px above
        /// it, pinned to its left or right edge.
        /// </summary>
        private const string MiEditorCss = @"
div.PnxCursorA span.Xtra {
    position: absolute;
    display: inline-block;
    top: -12px;
    color: blue;
    cursor: default;
}
div.PnxCursorA span.Xtra.XLeft {
    left: 5px;
}
div.PnxCursorA span.Xtra.XRight {
    right: 5px;
}
";
        /// <summary>
        /// Read by EditMinion: true sends non-image minions to EditRichText, and false (the
        /// default) sends them to the CKEditor popup through EditText.
        /// </summary>
        public bool ForceRichText = false;

        private static readonly Dictionary NewAbsoMinionCss = new Dictionary("position", "absolute");

        /// <summary>
        /// Runs once for the type. CKEDITOR_BASEPATH is set before the ckeditor.js tag is appended,
        /// because CKEditor reads that global when its script loads to find its own files.
        /// </summary>
        static MiEditor () {
            Dirt.FrontUrl = "/";
            jQuery.OnDocumentReady(() => {
                Inform.Debug("MiEditor() url={0}",Uri.Join(Dirt.NsbPluginUrl, "ckeditor/ckeditor.js"));
                Script.Literal("window.CKEDITOR_BASEPATH = {0}", Uri.Join(Uri.Host, Dirt.NsbPluginUrl, "ckeditor/"));
                jQuery.Select("head")
                    .Append(@"<script type='text/javascript' src='https://d1n0x3qji82z53.cloudfront.net/src-min-noconflict/ace.js'></script>")
                    .Append(string.Format(@"<script type='text/javascript' src='{0}'></script>", Uri.Join(Dirt.NsbPluginUrl, "ckeditor/ckeditor.js")));
            });
        }

        protected MiEditor () {
            ThemeBase.AppUri = Dirt.AppUrl;
            Css.AddStyleOnce(typeof(MiEditor).FullName, MiEditorCss);
        }

        /// <summary>
        /// Order matters: ConfigEditorProperties runs before the menu is built, and
        /// AddRightClickMenu copies ContextMenuItems into CtxMenuItems, which WriteMenu later
        /// iterates.
        /// </summary>
        protected override void ConfigMinions () {
            base.ConfigMinions();
            ConfigEditorProperties();
            AddCursor();
            AddKeyboardKeys();
            AddRightClickMenu();
        }

        protected virtual void ConfigEditorProperties () { }

        protected virtual void EditMinion (jQueryObject el, string tag) {
            switch (tag) {
                case "img":
                    return;
            }
            if (ForceRichText) EditRichText(el);
            else EditText(el);
        }

        protected override void ConvertNewMinions () {
            int converted  = 0;
            jQuery.Select(".AbsoMinion", Element).Each(
                (i, domEl) => {
                    jQueryObject m = jQuery.FromElement(domEl);
                    // Position is read before the class and CSS changes, so the element is pinned
                    // where it already renders. For example, a block laid out at top 40, left 120
                    // gets those values inline, plus its current width and height.
                    jQueryPosition off = m.Position();
                    m.RemoveClass("AbsoMinion")
                     .AddClass(MinionClass)
                     .CSS(NewAbsoMinionCss)
                     .CSS(new Dictionary(
                         "top",    off.Top,
                         "left",   off.Left,
                         "width",  m.GetWidth(),
                         "height", m.GetHeight()));
                    converted++;
                });
            // Saves only when at least one element was converted, so a page with no AbsoMinion
            // markup writes nothing.
            if (converted > 0) SaveMinionsAw(Await.AsyncAw);
        }

        public virtual MiEditor Show () {
            DomElement.Defer(() => Element.Show());
            return this;
        }

        public virtual MiEditor Hide () {
            DomElement.Defer(() => Element.Hide());
            return this;
        }

        protected virtual void PostEditFilter (jQueryObject el) { }

        protected virtual void PreEditFilter (jQueryObject el) { }

        protected virtual void EditRichText (jQueryObject el) {
            Pop.Ok("No richtext editor loaded.");
        }

        public void EditMinionEv (jQueryEvent e) {
            DomElement.CancelEvent(e);
            jQueryObject m = ClosestMinion(e);
            // DOM tag names come back upper-case for HTML, so they are lower-cased to match the
            // "img" case in EditMinion, which opens no editor.
            EditMinion(m, m[0].TagName.ToLowerCase());
        }

        /// <summary>
        /// An arrow appears only while PropMap allows floating in that direction; otherwise any
        /// existing arrow with that id is removed. Clicking an arrow runs DoFloatLeft or
        /// DoFloatRight on the current cursor.
        /// </summary>
        protected override void CursorExtra (jQueryObject el) {
            Dictionary<string,bool> map = PropMap(el);
            if (map["floatable-left"])
                jQuery.FromHtml("<span id='CX1' class='Xtra XLeft'>&lt;</span>")
                      .AppendTo(CursorFrame).Click(DoFloatLeft);
            else jQuery.Select("#CX1", CursorFrame).Remove();
            if (map["floatable-right"])
                jQuery.FromHtml("<span id='CX2' class='Xtra XRight'>&gt;</span>")
                      .AppendTo(CursorFrame).Click(DoFloatRight);
            else jQuery.Select("#CX2", CursorFrame).Remove();
        }

        protected void EditText (jQueryObject el) {
            CkEdit(el);
        }
    }
}
