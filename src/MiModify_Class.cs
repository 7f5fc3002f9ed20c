/*
 * Holds the actions that change a minion: stacking order, floating, lifting it out of or
 * flattening it into the page flow, deleting it, and editing its HTML in a modal popup. Most
 * actions act on CurrentCursor rather than their event argument, then turn the cursor off. CkEdit
 * hosts a CKEditor instance. HtmlEdit first sends the HTML to a server tidy step and shows the
 * result in an Ace editor. Both keep the live editor in AceEdit, read it back on OK, then
 * re-collect and save the element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using PnxDollops;
using Support;
using Support.Classes;
using ThemeChain;
using Awaiter;
using Script = System.Script;
using Uri = Support.Uri;

namespace WelteTix
{
    public class MiModify: MiCursor
    {
        private const string ClassCss = @"
div.PnxPop.HtmlEdit {
    width: 780px;
    height: 485px;
    margin: 5px;
    -webkit-box-shadow: 3px 3px 18px rgba(50, 50, 50, 0.85);
    -moz-box-shadow:    3px 3px 18px rgba(50, 50, 50, 0.85);
    box-shadow:         3px 3px 18px rgba(50, 50, 50, 0.85);
	-webkit-border-radius: 0;
	-moz-border-radius: 0;
	border-radius: 0;
    background: none;
    fliter: none;
    background-color: rgba(68,68,68,.88);
}
div.PnxPop.PnxPopHasButtons.HtmlEdit {
    padding: 5px 0 0 5px;
}
div.PnxPop.HtmlEdit div.NsbPopMsg {
    margin: 5px;
}
div.PnxPop.HtmlEdit div.EditDiv {
    display: block;
    width: 720px;
    height: 420px;
    padding: 1px 3px;
    margin: 0;
    font-family: monaco,consolas,'courier new';
    font-size: 9pt;
    text-align: left;
    text-shadow: none;
}
div.PnxPop.HtmlEdit #AceEdit {
    background-color: white;
}
div.PnxPop.HtmlEdit #CkEdit {
    background-color: transparent;
}
        ";

        /// <summary>
        /// Holds the editor instance that the latest CkEdit or HtmlEdit opened. The OK and Cancel
        /// callbacks read it, and since it is a single field, only one popup editor is tracked at a
        /// time.
        /// </summary>
        public object AceEdit;

        /// <summary>
        /// Pixel gap that DoFloatLeft and DoFloatRight put on the side of a floated element facing
        /// the wrapping text.
        /// </summary>
        public int NewFloatMargin = 8;

        /// <summary>
        /// These overloads let callers pass an element. The event-typed versions never read their
        /// argument and act on CurrentCursor instead.
        /// </summary>
        [AlternateSignature]
        protected void MoveToFront (jQueryObject el) { MoveToFront((jQueryEvent)el); }

        [AlternateSignature]
        protected void MoveToBack (jQueryObject el) { MoveToBack((jQueryEvent)el); }

        [AlternateSignature]
        protected void DeleteMinion (jQueryObject el) { DeleteMinion((jQueryEvent)el); }

        public static jQueryObject ConvertToMinion(jQueryObject el) {
            jQueryPosition Off = WpUtil.GetPosition(el);
            el.RemoveClass("NotMinion PnxCursorPlain");
            jQueryObject n = jQuery.FromHtml("<div/>");
            // Only the inner HTML moves to the new div; the old element's own tag, attributes and
            // inline styles are dropped.
            n.AddClass("Minion m-a")
             .Html(el.GetHtml());
            // Empty position and display clear any inline values so the stylesheet decides them,
            // while top and left keep the old spot.
            n.CSS(new Dictionary(
                "position", "",
                "display", "",
                "top", Off.Top,
                "left", Off.Left
            ));
            el.ReplaceWith(n);
            return n;
        }

        public void CkEdit (jQueryObject el) {
            Css.AddStyleOnce(typeof(MiModify).FullName, ClassCss);
            DomElement.WaitOn(
                () => {
                    Pop.OkCancel(
                        po => {
                            po.Classes = "HtmlEdit";
                            po.Msg = "<div id='CkEdit' class='EditDiv'></div>";
                            po.Fade = 0;
                            po.Glass = true;
                            po.NoGlassClose = true;
                            po.Closer = true;
                            po.Draggable = false;
                            po.NoRetKey = true;
                            po.OkFn =
                                e => {
                                    // getData returns the CKEditor content. The instance is
                                    // destroyed before the HTML is written back, then ReCollectIn
                                    // and Save refresh and store the edited minion.
                                    var content = (string)Script.Literal(@"{0}.getData()", AceEdit);
                                    Inform.Debug("content:\n{0}", content);
                                    Script.Literal(@"{0}.destroy(true)", AceEdit);
                                    el.Html(content);
                                    MiManager.ReCollectIn(el);
                                    MiManager.Save(el);
                                };
                            po.CancelFn =
                                e => {
                                    // Cancel only destroys the editor, leaving the element's HTML
                                    // unchanged.
                                    Script.Literal("{0}.destroy(true)", AceEdit);
                                };
                        });
                    // These settings go on the global CKEDITOR.config before appendTo, so they
                    // apply to this editor and stay set for later ones. Enter inserts <br> instead
                    // of paragraphs, and loose text is not wrapped in <p>.
                    Script.Literal("CKEDITOR.config.autoParagraph = false");
                    Script.Literal("CKEDITOR.config.enterMode = CKEDITOR.ENTER_BR");
                    Script.Literal("CKEDITOR.config.forceEnterMode = true");
                    Script.Literal("CKEDITOR.config.height = 250");
                    Script.Literal(@"CKEDITOR.config.toolbarGroups = [
	{ name: 'document', groups: [ 'mode', 'document', 'doctools' ] },
	{ name: 'clipboard', groups: [ 'clipboard', 'undo' ] },
	{ name: 'editing', groups: [ 'find', 'selection', 'spellchecker' ] },
	{ name: 'links' },
	'/',
	{ name: 'forms' },
	{ name: 'insert' },
	'/',
	{ name: 'basicstyles', groups: [ 'basicstyles', 'cleanup' ] },
	{ name: 'paragraph', groups: [ 'list', 'indent', 'blocks', 'align', 'bidi' ] },
	'/',
	{ name: 'styles' },
	{ name: 'colors' },
	{ name: 'tools' }
];");
                    // Builds the editor inside the popup's #CkEdit div, with the element's current
                    // HTML as initial data. The doubled braces produce an empty config object in
                    // the script text.
                    AceEdit = Script.Literal(@"CKEDITOR.appendTo({0}, {{}}, {1})", jQuery.Select("#CkEdit")[0], el.GetHtml());
                },
            () => {
                return Dirt.BackOfficeReady;
            });
        }

        public void HtmlEdit (jQueryObject el) {
            Pop pop = null;
            Css.AddStyleOnce(typeof(MiModify).FullName, ClassCss);
            DomElement.WaitOn(
                () => {
                    Pop.OkCancel(
                        po => {
                            // pop is captured so that TidyClean can close this popup if the server
                            // call fails.
                            pop = po.Pop;
                            po.Classes = "HtmlEdit";
                            po.Msg = "<div id='AceEdit' class='EditDiv'></div>";
                            po.Fade = 0;
                            po.Glass = true;
                            po.NoGlassClose = true;
                            po.Closer = true;
                            po.Draggable = false;
                            po.NoRetKey = true;
                            po.OkFn =
                                e => {
                                    // A null value from the editor becomes "", so Trim never runs
                                    // on null.
                                    var content = 
                                        (string)Script.Literal(@"{0}.getValue()", AceEdit)
                                        ??
                                        "";
                                    el.Html(content.Trim());
                                    MiManager.ReCollectIn(el);
                                    MiManager.Save(el);
                                };
                        });
                    // The Ace editor is not created here. TidyClean creates it only after the
                    // server returns cleaned HTML, so AceEdit is set asynchronously.
                    TidyClean("AceEdit", el.GetHtml(), pop);
                },
            () => {
                return Dirt.BackOfficeReady;
            });
        }

        public void TidyClean (string id, string html, Pop pop) {
            Dirt.FrontUrl = "/";
            // ao is declared before it is assigned so that the Success callback can call ao.Error
            // when the result is false.
            jQueryAjaxOptions ao = null;
            ao = new jQueryAjaxOptions {
                    Url      = Uri.Join(Dirt.NsbPluginUrl, "App/file.tidy.php"),
                    DataType = "json",
                    Type     = "POST",
                    Data     = FileBlobBase.PhpData(new Dictionary("content", html)),
                    Success  =
                        (data, textStatus, request) => {
                            var cv = (WpPostResult)data;
                            if (cv.result) {
                                // ace.edit binds to the div by its id. setValue gets the trimmed
                                // content with one trailing newline, and clearSelection drops the
                                // select-all that setValue leaves.
                                AceEdit = Script.Literal(@"ace.edit({0})", id);
                                Script.Literal(@"
                                {0}.setTheme('ace/theme/dreamweaver');
                                {0}.getSession().setMode('ace/mode/html');
                                {0}.setValue({1});
                                {0}.getSession().setUseWrapMode(false);
                                {0}.clearSelection();
                                //{0}.setWrapBehavioursEnabled(true);
                                ",
                                AceEdit,
                                cv.content.Trim() + "\n");
                            } else ao.Error(null, null, null);
                        },
                    Error    =
                        (request, msg, ex) => {
                            // On failure the user is told the connection failed and the edit popup
                            // is cancelled, leaving the element untouched.
                            new Await()
                            .AddDx(
                                cd => {
                                    pop.Cancel();
                                })
                            .AddAw(Pop.OkAw, "connection to server failed - try again")
                            .Commit();
                        }
                };
            jQuery.Ajax(ao);
        }

        [AlternateSignature]
        public void FlattenToPage (jQueryObject el) { FlattenToPage((jQueryEvent)el); }

        #region Modify Functions
        protected void MoveToFront (jQueryEvent e) {
            jQueryObject jCursor = CurrentCursor;
            // Appending an element to its own parent moves it to the last child, so it paints
            // above earlier siblings that share its z-index.
            jCursor.Parent().Append(jCursor);
            CursorOff(jCursor);
        }

        protected void MoveToBack (jQueryEvent e) {
            jQueryObject jCursor    = CurrentCursor;
            // Siblings excludes the element itself. The element is placed just before the first
            // other minion, so non-minion content ahead of that minion stays earlier in the DOM.
            jQueryObject jFirstDoll = jCursor.Siblings(DotMinionClass).First();
            if (jFirstDoll[0] != jCursor[0]) jCursor.InsertBefore(jFirstDoll);
            CursorOff(jCursor);
        }

        protected void DeleteMinion (jQueryEvent e) {
            // The delete waits for the confirm dialog. RequireResultAw with true ties the removal
            // to the OK answer, and the layout is saved after the element is removed.
            new Await()
                .AddAw(Pop.OkCancelAw, "delete for sure?")
                .AddAw(Await.RequireResultAw, true)
                .AddDx(
                    completedAw => {
                        jQueryObject jCursor = CurrentCursor;
                        CursorOff(jCursor);
                        jCursor.Remove();
                        SaveMinionsAw(Await.AsyncAw);
                    })
                .Commit();
        }

        public void LiftFromPage (jQueryEvent e) {
            jQueryObject jCursor = CurrentCursor;
            CursorOff();
            // Converts document offsets into offsets within the offset parent so the element stays
            // in place once it becomes absolute. For example, an element at 300,120 inside a
            // parent at 100,100 gets left 200, top 20.
            jQueryPosition cp = jCursor.OffsetParent().GetOffset();
            jQueryPosition dp = jCursor.GetOffset();
            jCursor.CSS(new Dictionary(
                        "top", dp.Top - cp.Top,
                        "left", dp.Left - cp.Left,
                        "position", "absolute",
                        "z-index", LiftedZIndex,
                        "float", ""
                      ));
            MakeDraggableMinion(jCursor).CursorOn(jCursor);
        }

        public void FlattenToPage (jQueryEvent e) {
            jQueryObject jCursor = CurrentCursor;
            CursorOff();
            // Returns the element to normal flow with no offset or z-index, the reverse of
            // LiftFromPage.
            jCursor.CSS(new Dictionary(
                "top", 0,
                "left", 0,
                "position", "relative",
                "z-index", "",
                "float", ""
            ));
            MakeDraggableMinion(jCursor).CursorOn(jCursor);
        }

        public void DoFloatLeft (jQueryEvent e) {
            jQueryObject jCursor = CurrentCursor;
            // The margin goes on the right, the side facing the text that wraps around a left
            // float; with NewFloatMargin at 8 that gap is 8px.
            jCursor.CSS(new Dictionary(
                        "float", "left",
                        "margin-left", "",
                        "margin-right", NewFloatMargin
                    ));
            CursorOff();
        }

        public void DoFloatRight (jQueryEvent e) {
            jQueryObject jCursor = CurrentCursor;
            // Mirror of DoFloatLeft: the margin goes on the left, facing the wrapping text.
            jCursor.CSS(new Dictionary(
                        "float", "right",
                        "margin-left", NewFloatMargin,
                        "margin-right", ""
                    ));
            CursorOff();
        }

        public void DoUnFloat (jQueryEvent e) {
            jQueryObject jCursor = CurrentCursor;
            jCursor.CSS(new Dictionary(
                        "float", "",
                        "margin-left", "",
                        "margin-right", ""
                    ));
            jCursor.RemoveClass("alignleft alignright");
            CursorOff();
        }
        #endregion

        public void HtmlEditEv (jQueryEvent e) {
            DomElement.CancelEvent(e);
            // Edits the element under the cursor rather than the event target, unlike
            // EditMinionEv, which looks up the closest minion.
            HtmlEdit(CurrentCursor);
        }
    }
}
