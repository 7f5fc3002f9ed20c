/*
 * Gives each editor instance its own minion class names and builds an editing cursor on top of
 * them. MiTrunk derives per-instance unique classes and dotted selectors. MinionIo loads and saves
 * the host element's HTML to local storage; saved HTML passes through an ordered chain of get
 * filters, loaded HTML through set filters, and a remembered copy lets unchanged content skip the
 * write. MiCursor builds an overlay frame with rotate, size and properties buttons, places it
 * beside the hovered element (held in _now), and puts it to sleep during drags, resizes and holds.
 * After a drag or resize stops it schedules a save. AddCursor must run before any cursor handler,
 * because those handlers use the frame and buttons it creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Html;
using Support.Classes;
using jQueryApi;
using Support;
using System.Diagnostics;
using Uri = Support.Uri;

namespace WelteTix
{
    /// <summary>
    /// Minions are typically floating items with text or images.
    /// </summary>
    public class MiTrunk : Grass
    {
        /// <summary>Constant to avoid rounding errors.</summary>
        public const int MinionMinWidth = 10;

        /// <summary>Constant to avoid rounding errors.</summary>
        public const int MinionMinHeight = 10;

        /// <summary>
        /// Seeded with the current time in milliseconds and incremented by each constructor, so
        /// every instance in a page gets a different number.
        /// </summary>
        static int _mid = Date.Now.GetTime();

        /// <summary>
        /// Dotted selector forms of the class names, computed once in the constructor; changing
        /// MinionClass or MinionControl afterwards does not update them.
        /// </summary>
        public string DotMinionClass;
        public string DotMinionControl;
        public string DotMinionUniClass;

        /// <summary>
        /// Per-instance class of the form "Mi-&lt;number&gt;-iM". StripUniClass's pattern matches
        /// this form, and the first get filter removes it from saved copies.
        /// </summary>
        public string MinionUniClass;

        /// <summary>A class to mark each ".edg-draggable-minion div" within the top element.</summary>
        public string MinionClass = "Minion";
        /// <summary>A class to mark uncloned controls ".edg-draggable-minion img" within the top element.</summary>
        public string MinionControl = "MiControl";
        public string MinionFrameClass = "MinionFrame";

        public int LiftedZIndex = 1;

        protected MiTrunk()
        {
            // Field initializers have already run here, so if _mid was 1000 this instance gets
            // "Mi-1001-iM", ".Mi-1001-iM" and ".Minion".
            MinionUniClass = "Mi-" + (++_mid) + "-iM";
            DotMinionClass = "." + MinionClass;
            DotMinionUniClass = "." + MinionUniClass;
            DotMinionControl = "." + MinionControl;
        }

        /// <summary>
        /// Walks up from the event target, the target included, to the nearest element carrying the
        /// minion class; the result is an empty set if there is none.
        /// </summary>
        protected jQueryObject ClosestMinion(jQueryEvent e)
        {
            return jQuery.FromElement(e.Target).Closest(DotMinionClass);
        }

        /// <summary>
        /// Removes every unique class token together with the whitespace before it, e.g. "Minion
        /// Mi-1001-iM x" becomes "Minion x".
        /// </summary>
        public static string StripUniClass(string txt)
        {
            return txt.ReplaceRegex((RegularExpression)Script.Literal("/\\s*Mi-\\d+-iM\\b/g"), "");
        }

        /// <summary>
        /// Selects direct children that either are minions or contain one at any depth; with the
        /// default class the selector reads ".Minion,:has(.Minion)".
        /// </summary>
        protected jQueryObject TopMinions(jQueryObject el)
        {
            return el.Children(string.Format("{0},:has({0})", DotMinionClass));
        }

        public void SortToEnd(jQueryObject el)
        {
            // Appending children that are already attached moves them, so the minion-bearing
            // children end up after all other children, keeping their relative order.
            TopMinions(el).AppendTo(el);
        }
    }

    /// <summary>
    /// Uses storge to load and save minions.
    /// </summary>
    public class MinionIo : MiTrunk
    {
        /// <summary>
        /// Filters run in list order; each receives the previous filter's result and must return
        /// the object to pass on.
        /// </summary>
        protected readonly List<Func<jQueryObject, jQueryObject>> HtmlGetFilters = new List<Func<jQueryObject, jQueryObject>>();
        protected readonly List<Func<jQueryObject, jQueryObject>> HtmlSetFilters = new List<Func<jQueryObject, jQueryObject>>();

        /// <summary>Primary Key for saved area, this allows multiple page functionality.</summary>
        protected string PageRowKey = "Page";

        string _lastSaved;
        bool _noSave;

        protected MinionIo()
        {
            // Registered in the base constructor, so it runs before filters that derived classes
            // add later, such as CursorSaveFilter. It strips this instance's unique class, empties
            // .SaveEmpty elements and hides .SaveHidden ones in the copy being saved.
            HtmlGetFilters.Add(el =>
            {
                jQuery.Select(DotMinionUniClass, el).RemoveClass(MinionUniClass);
                jQuery.Select(".SaveEmpty", el).Html("");
                jQuery.Select(".SaveHidden", el).CSS("display", "none");
                return el;
            });
        }

        protected bool NoSave
        {
            get { return _noSave; }
            set { _noSave = value; }
        }

        /// <summary>
        /// Last Loaded or null if no change. Allows virtual call to complete first.
        /// </summary>
        protected string LastLoadedHtml
        {
            // Reading has a side effect. It compares the current MiHtml with the remembered value,
            // remembers and returns it when they differ, and returns null otherwise, so a second
            // read right after a change gives null.
            get { string now = MiHtml; if (_lastSaved != now) { _lastSaved = now; return now; } return null; }
            set { _lastSaved = value; }
        }

        /// <summary>HTML content of element, including minions.</summary>
        protected virtual string MiHtml
        {
            get
            {
                Debug.Assert(Element != null, "Minions Element not null");
                // Filters run on a clone, so removing classes and cursor markup for saving leaves
                // the live element untouched.
                jQueryObject copy = Element.Clone(false, true);
                copy = DoHtmlGetFilters(copy);
                return copy.GetHtml();
            }
            set
            {
                // Order matters. Set filters run on the fresh content, then minions are configured
                // and converted, and only after AfterMinionLoad is the filtered HTML recorded as
                // the baseline, so the next LastLoadedHtml read returns null unless something
                // changed.
                Element.Html(value);
                // Element is replaced by whatever the set-filter chain returns.
                Element = DoHtmlSetFilters(Element);

                ConfigMinions();
                ConvertNewMinions();
                AfterMinionLoad();

                LastLoadedHtml = MiHtml;
            }
        }

        /// <summary>Setup drag and cursors.</summary>
        protected virtual void ConfigMinions()
        {
            Debug.Assert(Element != null, "Configuring minions without Element set");
            // The cursor stylesheet and the .NotMinion live handlers are scoped under
            // .MinionFrame, so they act only inside elements given this class.
            Element.AddClass(MinionFrameClass);
        }

        /// <summary>Called after the minions are loaded.</summary>
        protected virtual void AfterMinionLoad()
        {
        }

        /// <summary>
        /// Convert newly loaded elements to minions.
        /// </summary>
        protected virtual void ConvertNewMinions()
        {
        }

        protected virtual void LoadMinionsAw(Awaiter.Await awp)
        {
            Debug.Assert(Element != null, "Loading minions without Element set");
            // The key is "MinionPage." plus PageRowKey, "MinionPage.Page" by default. Assigning
            // through MiHtml runs the set filters and minion setup; awp.Done is signalled
            // synchronously afterwards.
            MiHtml = (string)Storage.GetLocal("MinionPage." + PageRowKey);
            awp.Done();
        }

        /// <summary>
        /// Save last loaded html.
        /// </summary>
        protected virtual void SaveMinionsAw(Awaiter.Await awp)
        {
            Debug.Assert(Element != null, "Loading minions without Element set");
            // LastLoadedHtml is null when the HTML matches the last load or save, so unchanged
            // content is not written; awp.Done is signalled in both cases.
            var html = LastLoadedHtml;
            if (html != null)
                Storage.SetLocal("MinionPage." + PageRowKey, html);
            awp.Done();
        }

        /// <summary>
        /// Chaining execution of Filters.
        /// </summary>
        /// <param name="el"></param>
        /// <returns></returns>
        protected jQueryObject DoHtmlGetFilters(jQueryObject el)
        {
            // Once a cursor is added, a save copy first loses the unique class and .SaveEmpty
            // content, then the cursor markup.
            foreach (Func<jQueryObject, jQueryObject> filter in HtmlGetFilters) { el = filter(el); }
            return el;
        }

        /// <summary>
        /// Chaining execution of Filters.
        /// </summary>
        /// <param name="el"></param>
        /// <returns></returns>
        protected jQueryObject DoHtmlSetFilters(jQueryObject el)
        {
            // When no set filters have been added, the element comes back unchanged.
            foreach (Func<jQueryObject, jQueryObject> filter in HtmlSetFilters) { el = filter(el); }
            return el;
        }

        //
        // Utilities
        //

        /// <summary>
        /// Get largest (explicit) height of a control set. You must subtract the top.
        /// </summary>
        /// <param name="el">Parent element</param>
        /// <returns>Height int</returns>
        public int GetMaxHeight(jQueryObject el)
        {
            // h tracks the lowest bottom edge, in document coordinates, of any descendant.
            int h = 0;
            jQuery.Select("*", el).Each((i, domEl) =>
            {
                jQueryObject elem = jQuery.FromElement(domEl);
                // MinionControl elements, such as the cursor overlay, are skipped so they do not
                // enlarge the result; returning true keeps Each iterating.
                if (elem.Is(DotMinionControl))
                    return true;

                int v = elem.GetOffset().Top + elem.GetOuterHeight();
                h = Math.Max(h, v);
                return true;
            });
            // Converts to a height measured from the parent's content top. For example, a parent
            // with top 100 and padding-top 10px whose deepest bottom is 400 gives 400-100-10 =
            // 290. A parent with no descendants gives zero or less.
            return h - el.GetOffset().Top - (Number.ParseInt(el.GetCSS("padding-top")) + Number.ParseInt(el.GetCSS("border-top")));
        }
    } // MinionIo


    /// <summary>
    /// Cursors for editor.
    /// </summary>
    public class MiCursor : MinionIo
    {
        /// <summary>
        /// Applied inline to the frame's border-color in AddCursor, overriding the color set in the
        /// stylesheet.
        /// </summary>
        public string BorderColor = "rgba(128, 128, 128, .35)";

        /// <summary>
        /// Every rule is scoped to .MinionFrame. BelriniaPlain narrows the inner border and hides
        /// the buttons; BelriniaDragging hides the buttons and makes the border transparent.
        /// </summary>
        const string CursorCss = @"
.MinionFrame .BelriniaCursorPlain {
    position: relative;
    cursor: default;
    /*z-index: 25;*/
}
.MinionFrame .BelriniaCursorMinion {
    cursor: default;
    /*z-index: 26;*/
}

.MinionFrame div.BelriniaCursorA {
    position: absolute;
    /*border: 1px solid rgba(220,220,220,.5);*/
    /*background-color: rgba(240,240,240,.5);*/
    border: 14px solid rgba(128,128,128,.35);
    background-color: transparent;
	-webkit-border-radius: 7px;
	-moz-border-radius: 7px;
	border-radius: 7px;
    /*z-index: 20;*/
}
.MinionFrame div.BelriniaCursorB {
    position: absolute;
    top: 0px;
    left: 0px;
    right: 0px;
    bottom: 0px;
    border: 1px dotted rgba(0,0,0,.75);
    /*background-color: rgba(200,200,200,.5);*/
    background-color: transparent;
}
.MinionFrame div.BelriniaCursorA.BelriniaPlain>div.BelriniaCursorB {
    top: 6px;
    left: 6px;
    right: 6px;
    bottom: 6px;
}
.MinionFrame div.BelriniaCursorA.BelriniaDragging {
    border-color: transparent;
    background-color: transparent;
}
.MinionFrame div.BelriniaCursorA.BelriniaDragging>.BelriniaCursorB {
    background-color: transparent;
}
.MinionFrame div.BelriniaCursorA.BelriniaDragging>.BelriniaBtn {
    display: none;
}
.MinionFrame div.BelriniaCursorA.BelriniaPlain {
    background-color: rgba(255,255,200,.5);
}
.MinionFrame img.BelriniaBtn {
    opacity: .5;
}
.MinionFrame img.BelriniaRotateBtn {
    display: block;
    position: relative;
    width: 12px;
    height: 16px;
    top: -14px;
    margin: 0 auto;
    cursor: default;
    z-index: 29;
}
.MinionFrame div.BelriniaCursorA.BelriniaPlain>img.BelriniaRotateBtn {
    display: none;
}
.MinionFrame img.BelriniaSizeBtn {
    position: absolute;
    width: 13px;
    height: 13px;
    right: -11px;
    bottom: -11px;
    cursor: se-resize;
    z-index: 29;
}
.MinionFrame div.BelriniaCursorA.BelriniaPlain>img.BelriniaSizeBtn {
    display: none;
}
.MinionFrame img.BelriniaPropBtn {
    position: absolute;
    width: 16px;
    height: 16px;
    top: -13px;
    right: -13px;
    cursor: default;
    z-index: 29;
}
.MinionFrame div.BelriniaCursorA.BelriniaPlain>img.BelriniaPropBtn {
    display: none;
}

.MinionFrame .BelriniaSizes {
    position: absolute;
    display: block;
    bottom: -12px;
    padding: 0;
    width: 100%;
    font-family: helvetica,arial;
    font-size: 8pt;
    text-align: center;
    background: transparent;
    cursor: default;
    color: #000;
    text-shadow: 0 0 2px #FFF;
}
.MinionFrame img.BelriniaBtn.BelriniaBright {
    opacity: 1;
}
        ";

        /// <summary>
        /// Amounts the frame is shifted up and left from the element: set to 15 for minions and 7
        /// for plain elements on each hover, and reused by CursorSync.
        /// </summary>
        private int _dh = 15;
        private int _dw = 15;

        /// <summary>
        /// NoSize is read only once, by SizingInit inside AddCursor, so it must be set before that
        /// call. NoRotate and NoProperties are read on every restore, NoDrag on every Make call.
        /// </summary>
        public bool NoDrag;
        public bool NoProperties;
        public bool NoRotate;
        public bool NoSize;

        protected jQueryObject CursorFrame;

        jQueryObject _cursorB;
        bool _cursorHold;
        jQueryObject _cursorP;
        jQueryObject _cursorR;
        jQueryObject _cursorS;
        jQueryObject _cursorX;
        /// <summary>
        /// Element the cursor currently wraps, or null while the cursor is off; CursorLive and
        /// CursorDie act on it.
        /// </summary>
        jQueryObject _now;
        bool _plain;
        /// <summary>
        /// While true, hover handlers and CursorOffEv ignore events; it is set during drags and
        /// resizes and while CursorHold is on.
        /// </summary>
        bool _sleep;

        /// <summary>
        /// These overloads share the event-taking method, so a jQueryObject passed here arrives
        /// as-is, which CursorRestore detects with instanceof.
        /// </summary>
        [AlternateSignature]
        protected void CursorOnMinion(jQueryObject el) { CursorOnMinion((jQueryEvent)el); }

        [AlternateSignature]
        protected void CursorOnPlain(jQueryObject el) { CursorOnPlain((jQueryEvent)el); }

        [AlternateSignature]
        private void CursorRestore(jQueryObject el) { CursorRestore((jQueryEvent)el); }

        /// <summary>
        /// CursorSync never reads its event, so passing null is harmless.
        /// </summary>
        [AlternateSignature]
        protected void CursorSync() { CursorSync(null); }

        [AlternateSignature]
        public void CursorOff() { CursorOff((jQueryObject)null); }

        /// <summary>
        /// When the cursor is off this takes the first of an empty jQuery set, so callers always
        /// get a jQuery object.
        /// </summary>
        protected jQueryObject CurrentCursor { get { return (_now ?? (jQueryObject)Script.Literal("jQuery()")).First(); } }

        /// <summary>
        /// Hold cursor during menus, etc.
        /// </summary>
        protected bool CursorHold
        {
            get { return _cursorHold; }
            // Releasing the hold calls CursorWake, which also checks _cursorHold, so a drag stop
            // cannot wake the cursor while it is held.
            set { _cursorHold = value; if (_cursorHold) CursorSleep(); else CursorWake(); }
        }

        /// <summary>
        /// Bound to mousedown on the properties button in AddCursor.
        /// </summary>
        protected virtual void ShowPropertiesEv(jQueryEvent e) { }

        protected void AddCursor()
        {
            // Keyed by the type's full name, so several instances or repeated calls add the
            // stylesheet only once.
            Css.AddStyleOnce(typeof(MiCursor).FullName, CursorCss);
            Inform.Debug("AddCursor NoSize={0}", NoSize);

            // Every overlay part carries MinionControl, so GetMaxHeight ignores it.
            CursorFrame = jQuery.FromHtml(@"<div class='BelriniaCursorA " + MinionControl + @"'/>")
                .CSS("border-color", BorderColor);

            _cursorB = jQuery.FromHtml(@"<div class='BelriniaCursorB " + MinionControl + @"'/>")
                .AppendTo(CursorFrame);


            // Rotate
            _cursorR = jQuery.FromHtml(@"<img class='BelriniaBtn BelriniaRotateBtn " + MinionControl + @"'/>")
                .AppendTo(CursorFrame)
                .Attribute("title","rotate")
                .Attribute("src", Uri.Join(Grass.WelteTixUrl, "images/rotate2.png"))
                .MouseEnter(e => { _cursorR.AddClass("BelriniaBright"); })
                .MouseLeave(e => { _cursorR.RemoveClass("BelriniaBright"); });

            // Resize
            _cursorS = jQuery.FromHtml(@"<img class='BelriniaBtn BelriniaSizeBtn " + MinionControl + @"'/>")
                .AppendTo(CursorFrame)
                .Attribute("src", Uri.Join(Grass.WelteTixUrl, "images/sizer2.png"))
                .MouseEnter(e => { _cursorS.AddClass("BelriniaBright"); })
                .MouseLeave(e => { _cursorS.RemoveClass("BelriniaBright"); });

            // Properties
            _cursorP = jQuery.FromHtml(@"<img class='BelriniaBtn BelriniaPropBtn " + MinionControl + @"'/>")
                .AppendTo(CursorFrame)
                .Attribute("title","properties")
                .Attribute("src", Uri.Join(Grass.WelteTixUrl, "images/gear16.gif"))
                .MouseEnter(e => { _cursorP.AddClass("BelriniaBright"); })
                .MouseLeave(e => { _cursorP.RemoveClass("BelriniaBright"); });

            // Size of element, displayed opaquely below cursorFrame. 
            _cursorX = jQuery.FromHtml(@"<label class='BelriniaSizes " + MinionControl + @"'/>")
                .AppendTo(CursorFrame)
                .Attribute("title","demensions");

            // Live handlers, the sizer on _cursorS and the save filter rely on the elements built
            // above, so they come last.
            AttachLiveCursors();
            SizingInit();

            // Added after the base filter, so saved copies lose the unique class before the cursor
            // markup.
            HtmlGetFilters.Add(CursorSaveFilter);

            // Unbinding the namespaced handler first leaves exactly one handler on the button.
            jQuery.Select("img.BelriniaPropBtn", CursorFrame).Unbind("mousedown.propbtn")
                .Bind("mousedown.propbtn", ShowPropertiesEv);

            // Triggering "ResetCursorTg" on DomElement re-measures the frame through CursorSync.
            DomElement.Bind("ResetCursorTg", CursorSync);
        }

        protected virtual void AttachLiveCursors()
        {
            // New Minions
            jQuery.Select(DotMinionUniClass).Live("mouseenter.BelriniaEditor", CursorOnMinion).Live("mouseleave.BelriniaEditor", CursorOffEv);
            jQuery.Select(".MinionFrame .NotMinion").Live("mouseenter.BelriniaEditor", CursorOnPlain).Live("mouseleave.BelriniaEditor", CursorOffEv);

            // Rotate & size nubs
            jQuery.Select(".MinionFrame .BelriniaCursorA, .MinionFrame .BelriniaCursorB").Live("mouseleave.BelriniaEditor", CursorOffEv);
        }

        /// <summary>
        /// Works on the given copy and returns the same object. It drops overlay divs together with
        /// the hover and draggable marker classes.
        /// </summary>
        protected jQueryObject CursorSaveFilter(jQueryObject el)
        {
            // Remove cursorA for save or prior to new cursor
            jQuery.Select("div.BelriniaCursorA", el).Remove();
            jQuery.Select(".BelriniaCursorMinion", el).RemoveClass("BelriniaCursorMinion");
            jQuery.Select(".ui-draggable", el).RemoveClass("ui-draggable");
            return el;
        }

        /// <summary>
        /// Determine if a Minion is clicked and show the cursor.
        /// </summary>
        /// <param name="el"></param>
        public void CursorOn(jQueryObject el)
        {
            // Anything without the minion class is treated as plain.
            if (el.Is(DotMinionClass))
                CursorOnMinion(el);
            else 
                CursorOnPlain(el);
        }

        /// <summary>
        /// Handle Click of a MinionClass. The event target will be a minion child
        /// rather than the minion itself.
        /// </summary>
        /// <param name="e"></param>
        protected void CursorOnMinion(jQueryEvent e)
        {
            if (_sleep)
                return;

            // Minion mode uses the full frame with its buttons and 15px offsets.
            _plain = false;
            CursorFrame.RemoveClass("BelriniaPlain");
            _dw = _dh = 15;
            CursorRestore(e);
        }

        /// <summary>
        /// Handle Click of a MinionClass. The event target will be a minion child
        /// rather than the minion itself.
        /// </summary>
        /// <param name="e"></param>
        protected void CursorOnPlain(jQueryEvent e)
        {
            if (_sleep)
                return;

            // Plain mode hides the buttons through BelriniaPlain and shrinks the offsets to 7.
            _plain = true;
            CursorFrame.AddClass("BelriniaPlain");
            _dw = _dh = 7;
            CursorRestore(e);
        }

        void CursorRestore(jQueryEvent e)
        {
            // While Shift is held the cursor is left as it is, so it stays out of the way of a
            // menu.
            if (e.ShiftKey) // don't need cursor if showing menu
                return;

            _cursorS.CSS("visibility", NoSize ? "hidden" : "visible");
            _cursorR.CSS("visibility", NoRotate ? "hidden" : "visible");
            _cursorP.CSS("visibility", NoProperties ? "hidden" : "visible");

            // A handler may receive a jQuery object from an overload, a drag stop or a resize
            // stop, which is used directly; otherwise the target's nearest minion is taken.
            jQueryObject now = _now = (bool)Script.Literal("{0} instanceof jQuery", e) ? (jQueryObject)(object)e : ClosestMinion(e);
            CursorExtra(now);
            // The frame becomes the element's previous sibling, so the element's Position values
            // also place the frame.
            CursorFrame.InsertBefore(now);


            // activate cursor
            now.RemoveClass("BelriniaCursorPlain BelriniaCursorMinion BelriniaDragging");
            now.AddClass(_plain ? "BelriniaCursorPlain" : "BelriniaCursorMinion");

            int w = now.GetOuterWidth();
            int h = now.GetOuterHeight();

            // Example: position top 30 and left 40 with 5px margins gives t 35 and l 45, so a
            // minion frame sits at top 20 and left 30, sized 102 by 22, and the label reads
            // "100x20".
            int t = now.Position().Top  // without padding
                    + Css.Pint(now, "margin-top");

            int l = now.Position().Left  // without padding
                    + Css.Pint(now, "margin-left");

            // Copying the element's z-index keeps the frame at the same stacking level.
            CursorFrame.CSS(new Dictionary(
                "top", t - _dh,
                "left", l - _dw,
                "height", h + 2,
                "width", w + 2,
                "z-index", now.GetCSS("z-index")));

            UpdateSize(w, h);
        }

        protected void CursorSync(jQueryEvent e)
        {
            if (_now == null)
                return;

            DomElement.Defer(() =>
            {
                jQueryPosition pos = _now.GetOffset();
                jQueryPosition offpos = _now.OffsetParent().GetOffset();
                // The offset difference gives the position inside the offset parent. Unlike
                // CursorRestore, this adds no margins and leaves z-index and the label untouched.
                int t = pos.Top - offpos.Top;
                int l = pos.Left - offpos.Left;
                int w = _now.GetOuterWidth();
                int h = _now.GetOuterHeight();
                CursorFrame.CSS(new Dictionary(
                    "top", t - _dh,
                    "left", l - _dw,
                    "height", h + 2,
                    "width", w + 2));
            }, 0);
        }

        /// <summary>
        /// Called with the target element before the frame is inserted; the default does nothing.
        /// </summary>
        protected virtual void CursorExtra(jQueryObject el)
        { }

        /// <summary>
        /// Shut down the cursor. Used as event.
        /// </summary>
        /// <param name="e"></param>
        protected void CursorOffEv(jQueryEvent e)
        {
            if (_sleep)
                return;

            // The cursor stays up if the pointer is strictly inside the frame's box, for example
            // on a button; any point on or outside the edge turns it off.
            jQueryObject me = CursorFrame;
            jQueryPosition pos = me.GetOffset();
            if (e.PageX > pos.Left)
            {
                if (e.PageY > pos.Top)
                {
                    if (e.PageX < pos.Left + me.GetOuterWidth())
                    {
                        if (e.PageY < pos.Top + me.GetOuterHeight())
                        {
                            return;
                        }
                    }
                }
            }

            CursorOff(me);
        }

        /// <summary>
        /// Shut down the cursor. Used as method/call.
        /// </summary>
        /// <param name="el"></param>
        public void CursorOff(jQueryObject el)
        {
            // Detach, unlike remove, keeps the frame's buttons and their jQuery handlers, so the
            // frame can be reinserted later.
            CursorFrame.Detach();
            if (_now != null)
                _now.RemoveClass("BelriniaCursorPlain BelriniaCursorMinion");
            if (el != null)
                el.RemoveClass("BelriniaCursorPlain BelriniaCursorMinion");
            _now = null;
        }

        /// <summary>
        /// Stop CursorOn event (hover effect).
        /// </summary>
        protected void CursorSleep()
        {
            _sleep = true;
        }

        /// <summary>
        /// Restart CursorOn event (hover effect).
        /// </summary>
        protected void CursorWake()
        {
            // A wake while CursorHold is on leaves the cursor asleep.
            if (!_cursorHold)
                _sleep = false;
        }

        /// <summary>
        /// Reactivate cursor.
        /// </summary>
        public void CursorLive()
        {
            CursorWake();
            // Re-runs the minion-or-plain choice on the last element, so its mode and offsets are
            // applied again.
            if (_now != null)
                CursorOn(_now);
        }

        /// <summary>
        /// Turn off cursor.
        /// </summary>
        public void CursorDie()
        {
            // Hover handlers then ignore events until CursorLive or a wake.
            CursorSleep();
            if (_now != null)
                CursorOff(_now);
        }

        void UpdateSize(int w, int h)
        {
            _cursorX.Html(w + "x" + h);
        }

        /// <summary>
        /// Make a minion draggable.
        /// </summary>
        /// <param name="el"></param>
        public MiCursor MakeDraggableMinion(jQueryObject el)
        {
            if (NoDrag)
                return this;

            // Any earlier drag setup is torn down first, so making an element draggable again does
            // not stack handlers.
            DestroyDraggable(el);

            // Absolutely positioned elements get the widget draggable and the data flag that
            // DestroyDraggable checks; other elements use the relative dragger.
            if (el.GetCSS("position") == "absolute")
                el
                    .Plugin<Jewl>().Draggable(new Dictionary(
                        "start", new Action<jQueryEvent>(OnDragStartMinionEv),
                        "drag", new Action<jQueryEvent>(OnDragDragEv),
                        "stop", new Action<jQueryEvent>(OnDragStopEv)))
                    .Data("UiDraggable", true);
            else
                RelDraggingInit(el);

            return this;
        }

        /// <summary>
        /// Plain floaty drag has to become a minion.
        /// </summary>
        /// <param name="el"></param>
        public MiCursor MakeDraggablePlain(jQueryObject el)
        {
            if (NoDrag)
                return this;

            // Plain drags have no per-step handler; the cursor is removed when the drag starts.
            el.Plugin<Jewl>().Draggable(new Dictionary(
                "start", new Action<jQueryEvent>(OnDragStartPlainEv),
                "stop", new Action<jQueryEvent>(OnDragStopPlainEv)
                ));

            return this;
        }


        /// <summary>
        /// Make no longer draggable.
        /// </summary>
        /// <param name="el"></param>
        public MiCursor DestroyDraggable(jQueryObject el)
        {
            // The widget is destroyed only for elements flagged by MakeDraggableMinion;
            // DragBase.Destroy is called in every case.
            if (el.GetDataValue("UiDraggable") is true)
            {
                el.Plugin<Jewl>().Draggable("destroy");
                el.RemoveData("UiDraggable");
            }
            DragBase.Destroy(el);

            return this;
        }

        protected void CursorDragStart()
        {
            // Sleeping stops hover handlers from moving the frame in mid-drag.
            CursorFrame.AddClass("BelriniaDragging");
            CursorSleep();
        }

        protected void CursorDragStop()
        {
            CursorFrame.RemoveClass("BelriniaDragging");
            CursorWake();
        }

        protected void OnDragStartMinionEv(jQueryEvent e)
        {
            CursorDragStart();
        }

        protected void OnDragStartPlainEv(jQueryEvent e)
        {
            CursorDie();
            ClosestMinion(e).CSS(new Dictionary("position", "relative", "display", "inline-block"));
        }

        protected void OnDragDragEv(jQueryEvent e)
        {
            CursorSync();
        }

        protected void OnDragStopEv(jQueryEvent e)
        {
            CursorDragStop();
            DomElement.Defer(() =>
            {
                SaveMinionsAw(Awaiter.Await.AsyncAw);
            });
        }

        protected void OnDragStopPlainEv(jQueryEvent e)
        {
            CursorWake();

            jQueryObject cl = ClosestMinion(e);
            // The plain element is converted, then gets the minion cursor and becomes draggable
            // before the save.
            cl = MiModify.ConvertToMinion(cl);
            CursorOnMinion(cl);
            MakeDraggableMinion(cl);

            // The save runs from a timer, after the drag's stop handling has returned.
            Window.SetTimeout(() =>
            {
                SaveMinionsAw(Awaiter.Await.AsyncAw);
            }, 1);
        }

        // DoubleRelative Drag
        public void RelDraggingInit(jQueryObject el)
        {
            if (NoDrag)
                return;

            // When the drag stops, the cursor is rebuilt around el; the save is skipped if the
            // drag was cancelled.
            DragRelative drl = new DragRelative(el);
            drl.Config(dgr =>
            {
                dgr.start = e => { CursorDragStart(); };
                dgr.drag = e => { CursorSync(); };
                dgr.stop = e =>
                {
                    CursorDragStop();
                    CursorRestore(el);
                    if (!dgr.cancelled)
                        // No need if cancelled
                        Window.SetTimeout(() =>
                        {
                            SaveMinionsAw(Awaiter.Await.AsyncAw);
                        }, 1);
                };
            });
        }


        public void SizingInit()
        {
            if (NoSize)
                return;

            Sizor sizor = new Sizor(_cursorS);
            sizor.Config(szr =>
            {
                // The element is looked up when the drag happens, so one sizer on the size button
                // serves whichever element the cursor wraps.
                szr.dynamicElement = () =>
                {
                    return CurrentCursor;
                };
                szr.start = e =>
                {
                    CursorDragStart();
                };
                szr.drag = e =>
                {
                    CursorSync();
                    // The label shows szr.mh followed by szr.mt.
                    UpdateSize(szr.mh, szr.mt);
                };

                szr.stop = e =>
                {
                    CursorDragStop();
                    // After a resize the cursor is rebuilt around the resized element.
                    CursorRestore(szr.element);
                    if (!szr.cancelled)
                        // No need if cancelled
                        Window.SetTimeout(() =>
                        {
                            SaveMinionsAw(Awaiter.Await.AsyncAw);
                        }, 1);
                };
            });
        }
    }

} // WelteTix
